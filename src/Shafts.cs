using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Vector3 = System.Numerics.Vector3;

namespace QuestDayNight;

/// <summary>
/// Sun-shaft beams over an 18×18 grid of 0.8-unit cells that wraps around the world.
/// </summary>
internal static class Shafts
{
    private const int Cells = 18, Half = Cells / 2, Max = 90;
    private const int RaysPerFrame = 14;
    private const float Size = 0.8f, UpLength = 4f, Reach = 150f;
    private const float RecheckEvery = 1.5f, HalfWidth = 0.75f;

    private static readonly float[] Along = { 0, 0.3f, 0.8f, 1 };
    private static readonly float[] Across = { -1, 0, 1 };

    private struct Cell
    {
        public int X, Z;
        public bool Known, Lit;
        public float Down, At, Glow;
    }

    private static readonly Cell[] _cells = new Cell[Cells * Cells];
    /// <summary>The cells of the square round the head, nearest its middle first.</summary>
    private static readonly int[] Nearest = Enumerable.Range(0, Cells * Cells)
        .OrderBy(i => (i % Cells - Half + 0.5f) * (i % Cells - Half + 0.5f) + (i / Cells - Half + 0.5f) * (i / Cells - Half + 0.5f))
        .ToArray();
    private static GameObject _root;
    private static Mesh _mesh;
    private static Material _mat;
    private static Il2CppStructArray<UnityEngine.Vector3> _verts;
    private static Il2CppStructArray<Color32> _colors;
    private static unsafe UnityEngine.Vector3* _vp;
    private static unsafe Color32* _cp;
    private static int _next, _mask, _drawn;
    private static float _height = float.NaN, _stale;
    private static System.Numerics.Vector3 _castSun;
    private static bool _failed, _active;

    internal static void Hide()
    {
        if (!_active) return;
        _active = false;
        if (_root != null) _root.SetActive(false);
    }

    internal static void Reset()
    {
        for (int i = 0; i < _cells.Length; i++) _cells[i].Known = false;
    }

    /// <summary>
    /// Surveys the cells round the head a few rays a frame and draws a beam down the sun's line
    /// into each lit one, facing the eye. strength scales colour, the sun's colour.
    /// </summary>
    internal static unsafe void Tick(UnityEngine.Vector3 headAt, UnityEngine.Vector3 eyeAt, Vector3 sun,
        float strength, Color colour)
    {
        if (strength <= 0.001f || !Ensure()) { Hide(); return; }
        if (!_active) { _active = true; _root.SetActive(true); }

        Vector3 head = Engine.N(headAt), eye = Engine.N(eyeAt);
        float now = Time.unscaledTime;
        // Cells are looked at from head height, so a climb or drop of over 3 m starts the grid
        // over.
        if (float.IsNaN(_height) || MathF.Abs(head.Y - _height) > 3f) { _height = head.Y; Reset(); }
        // A turn of the sun by more than about 3° makes every cell looked at before now stale.
        if (Vector3.Dot(sun, _castSun) < 0.9986f) { _castSun = sun; _stale = now; }
        int cx = (int)MathF.Floor(head.X / Size), cz = (int)MathF.Floor(head.Z / Size);

        // New, moved or stale cells first, then in turn those older than RecheckEvery. A look
        // costs two rays.
        int rays = RaysPerFrame;
        for (int dz = 0; dz < Cells && rays > 0; dz++)
            for (int dx = 0; dx < Cells && rays > 0; dx++)
            {
                int x = cx - Half + dx, z = cz - Half + dz;
                ref Cell c = ref _cells[Slot(x, z)];
                if (c.Known && c.X == x && c.Z == z && c.At >= _stale) continue;
                rays -= 2;
                Look(ref c, x, z, sun, now);
            }
        for (int n = 0; n < Cells * Cells && rays > 0; n++)
        {
            _next = (_next + 1) % (Cells * Cells);
            int x = cx - Half + _next % Cells, z = cz - Half + _next / Cells;
            ref Cell c = ref _cells[Slot(x, z)];
            if (c.X != x || c.Z != z || now - c.At < RecheckEvery) continue;
            rays -= 2;
            Look(ref c, x, z, sun, now);
        }

        // Glow eases in or out over half a second; the Max glowing cells nearest the head are
        // drawn.
        int drawn = 0;
        foreach (int i in Nearest)
        {
            int x = cx - Half + i % Cells, z = cz - Half + i / Cells;
            ref Cell c = ref _cells[Slot(x, z)];
            if (!c.Known || c.X != x || c.Z != z) continue;
            c.Glow = Engine.Toward(c.Glow, c.Lit ? 1f : 0f, Time.unscaledDeltaTime * 2f);
            if (c.Glow <= 0.01f || drawn >= Max) continue;
            Beam(drawn++, new Vector3((x + 0.5f) * Size, _height, (z + 0.5f) * Size), sun, c.Down, c.Glow, eye);
        }
        // Beams drawn last frame and not this one are collapsed once.
        for (int n = drawn; n < _drawn; n++)
            for (int k = 0; k < 12; k++) _vp[n * 12 + k] = default;
        _drawn = drawn;
        _mesh.vertices = _verts;
        _mesh.colors32 = _colors;
        _mat.SetColor("_BaseColor", Engine.Rgba(colour.r * strength, colour.g * strength, colour.b * strength, 1f));
    }

