/*
 * Builds and plays the thunderstorm: timed strikes, a lightning bolt mesh and glow drawn on the
 * sky, and synthesised thunder clips. Tick is called each frame and schedules strikes; StrikeAt
 * reseeds the shared generator, rebuilds the bolt mesh and queues the thunder. Tick then fades the
 * flash pulses and plays the rumble once the sound delay has passed. Ensure lazily creates the
 * materials, meshes and audio sources under the transform given to Attach, so Attach must run
 * before anything can be shown. Flash and Light are read by other code to brighten the scene.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Vector3 = System.Numerics.Vector3;

namespace QuestDayNight;

internal static class Storm
{
    private const int Rate = 22050;
    private const float CloudBase = 1500f;

    /// <summary>
    /// Parent for the bolt and glow objects; Ensure returns false until Attach has set it.
    /// </summary>
    private static Transform _sky;
    private static GameObject _bolt, _glow;
    private static Mesh _boltMesh;
    private static Material _boltMat, _glowMat;
    private static Transform _glowTurn;
    private static int _made, _nextEar;
    private static float _closeness;
    /// <summary>
    /// _failed latches after a material could not be made, so Ensure stops retrying.
    /// </summary>
    private static bool _failed, _shown;

    private static readonly AudioClip[] _clips = new AudioClip[3];
    private static readonly AudioSource[] _ears = new AudioSource[2];
    private static readonly AudioLowPassFilter[] _dull = new AudioLowPassFilter[2];
    /// <summary>
    /// Four flash pulses per strike: start offset, length and peak brightness, all in seconds
    /// relative to _struck.
    /// </summary>
    private static readonly float[] _pulseAt = new float[4], _pulseLen = new float[4], _pulseSize = new float[4];

    /// <summary>
    /// Reseeded with each strike's seed, so the pulses and bolt shape drawn right after it are the
    /// same for any strike given the same seed.
    /// </summary>
    private static System.Random _rng = new(5150);
    /// <summary>
    /// Separate fixed-seed generator for picking where locally started strikes land, so it is
    /// unaffected by the reseeding of _rng.
    /// </summary>
    private static readonly System.Random _dice = new(77);

    /// <summary>
    /// Scratch lists for the bolt mesh, cleared and refilled on every strike.
    /// </summary>
    private static readonly List<UnityEngine.Vector3> _v = new();
    private static readonly List<Color32> _c = new();
    private static readonly List<int> _t = new();

    private static float _nextStrike = -1, _struck = -100, _soundAt = -1;
    private static float _distance = 1000;
    private static Vector3 _dir = Vector3.UnitX;

    internal static float Flash, Light;

    internal static void Attach(Transform sky)
    {
        _sky = sky;
    }

    private static float R()
    {
        return (float)_rng.NextDouble();
    }

    /// <summary>
    /// Called every frame; the flash fade and delayed rumble run even when the storm is off, so a
    /// strike in progress still finishes.
    /// </summary>
    internal static void Tick(UnityEngine.Vector3 head, bool on, float rain, float night)
    {
        float now = Time.unscaledTime;
        if (on)
        {
            // At most one thunder clip is generated per Tick, and only once Ensure has built the
            // scene objects.
            if (_made < _clips.Length && Ensure()) MakeClip(_made++);
            // While Sync.Live is true the local timer is cleared, so this client starts no strikes
            // of its own.
            if (Sync.Live) _nextStrike = -1;
            else if (_nextStrike < 0)
                _nextStrike = now + 4f + 6f * R();
            else if (now >= _nextStrike)
            {
                Strike();
                // The wait shrinks with rain: at rain 1 the factor is 0.7, giving 5.6 to 21
                // seconds between strikes.
                _nextStrike = now + (8f + 22f * R()) * (1.3f - 0.6f * rain);
            }
        }
        else _nextStrike = -1;

        // Seconds since the last strike; each pulse ramps linearly from its size down to zero over
        // its length, and Flash takes the largest.
        float f = now - _struck;
        Flash = 0;
        for (int i = 0; i < _pulseAt.Length; i++)
        {
            float at = f - _pulseAt[i];
            if (at >= 0 && at < _pulseLen[i])
                Flash = Math.Max(Flash, _pulseSize[i] * (1 - at / _pulseLen[i]));
        }
        // Scene light is scaled by how close the strike was and is up to four times stronger at
        // night (night 0 gives 0.5, night 1 gives 2).
        Light = Flash * _closeness * (0.5f + 1.5f * night);

        bool shown = Flash > 0.003f && _bolt != null;
        // Objects are only toggled when visibility changes, not every frame.
        if (shown != _shown && _bolt != null)
        {
            _shown = shown;
            _bolt.SetActive(shown);
            _glow.SetActive(shown);
        }
        if (shown)
        {
            _boltMat.SetColor("_BaseColor", Engine.Rgba(Flash, Flash, Flash, 1));
            // Glow is a violet tint whose strength rises with closeness, from 0.3 to 0.7 of Flash.
            float g = Flash * (0.3f + 0.4f * _closeness);
            _glowMat.SetColor("_BaseColor", Engine.Rgba(0.62f * g, 0.45f * g, 0.95f * g, 1));
        }

        if (_soundAt > 0 && now >= _soundAt)
        {
            _soundAt = -1;
            Rumble(head);
        }
    }

    internal static void Strike()
    {
        // Picks a point around the player at 40 to 100 percent of the thunder distance (at least
        // 50) in a random direction.
        Transform head = Player.Head;
        if (head == null) return;
        Vector3 at = Engine.N(head.position);
        float d = Math.Max(Now.ThunderDistance, 50) * (0.4f + 0.6f * (float)_dice.NextDouble());
        float a = (float)_dice.NextDouble() * 6.2832f;
        StrikeAt(at.X + MathF.Cos(a) * d, at.Z + MathF.Sin(a) * d, _dice.Next(1 << 24), own: true);
    }

    internal static void StrikeAt(float x, float z, int seed, bool own)
    {
        Transform head = Player.Head;
        if (head == null || !Ensure()) return;
        Vector3 eye = Engine.N(head.position);
        float dx = x - eye.X, dz = z - eye.Z;
        // Distance is floored at 30; direction falls back to +X when the strike is within one unit
        // of the eye.
        _distance = Math.Max(MathF.Sqrt(dx * dx + dz * dz), 30);
        _dir = dx * dx + dz * dz > 1 ? Vector3.Normalize(new Vector3(dx, 0, dz)) : Vector3.UnitX;
        // Closeness falls linearly to zero at 5000 and is clamped to 0.15..1; at 1000 it is 0.8.
        _closeness = Math.Clamp(1 - _distance / 5000f, 0.15f, 1);
        // From here the pulses and bolt geometry come only from the seed, so the same seed
        // reproduces the same strike.
        _rng = new System.Random(seed);
        _struck = Time.unscaledTime;
        float at = 0;
        for (int i = 0; i < _pulseAt.Length; i++)
        {
            _pulseAt[i] = at;
            // First pulse is full brightness and 0.09 to 0.15 s long; later pulses are 0.3 to 0.9
            // as bright, separated by gaps of 0.04 to 0.18 s.
            _pulseLen[i] = i == 0 ? 0.09f + 0.06f * R() : 0.05f + 0.12f * R();
            _pulseSize[i] = i == 0 ? 1 : 0.3f + 0.6f * R();
            at += _pulseLen[i] + 0.04f + 0.14f * R();
        }
        MakeStrike();
        // Sound delay at 343 per second, capped at 14 s; at a distance of 1000 the rumble starts
        // about 2.9 s after the flash.
        _soundAt = Time.unscaledTime + Math.Min(_distance / 343f, 14);
        Sync.OnStruck(x, z, seed, own);
    }

    /// <summary>
    /// Under 450 uses the crack clip, under 1600 the middle clip, beyond that the most muffled one;
    /// a missing clip falls back to the others.
    /// </summary>
    private static void Rumble(UnityEngine.Vector3 head)
    {
        int kind = _distance < 450 ? 0 : _distance < 1600 ? 1 : 2;
        AudioClip clip = _clips[kind] ?? _clips[2] ?? _clips[1] ?? _clips[0];
        if (clip == null) return;
        // Alternates between the two sources so a new rumble does not cut off one still playing.
        int i = _nextEar++ % _ears.Length;
        AudioSource src = _ears[i];
        if (src == null) return;
        // Placed 30 units toward the strike and 8 up from the head so the sound has a direction.
        src.transform.position = Engine.U(Engine.N(head) + _dir * 30 + Vector3.UnitY * 8);
        src.clip = clip;
        src.volume = 0.95f * (0.35f + 0.65f * _closeness);
        src.pitch = 0.88f + 0.2f * R();
        // Cutoff grows with closeness squared: at 0.8 it is 500 + 9500 × 0.64 = 6580 Hz.
        if (_dull[i] != null) _dull[i].cutoffFrequency = 500 + 9500 * _closeness * _closeness;
        src.Play();
    }

    private static void MakeStrike()
    {
        _v.Clear();
        _c.Clear();
        _t.Clear();
        // Bolt top is the elevation angle of the cloud base seen from the strike distance; at 1000
        // it is about 0.98 rad.
        float top = Math.Clamp(MathF.Atan2(CloudBase, _distance), 0.16f, 1.15f);
        float width = Math.Clamp(16 / _distance, 0.0014f, 0.02f);
        // Main bolt at full brightness with two levels of forks, then 0 to 3 fainter, farther
        // bolts and 0 to 2 sideways strands near the top.
        Bolt(0, top, width, 1, 2);
        int sprigs = _rng.Next(4);
        for (int i = 0; i < sprigs; i++)
        {
            float side = (R() * 2 - 1) * 0.45f;
            float d = _distance * (0.7f + 0.7f * R());
            Bolt(side, Math.Clamp(MathF.Atan2(CloudBase, d), 0.14f, 1.1f), width * (0.45f + 0.3f * R()), 0.45f + 0.4f * R(), 1);
        }
        int sideways = _rng.Next(3);
        for (int i = 0; i < sideways; i++)
        {
            float side = (R() * 2 - 1) * 0.6f;
            float e = top * (0.85f + 0.2f * R());
            float reach = (0.15f + 0.3f * R()) * (R() < 0.5f ? -1 : 1);
            Strand(Jagged((side, e), (side + reach, e + (R() - 0.5f) * 0.06f), 5, 0.55f), width * 0.45f, 0.55f, taper: false);
        }
        _boltMesh.Clear();
        _boltMesh.vertices = _v.ToArray();
        _boltMesh.colors32 = _c.ToArray();
        _boltMesh.uv = new Vector2[_v.Count];
        _boltMesh.triangles = _t.ToArray();
        // A size-4 box around the origin covers the unit-sphere directions the vertices lie on.
        _boltMesh.bounds = new Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.one * 4);
        // Turns the glow to face a point just below the top of the main bolt.
        Engine.SetLocalRotation(_glowTurn, Engine.Ptr(_glowTurn), Engine.Look(Dir(0, top * 0.9f), Vector3.UnitY));
    }

    private static void Bolt(float side, float top, float width, float bright, int forks)
    {
        // Runs from the top to just below the horizon (elevation -0.02), ending within 0.05
        // sideways of where it started.
        var path = Jagged((side, top), (side + (R() * 2 - 1) * 0.05f, -0.02f), 6, 0.5f);
        Strand(path, width, bright, taper: true);
        Forks(path, width, bright, forks);
    }

    /// <summary>
    /// Each point from index 2 to 70 percent of the path has an 11 percent chance to sprout a
    /// branch; each level halves the width and takes 60 percent of the brightness, and depth stops
    /// the recursion.
    /// </summary>
    private static void Forks(List<(float, float)> path, float width, float bright, int depth)
    {
        if (depth <= 0) return;
        for (int i = 2; i < path.Count * 0.7f; i++)
        {
            if (R() > 0.11f) continue;
            var (s, e) = path[i];
            // Drop is 20 to 60 percent of the height above the bolt's end point, so branches stay
            // above the horizon line.
            float drop = (e + 0.02f) * (0.2f + 0.4f * R());
            float reach = (R() < 0.5f ? -1 : 1) * (0.03f + 0.1f * R());
            var branch = Jagged((s, e), (s + reach, e - drop), 5, 0.45f);
            Strand(branch, width * 0.5f, bright * 0.6f, taper: true);
            Forks(branch, width * 0.5f, bright * 0.6f, depth - 1);
        }
    }

    /// <summary>
    /// Midpoint displacement: each level inserts a midpoint pushed sideways by up to rough times
    /// the segment length, so a path ends with 2^levels + 1 points (6 levels give 65).
    /// </summary>
    private static List<(float, float)> Jagged((float, float) from, (float, float) to, int levels, float rough)
    {
        var path = new List<(float, float)> { from, to };
        for (int lv = 0; lv < levels; lv++)
        {
            var next = new List<(float, float)>(path.Count * 2);
            for (int i = 0; i + 1 < path.Count; i++)
            {
                var (s, e) = path[i];
                var (o, p) = path[i + 1];
                next.Add((s, e));
                float ds = o - s, de = p - e;
                float kick = (R() * 2 - 1) * rough;
                next.Add(((s + o) * 0.5f - de * kick, (e + p) * 0.5f + ds * kick));
            }
            next.Add(path[^1]);
            path = next;
        }
        return path;
    }

    /// <summary>
    /// s is a sideways offset along the axis perpendicular to the strike direction and e an
    /// elevation angle; the result is a unit direction on the sky.
    /// </summary>
    private static Vector3 Dir(float s, float e)
    {
        return Vector3.Normalize(_dir * MathF.Cos(e) + Vector3.UnitY * MathF.Sin(e) + new Vector3(-_dir.Z, 0, _dir.X) * s);
    }

    /// <summary>
    /// Draws the path three times, wide and dim violet, medium, then a thin white core, as ribbons
    /// of two vertices per point and two triangles per segment.
    /// </summary>
    private static void Strand(List<(float s, float e)> path, float width, float bright, bool taper)
    {
        Vector3 across = new(-_dir.Z, 0, _dir.X);
        for (int pass = 0; pass < 3; pass++)
        {
            float w = width * (pass == 0 ? 9 : pass == 1 ? 3 : 1);
            Color32 c = new();
            float k = Math.Clamp(bright, 0, 1);
            if (pass == 0) { c.r = (byte)(55 * k); c.g = (byte)(30 * k); c.b = (byte)(95 * k); }
            else if (pass == 1) { c.r = (byte)(150 * k); c.g = (byte)(120 * k); c.b = (byte)(215 * k); }
            else { c.r = (byte)(255 * k); c.g = (byte)(248 * k); c.b = (byte)(255 * k); }
            c.a = 255;
            int baseIdx = _v.Count;
            for (int i = 0; i < path.Count; i++)
            {
                Vector3 at = Dir(path[i].s, path[i].e);
                // The last point uses the backward difference; Jagged always returns at least two
                // points.
                Vector3 fwd = i + 1 < path.Count
                    ? Dir(path[i + 1].s, path[i + 1].e) - at
                    : at - Dir(path[i - 1].s, path[i - 1].e);
                Vector3 normal = Vector3.Cross(at, fwd);
                // The side vector is perpendicular to both the view direction and the path; when
                // they are parallel it falls back to the horizontal axis.
                normal = normal.LengthSquared() > 1e-12f ? Vector3.Normalize(normal) : across;
                // Tapered strands narrow to 45 percent of their width at the last point.
                float wh = w * (taper ? 1 - 0.55f * i / Math.Max(1, path.Count - 1) : 1);
                // Vertices sit at radius 0.98, just outside the glow at 0.975.
                _v.Add(Engine.U(Vector3.Normalize(at - normal * wh) * 0.98f));
                _v.Add(Engine.U(Vector3.Normalize(at + normal * wh) * 0.98f));
                _c.Add(c);
                _c.Add(c);
            }
            for (int i = 0; i + 1 < path.Count; i++)
            {
                int a = baseIdx + i * 2;
                _t.Add(a); _t.Add(a + 2); _t.Add(a + 1);
                _t.Add(a + 1); _t.Add(a + 2); _t.Add(a + 3);
            }
        }
    }

    private static void MakeClip(int kind)
    {
        // crack sets the bursts at 0, 0.11 and 0.27 s. A higher low smooths the output more, so
        // kind 2 is the most muffled.
        float crack = kind == 0 ? 1f : kind == 1 ? 0.3f : 0f;
        float low = kind == 0 ? 0.05f : kind == 1 ? 0.55f : 0.85f;
        float seconds = kind == 0 ? 6f : 8f;
        // 6 s of mono at 22050 Hz is 132300 samples; the other kinds are 8 s.
        int n = (int)(Rate * seconds);
        var data = new float[n];
        var rng = new System.Random(900 + kind);
        float Rand() => (float)rng.NextDouble();
        int swells = 4 + rng.Next(4);
        // One envelope value per 64 samples, plus two so the interpolation at k + 1 stays in
        // range.
        var envelope = new float[n / 64 + 2];
        for (int i = 0; i < swells; i++)
        {
            float start = (kind == 0 ? 0.05f : 0.3f) + Rand() * seconds * 0.45f;
            float size = 0.35f + 0.65f * Rand();
            float decay = 0.5f + 1.6f * Rand();
            for (int k = 0; k < envelope.Length; k++)
            {
                float t = k * 64f / Rate - start;
                // Each swell rises with a 0.08 s time constant and decays over 0.5 to 2.1 s.
                if (t > 0) envelope[k] += size * (1 - MathF.Exp(-t / 0.08f)) * MathF.Exp(-t / decay);
            }
        }
        float rumble = 0, smoothed = 0, peak = 0.001f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float hiss = Rand() * 2 - 1;
            // Leaky sum of white noise, which gives a low, rolling rumble.
            rumble = rumble * 0.996f + hiss * 0.06f;
            int k = i / 64;
            float f = envelope[k] + (envelope[k + 1] - envelope[k]) * (i % 64) / 64f;
            float x = rumble * f * 2.2f;
            if (crack > 0 && t < 0.7f)
                x += crack * hiss * (MathF.Exp(-t / 0.05f)
                    + (t > 0.11f ? 0.55f * MathF.Exp(-(t - 0.11f) / 0.04f) : 0)
                    + (t > 0.27f ? 0.35f * MathF.Exp(-(t - 0.27f) / 0.07f) : 0));
            smoothed += (x - smoothed) * (1 - low);
            // The last 0.6 s fades linearly to silence.
            data[i] = smoothed * Math.Clamp((seconds - t) / 0.6f, 0f, 1f);
            peak = Math.Max(peak, Math.Abs(data[i]));
        }
        // Normalised so the loudest sample is 0.95; peak starts at 0.001 so an all-silent buffer
        // is not divided by zero.
        for (int i = 0; i < n; i++) data[i] *= 0.95f / peak;
        var clip = AudioClip.Create("QuestDayNight_Thunder" + kind, n, 1, Rate, false);
        clip.SetData(data, 0);
        _clips[kind] = clip;
    }

    /// <summary>
    /// Builds the scene objects once; returns true afterwards, and false until Attach has run or
    /// for good after a material fails.
    /// </summary>
    private static bool Ensure()
    {
        if (_failed) return false;
        if (_bolt != null) return true;
        if (_sky == null) return false;
        _boltMat = Sky.Blended(BlendMode.One, BlendMode.One, 2509, Texture2D.whiteTexture);
        _glowMat = Sky.Blended(BlendMode.One, BlendMode.One, 2509, Texture2D.whiteTexture);
        if (_boltMat == null || _glowMat == null)
        {
            _failed = true;
            return false;
        }
        _boltMesh = new Mesh
        {
            name = "QuestDayNight_Bolt",
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        _bolt = SkyPart("QuestDayNight_Bolt", _boltMesh, _boltMat);
        _glow = SkyPart("QuestDayNight_StormGlow", Glow(), _glowMat);
        _glowTurn = _glow.transform;
        _bolt.SetActive(false);
        _glow.SetActive(false);
        _shown = false;
        var root = new GameObject("QuestDayNight_Thunder");
        Object.DontDestroyOnLoad(root);
        // A failure on either source is logged and leaves that slot null, which Rumble skips.
        for (int i = 0; i < 2; i++)
        {
            try
            {
                var host = new GameObject("Ear");
                host.transform.SetParent(root.transform, false);
                var src = host.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.loop = false;
                src.spatialBlend = 0.65f;
                src.dopplerLevel = 0;
                src.minDistance = 100;
                src.maxDistance = 1000;
                src.priority = 30;
                _ears[i] = src;
                _dull[i] = host.AddComponent<AudioLowPassFilter>();
            }
            catch (Exception e)
            {
                Main.Log.Msg("Thunder sound unavailable: " + e.Message);
            }
        }
        return true;
    }

    private static GameObject SkyPart(string name, Mesh mesh, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_sky, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        return go;
    }

    /// <summary>
    /// A disc-shaped cap around +Z: one bright centre vertex and six rings of 24 reaching 0.5 rad
    /// out, 145 vertices in all.
    /// </summary>
    private static Mesh Glow()
    {
        var v = new List<UnityEngine.Vector3> { Engine.U(Vector3.UnitZ * 0.975f) };
        var c = new List<Color32> { new() { rgba = Engine.Grey(255) } };
        var t = new List<int>();
        for (int a = 1; a <= 6; a++)
        {
            float angle = 0.5f * a / 6f;
            // Brightness falls as (1 − a/6)^1.6, reaching zero at the outer ring so the edge fades
            // out.
            float b = MathF.Pow(1 - a / 6f, 1.6f);
            for (int i = 0; i < 24; i++)
            {
                float around = i * 6.2832f / 24;
                v.Add(Engine.U(Vector3.Normalize(new Vector3(
                    MathF.Cos(around) * MathF.Sin(angle),
                    MathF.Sin(around) * MathF.Sin(angle),
                    MathF.Cos(angle))) * 0.975f));
                c.Add(new Color32 { rgba = Engine.Grey((int)(b * 255)) });
            }
        }
        for (int i = 0; i < 24; i++)
        {
            // Fan from the centre to the first ring, then two triangles per cell between
            // neighbouring rings: 24 + 240 triangles.
            t.Add(0); t.Add(1 + i); t.Add(1 + (i + 1) % 24);
        }
        for (int ring = 1; ring < 6; ring++)
        {
            for (int i = 0; i < 24; i++)
            {
                int inner = 1 + (ring - 1) * 24 + i, next = 1 + (ring - 1) * 24 + (i + 1) % 24;
                t.Add(inner); t.Add(inner + 24); t.Add(next);
                t.Add(next); t.Add(inner + 24); t.Add(next + 24);
            }
        }
        var mesh = new Mesh
        {
            name = "QuestDayNight_StormGlow",
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        mesh.vertices = v.ToArray();
        mesh.colors32 = c.ToArray();
        mesh.uv = new Vector2[v.Count];
        mesh.triangles = t.ToArray();
        mesh.bounds = new Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.one * 4);
        return mesh;
    }

}
