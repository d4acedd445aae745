using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using M = System.MathF;
using Object = UnityEngine.Object;

namespace QuestDayNight
{
    // The tornado's building half: the funnel, the debris and the wall cloud, their materials and
    // the roar, made once and kept across level loads.
    internal static partial class Tornado
    {
        private static unsafe bool Ensure()
        {
            // A failed material is never retried; the tornado just stays away.
            if (_failed) return false;
            if (_root != null) return true;
            _funnelMat = Sky.Blended(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, 2998, FunnelTexture());
            _debrisMat = Sky.Blended(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, 2999, DebrisTexture());
            _wallMat = Sky.Blended(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, 2997, CloudTexture());
            if (_funnelMat == null || _debrisMat == null || _wallMat == null) { _failed = true; return false; }
            _mask = Physics.DefaultRaycastLayers;
            _hits = new Il2CppReferenceArray<Collider>(MaxBodies * 4);
            _root = new GameObject("QuestDayNight_Tornado");
            Object.DontDestroyOnLoad(_root);

            // Round the Sides columns; the last repeats the first, so the seam closes exactly.
            for (int i = 0; i < Sides; i++) { _cos[i] = M.Cos(i * 6.2832f / Sides); _sin[i] = M.Sin(i * 6.2832f / Sides); }
            _cos[Sides] = _cos[0]; _sin[Sides] = _sin[0];
            for (int j = 0; j < Puffs + Bits; j++)
            {
                _turn[j] = R() * 6.2832f;
                _rise[j] = R() * (j < Puffs ? 8f + 6f * Rating : 20f + 18f * Rating);
                _out[j] = R();
                _size[j] = .4f + .6f * R();
            }

            // The funnel: the core's rings, then the shell's, ShellVerts further on.
            _fv = new Il2CppStructArray<UnityEngine.Vector3>(2 * ShellVerts);
            _fc = new Il2CppStructArray<Color32>(2 * ShellVerts);
            _fvp = Engine.First(_fv);
            _fcp = Engine.First(_fc);
            var uv = new Vector2[2 * ShellVerts];
            var tris = new int[2 * Rings * Sides * 6];
            for (int layer = 0, t = 0; layer < 2; layer++)
                for (int q = 0; q <= Rings; q++)
                    for (int i = 0; i < Ring; i++)
                    {
                        int k = layer * ShellVerts + q * Ring + i;
                        uv[k] = new Vector2(i / (float)Sides, q / (float)Rings);
                        if (q == Rings || i == Sides) continue;
                        tris[t++] = k; tris[t++] = k + Ring; tris[t++] = k + 1;
                        tris[t++] = k + 1; tris[t++] = k + Ring; tris[t++] = k + Ring + 1;
                    }
            _funnel = DynamicMesh("QuestDayNight_Funnel", _fv, _fc, uv, tris);
            Part(_root.transform, _funnel, _funnelMat);

            // The debris: a quad a particle, puffs on the left half of the picture, bits on the
            // right.
            const int quads = Puffs + Bits;
            _dv = new Il2CppStructArray<UnityEngine.Vector3>(quads * 4);
            _dc = new Il2CppStructArray<Color32>(quads * 4);
            _dvp = Engine.First(_dv);
            _dcp = Engine.First(_dc);
            (uv, tris) = Quads(quads, Puffs);
            _debris = DynamicMesh("QuestDayNight_Debris", _dv, _dc, uv, tris);
            Part(_root.transform, _debris, _debrisMat);

            // The wall cloud, moved and scaled through its own transform.
            _wall = new GameObject("QuestDayNight_WallCloud").transform;
            _wall.SetParent(_root.transform, false);
            _wallP = Engine.Ptr(_wall);
            Part(_wall, WallMesh(), _wallMat);

            try
            {
                // Made before the source, so a failure leaves _roar null.
                AudioClip clip = RoarClip();
                var host = new GameObject("QuestDayNight_Roar");
                host.transform.SetParent(_root.transform, false);
                _roar = host.AddComponent<AudioSource>();
                _roar.clip = clip;
                _roar.loop = true;
                _roar.playOnAwake = false;
                _roar.spatialBlend = 1f;
                // The roar follows the funnel; Doppler would bend its pitch as it moves.
                _roar.dopplerLevel = 0;
                _roar.maxDistance = 1500f;
                _roar.priority = 40;
            }
            catch (Exception e)
            {
                // A silent tornado still runs.
                Main.Log.Msg("Tornado sound unavailable: " + e.Message);
            }
            _root.SetActive(false);
            _active = false;
            return true;
        }

        /// <summary>
        /// The uv and triangles of count quads of four vertices each, two triangles a quad: those
        /// before split take the left half of the picture, the rest the right half, the first two
        /// vertices of each at its bottom.
        /// </summary>
        internal static (Vector2[] Uv, int[] Tris) Quads(int count, int split)
        {
            var uv = new Vector2[count * 4];
            var tris = new int[count * 6];
            for (int q = 0; q < count; q++)
            {
                float left = q < split ? 0f : .5f;
                uv[q * 4] = new Vector2(left, 0); uv[q * 4 + 1] = new Vector2(left + .5f, 0);
                uv[q * 4 + 2] = new Vector2(left + .5f, 1); uv[q * 4 + 3] = new Vector2(left, 1);
                tris[q * 6] = q * 4; tris[q * 6 + 1] = q * 4 + 1; tris[q * 6 + 2] = q * 4 + 2;
                tris[q * 6 + 3] = q * 4; tris[q * 6 + 4] = q * 4 + 2; tris[q * 6 + 5] = q * 4 + 3;
            }
            return (uv, tris);
        }
    }
}