    private static unsafe bool Ensure()
    {
        // A failed material is never retried.
        if (_failed) return false;
        if (_root != null) return true;
        _mat = Sky.Blended(BlendMode.One, BlendMode.One, 3004, Texture2D.whiteTexture);
        if (_mat == null) { _failed = true; return false; }
        _mask = Physics.DefaultRaycastLayers;
        _root = new GameObject("QuestDayNight_Shafts");
        Object.DontDestroyOnLoad(_root);
        _verts = new Il2CppStructArray<UnityEngine.Vector3>(Max * 12);
        _colors = new Il2CppStructArray<Color32>(Max * 12);
        _vp = Engine.First(_verts);
        _cp = Engine.First(_colors);
        // Each beam is a grid of 4 rows by 3 columns: two quads across each of its three spans.
        var tris = new int[Max * 36];
        for (int n = 0, t = 0; n < Max; n++)
            for (int e = 0; e < 3; e++)
                for (int s = 0; s < 2; s++)
                {
                    int k = n * 12 + e * 3 + s;
                    tris[t++] = k; tris[t++] = k + 3; tris[t++] = k + 1;
                    tris[t++] = k + 1; tris[t++] = k + 3; tris[t++] = k + 4;
                }
        _mesh = Tornado.DynamicMesh("QuestDayNight_Shafts", _verts, _colors, new Vector2[Max * 12], tris);
        Sky.Part(_root.transform, _mesh, _mat);
        _drawn = 0;
        _root.SetActive(false);
        _active = false;
        return true;
    }

    private static int Slot(int x, int z)
    {
        // The double modulo maps negative coordinates into range. For example, x = -1 goes to 17.
        return ((x % Cells + Cells) % Cells) + ((z % Cells + Cells) % Cells) * Cells;
    }

    private static void Look(ref Cell c, int x, int z, Vector3 sun, float now)
    {
        // A slot reused for a different cell starts with no glow.
        if (!c.Known || c.X != x || c.Z != z) c.Glow = 0;
        c.X = x;
        c.Z = z;
        c.Known = true;
        c.At = now;
        Vector3 at = new((x + 0.5f) * Size, _height, (z + 0.5f) * Size);
        // A cell is lit if nothing blocks a 150-unit ray toward the sun. Down is the distance to
        // the surface below, capped at 12.
        c.Lit = !Engine.Ray(at, sun, Reach, _mask);
        if (c.Lit)
            c.Down = Engine.Ray(at, -sun, 12, _mask, out RaycastHit under) ? under.m_Distance : 12;
        else c.Down = 0;
    }

    private static unsafe void Beam(int n, Vector3 at, Vector3 sun, float down, float glow, Vector3 eye)
    {
        Vector3 near = at + sun * UpLength;
        Vector3 fall = -sun * (UpLength + down);
        // The side vector is perpendicular to the beam and to the view of its middle, so the beam
        // faces the eye.
        Vector3 side = Vector3.Cross(fall, eye - (at - sun * (down * 0.5f)));
        side = side.LengthSquared() > 1e-08f ? Vector3.Normalize(side) * HalfWidth : new Vector3(HalfWidth, 0, 0);
        // Each beam owns 12 vertices: 4 rows along it and 3 across.
        UnityEngine.Vector3* v = _vp + n * 12;
        Color32* c = _cp + n * 12;
        for (int e = 0; e < 4; e++)
        {
            Vector3 edge = near + fall * Along[e];
            // Only the middle column of the two inner rows gets colour, so the beam fades out
            // toward every edge and both ends.
            int dim = (int)(255 * glow * (e == 1 || e == 2 ? 1 : 0));
            for (int s = 0; s < 3; s++)
            {
                Vector3 p = edge + side * Across[s];
                Engine.Put(v + e * 3 + s, p.X, p.Y, p.Z);
                c[e * 3 + s].rgba = Engine.Grey(s == 1 ? dim : 0);
            }
        }
    }
}
