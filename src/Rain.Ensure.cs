using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Vector2 = UnityEngine.Vector2;

namespace QuestDayNight;

/// <summary>
/// Rain's building half: the drop and splash mesh, the wall of streaks and the sound, made once
/// and kept across level loads.
/// </summary>
internal static partial class Rain
{
    static unsafe bool Ensure()
    {
        // A failed material is never retried; the rain just stays away.
        if (_failed) return false;
        if (_root != null) return true;
        _mat = Sky.Blended(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, 3001, Picture());
        _wallMat = Sky.Blended(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, 3000, Streaks());
        if (_mat == null || _wallMat == null) { _failed = true; return false; }
        _mask = Physics.DefaultRaycastLayers;
        _root = new GameObject("QuestDayNight_Rain");
        Object.DontDestroyOnLoad(_root);
        for (int i = 0; i < MaxDrops; i++) _alpha[i] = (byte)(255 * (.4f + .6f * (float)_rng.NextDouble()));

        // The drops' quads, then the splashes', four vertices each, written in world space.
        const int quads = MaxDrops + MaxSplashes;
        _verts = new Il2CppStructArray<UnityEngine.Vector3>(quads * 4);
        _colors = new Il2CppStructArray<Color32>(quads * 4);
        _vp = Engine.First(_verts);
        _cp = Engine.First(_colors);
        // A drop takes the streak on the left half of the picture, its head (the first two
        // vertices) at the bottom; a splash takes the ring on the right half.
        var (uv, tris) = Tornado.Quads(quads, MaxDrops);
        _mesh = Tornado.DynamicMesh("QuestDayNight_Rain", _verts, _colors, uv, tris);
        Part(_root, _mesh, _mat);

        // The wall: WallSides + 1 columns round the head, the seam doubled, of the four bands.
        var wallVerts = new UnityEngine.Vector3[(WallSides + 1) * 4];
        var wallColors = new Color32[wallVerts.Length];
        var wallTris = new int[WallSides * 3 * 6];
        for (int s = 0, t = 0; s <= WallSides; s++)
        {
            float yaw = s * 2 * MathF.PI / WallSides;
            for (int b = 0; b < 4; b++)
            {
                wallVerts[s * 4 + b] = new UnityEngine.Vector3(MathF.Cos(yaw) * WallRadius, WallHeight[b], MathF.Sin(yaw) * WallRadius);
                wallColors[s * 4 + b].rgba = Engine.White((int)(255 * WallAlpha[b]));
                if (s == WallSides || b == 3) continue;
                int k = s * 4 + b;
                wallTris[t++] = k; wallTris[t++] = k + 4; wallTris[t++] = k + 1;
                wallTris[t++] = k + 1; wallTris[t++] = k + 4; wallTris[t++] = k + 5;
            }
        }
        _wallUv = new Vector2[wallVerts.Length];
        _wallMesh = new Mesh { name = "QuestDayNight_RainWall", hideFlags = HideFlags.DontUnloadUnusedAsset };
        _wallMesh.vertices = wallVerts;
        _wallMesh.colors32 = wallColors;
        _wallMesh.uv = _wallUv;
        _wallMesh.triangles = wallTris;
        _wallMesh.RecalculateBounds();
        _wall = new GameObject("QuestDayNight_RainWall");
        _wall.transform.SetParent(_root.transform, false);
        Part(_wall, _wallMesh, _wallMat);

        try
        {
            _audio = _root.AddComponent<AudioSource>();
            _audio.clip = Sound();
            _audio.loop = true;
            _audio.playOnAwake = false;
            _audio.volume = 0;
            _muffle = _root.AddComponent<AudioLowPassFilter>();
        }
        catch (Exception e)
        {
            // Silent rain still falls.
            _audio = null;
            _muffle = null;
            Main.Log.Msg("Rain sound unavailable: " + e.Message);
        }
        _root.SetActive(false);
        _active = false;
        return true;
    }
}
