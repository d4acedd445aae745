using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = System.Random;
using Vector2 = UnityEngine.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace QuestDayNight;

/// <summary>
/// Rain around the player. Drops fall only through columns that have open sky above them, and each
/// drop that lands near the player leaves a short splash. A cylinder of streaks can stand around the
/// head, and a looped sound grows louder and clearer the more of the sky overhead is open.
/// </summary>
internal static partial class Rain
{
    // The ground around the player is a grid of columns, each probed for open sky and the ground under it.
    const int MaxDrops = 2600;
    const int MaxSplashes = 160;
    const int Cols = 40;
    const int ColHalf = Cols / 2;

    // Rays spent surveying columns each frame.
    const int RaysPerFrame = 14;

    // The drop texture, sixty-four by sixty-four: a soft streak on the left half, a ring on the right.
    const int Tex = 64;

    // The wall: a cylinder around the head in four bands, its streaks sliding down at the drops' speed
    // and tiling every five metres.
    const int WallSides = 40;
    const float ColSize = 2f;
    const float Fall = 9.5f;
    const float SplashLife = 0.18f;
    const float RecheckEvery = 2f;
    const float Reach = 40f;
    const float WallRadius = 30f;
    const float WallTile = 5f;

    /// <summary>One opening in the sky — a column the rain has been able to fall through, and the ground under it.</summary>
    struct Column
    {
        public int X, Z;
        public bool Known, Open;
        public float Ground, At;
    }

    /// <summary>The heights of the wall's four bands around the head, and how opaque each one is.</summary>
    static readonly float[] WallHeight = { -30f, -14f, 24f, 40f };
    static readonly float[] WallAlpha  = { 0, 1, 1, 0 };

    // Each drop: its place, where it lands, and how long its streak is.
    static readonly float[] _x = new float[MaxDrops], _y = new float[MaxDrops], _z = new float[MaxDrops];
    static readonly float[] _end = new float[MaxDrops], _len = new float[MaxDrops];
    // How bright each drop is drawn.
    static readonly byte[] _alpha = new byte[MaxDrops];
    static readonly bool[] _live = new bool[MaxDrops];
    // Whether a drop's quad holds anything, so it is collapsed once when the drop is gone.
    static readonly bool[] _drawn = new bool[MaxDrops];
    static readonly bool[] _started = new bool[MaxDrops];

    // Each splash: where it is and when it started.
    static readonly float[] _sx = new float[MaxSplashes], _sy = new float[MaxSplashes], _sz = new float[MaxSplashes];
    static readonly float[] _born = new float[MaxSplashes];

    // The columns around the player, forty by forty, kept in slots by position.
    static readonly Column[] _cols = new Column[Cols * Cols];
    static readonly Random _rng = new(1234);
    static Vector3 _wallWind = new(float.MaxValue, 0, 0);

    static GameObject? _root, _wall;
    static Mesh? _mesh, _wallMesh;
    static Material? _mat, _wallMat;
    static Il2CppStructArray<UnityEngine.Vector3> _verts = null!;
    static Il2CppStructArray<Color32> _colors = null!;
    static unsafe UnityEngine.Vector3* _vp;
    static unsafe Color32* _cp;
    static Vector2[]? _wallUv;
    static int _nextSplash, _nextRay, _mask;
    static float _slide;

    static AudioSource? _audio;
    static AudioLowPassFilter? _muffle;
    // How much of the sky over the player is open, smoothed; it sets the rain's volume and muffling.
    static float _heard = 0.5f;
    static bool _failed, _active;
    internal static float Shown;

    internal static void Hide()
    {
        // Only the root is hidden, so drops and columns keep their state and resume from it.
        if (!_active) return;
        _active = false;
        if (_root != null) _root.SetActive(false);
    }

    internal static void Reset()
    {
        // Drops are only marked dead, so those still drawn collapse on the next Tick, and the
        // survey starts over.
        for (int i = 0; i < _cols.Length; i++) _cols[i].Known = false;
        for (int i = 0; i < MaxDrops; i++) _live[i] = false;
    }

    /// <summary>
    /// <c>want</c> is how much rain the weather asks for, 0..1. <c>headAt</c> places the survey of the
    /// columns, <c>eyeAt</c> is where the drops are drawn to face, and <c>wind</c> drifts them.
    /// </summary>
    internal static unsafe void Tick(UnityEngine.Vector3 headAt, UnityEngine.Vector3 eyeAt, float want, Vector3 wind)
    {
        // Shown moves toward want by a quarter of each frame's real time, and it hides below
        // 0.001.
        Shown = Engine.Toward(Shown, want, Time.unscaledDeltaTime / 4f);
        if (Shown <= 0.001f || !Ensure()) { Hide(); return; }
        if (!_active) { _active = true; _root!.SetActive(true); }

        Vector3 head = Engine.N(headAt), eye = Engine.N(eyeAt);
        // This uses floor rather than a cast so negative positions round down: x = -0.5 is column
        // -1, not 0.
        int cx = (int)MathF.Floor(head.X / ColSize), cz = (int)MathF.Floor(head.Z / ColSize);
        Survey(head, cx, cz);

        // The step is capped at 50 ms so a hitch does not carry drops far past where they land.
        float dt = Math.Min(Time.deltaTime, .05f);
        float now = Time.time;
        Wall(head, wind, dt);
        // Falling through the wind.
        var fall = new Vector3(wind.X, -Fall, wind.Z);
        var along = Vector3.Normalize(fall);

        // As many drops live as the rain is strong.
        int live = (int)(MaxDrops * Shown);
        for (int i = 0; i < MaxDrops; i++)
        {
            if (_live[i])
            {
                _x[i] += fall.X * dt; _y[i] += fall.Y * dt; _z[i] += fall.Z * dt;
                if (_y[i] > _end[i]) { Draw(i, eye, along); continue; }
                _live[i] = false;
                // Only drops landing within twelve metres of the eyes splash.
                float dx = _x[i] - eye.X, dz = _z[i] - eye.Z;
                if (dx * dx + dz * dz < 144f) Splash(_x[i], _end[i], _z[i], now);
            }
            // A slot may restart in the frame its drop landed. Slots at or past the live count, or
            // whose pick finds no open column, are collapsed instead, so weaker rain thins out as
            // drops land.
            if (i < live && Spawn(i, head, cx, cz, fall)) { Draw(i, eye, along); continue; }
            if (_drawn[i])
            {
                // A zero-sized quad draws nothing, so the mesh keeps a fixed vertex count and
                // index list.
                unsafe { UnityEngine.Vector3* p = _vp + i * 4; *p = *(p + 1) = *(p + 2) = *(p + 3) = default; } // collapse the quad
                _drawn[i] = false;
            }
        }

        // Each splash a flat square on the ground that spreads and fades.
        int firstSplash = MaxDrops * 4;
        for (int s = 0; s < MaxSplashes; s++)
        {
            float age = now - _born[s];
            unsafe
            {
                UnityEngine.Vector3* p = _vp + firstSplash + s * 4; Color32* cq = _cp + firstSplash + s * 4;
                if (age < 0 || age >= SplashLife)
                {
                    // A splash is cleared only while still visible, so an idle one costs just this
                    // check.
                    if (cq->a != 0) { *p = *(p + 1) = *(p + 2) = *(p + 3) = default; cq->rgba = cq[1].rgba = cq[2].rgba = cq[3].rgba = Engine.White(0); }
                    continue;
                }
                // The square's half-width grows from 2 cm to about 7.4 cm over its 0.18 s life,
                // while its alpha falls from 110 to 0.
                float hw = .02f + .30f * age;
                float cxp = _sx[s], cyp = _sy[s], czp = _sz[s];
                Engine.Put(p, cxp - hw, cyp, czp - hw); Engine.Put(p + 1, cxp + hw, cyp, czp - hw);
                
                Engine.Put(p + 2, cxp + hw, cyp, czp + hw); Engine.Put(p + 3, cxp - hw, cyp, czp + hw);
                cq->rgba = cq[1].rgba = cq[2].rgba = cq[3].rgba = Engine.White((int)(110 * (1 - age / SplashLife)));
            }
        }

        _mesh!.vertices = _verts;
        _mesh.colors32 = _colors;
        Listen(cx, cz);
    }

    /// <summary>Pick a column near the player and start a drop over it — only from a column that has been
    /// surveyed and is open to the sky.</summary>
    static bool Spawn(int i, Vector3 head, int cx, int cz, Vector3 fall)
    {
        // Next excludes its upper bound, so offsets run -20..19, the same forty columns the survey
        // covers.
        int col = cx + _rng.Next(-ColHalf, ColHalf), row = cz + _rng.Next(-ColHalf, ColHalf);
        ref Column c = ref _cols[Slot(col, row)];
        // A slot can still hold a column from before the player moved, so its stored coordinates
        // must match the one picked.
        if (!c.Known || !c.Open || c.X != col || c.Z != row) return false;

        float topOfFall = Math.Max(head.Y, c.Ground) + 12f;
        // A drop's first start can be anywhere between the ground and the top, so the first rain
        // fills the whole height. Later restarts come within five metres below the top. With the
        // head at 2 and the ground at 0 the top is 14, so first starts fall in 0..14 and later
        // ones in 9..14.
        float at = _started[i] ? topOfFall - 5f : c.Ground, startY = at + (topOfFall - at) * (float)_rng.NextDouble();
        // Back up the fall so it arrives where it was pointed to: x climbs against the wind.
        float f = (startY - c.Ground) / Fall;
        // The time to land is (startY - ground) / Fall. From 14 m above the ground that is about
        // 1.47 s, so with wind.X = 2 the start moves back about 2.95 m and the drop still lands
        // inside its column.
        _x[i] = (col + (float)_rng.NextDouble()) * ColSize - fall.X * f;
        _z[i] = (row + (float)_rng.NextDouble()) * ColSize - fall.Z * f;
        _y[i] = startY; _end[i] = c.Ground;
        _len[i] = .45f + .35f * (float)_rng.NextDouble();
        _started[i] = true; _live[i] = true;
        return true;
    }

    /// <summary>One drop: a head and a tail trailing it up against where it came from.</summary>
    static unsafe void Draw(int i, Vector3 eye, Vector3 along)
    {
        Vector3 p = new(_x[i], _y[i], _z[i]), toEye = eye - p;
        Vector3 side = Vector3.Cross(along, toEye);
        float d = MathF.Sqrt(toEye.X * toEye.X + toEye.Z * toEye.Z) + .001f;
        // The width grows with horizontal distance as .004 + .0018 d in all, about 2.2 cm at 10 m.
        // When the view runs along the fall the cross product vanishes, and a fixed half-width
        // stands in.
        side = side.Length() > 1e-5f ? side * ((.004f + .0018f * d) * .5f / side.Length())
                                     : new Vector3(.003f, 0, 0);
        Vector3 tail = p - along * _len[i];
        UnityEngine.Vector3* v = _vp + i * 4;
        Engine.Put(v, p.X - side.X, p.Y - side.Y, p.Z - side.Z);
        Engine.Put(v + 1, p.X + side.X, p.Y + side.Y, p.Z + side.Z);
        Engine.Put(v + 2, tail.X + side.X, tail.Y + side.Y, tail.Z + side.Z);
        Engine.Put(v + 3, tail.X - side.X, tail.Y - side.Y, tail.Z - side.Z);
        // Drops fade out between 31 and 40 metres away across the ground.
        int a = (int)(_alpha[i] * (1f - Engine.Smooth(31f, Reach, d)));
        Color32* cq = _cp + i * 4;
        cq->rgba = cq[1].rgba = cq[2].rgba = cq[3].rgba = Engine.White(a);
        _drawn[i] = true;
    }

    /// <summary>Take the next ring slot and start it at the drop's landing point.</summary>
    static void Splash(float x, float y, float z, float now)
    {
        int q = _nextSplash;
        _nextSplash = (_nextSplash + 1) % MaxSplashes;
        // The splash is lifted a centimetre off the ground so it does not fight the surface it
        // lies on. Once all 160 slots are in use, the ring overwrites the oldest.
        _sx[q] = x; _sy[q] = y + .01f; _sz[q] = z; _born[q] = now;
    }

    /// <summary>A column's slot: its coordinates wrapped to the grid, so no two columns of the
    /// forty-by-forty square around the player share one.</summary>
    static int Slot(int x, int z) => ((x % Cols) + Cols) % Cols + (((z % Cols) + Cols) % Cols) * Cols;

    /// <summary>
    /// The survey's work for one frame, two rays a column: first any column of the square around the
    /// player that has not been looked at yet, then, in turn, those whose last look is getting old.
    /// </summary>
    static void Survey(Vector3 head, int cx, int cz)
    {
        float now = Time.unscaledTime;
        int rays = RaysPerFrame;
        for (int dz = 0; dz < Cols && rays > 0; dz++)
            for (int dx = 0; dx < Cols && rays > 0; dx++)
            {
                int x = cx - ColHalf + dx, z = cz - ColHalf + dz;
                ref Column col = ref _cols[Slot(x, z)];
                if (col.Known && col.X == x && col.Z == z) continue;
                // Each column costs two rays, so fourteen rays cover seven columns a frame.
                rays -= 2;
                Look(ref col, x, z, head, now);
            }
        for (int n = 0; n < Cols * Cols && rays > 0; n++)
        {
            _nextRay = (_nextRay + 1) % (Cols * Cols);
            int x = cx - ColHalf + _nextRay % Cols, z = cz - ColHalf + _nextRay / Cols;
            ref Column col = ref _cols[Slot(x, z)];
            // This skips slots that hold other columns, which the first pass handles, and columns
            // looked at within the last two seconds. Skipped slots spend no rays.
            if (col.X != x || col.Z != z || now - col.At < RecheckEvery) continue;
            rays -= 2;
            Look(ref col, x, z, head, now);
        }
    }

    /// <summary>Two rays from a column: up to see whether the sky is open, and, if it is, down to find the ground.</summary>
    static void Look(ref Column c, int x, int z, Vector3 head, float now)
    {
        c.X = x; c.Z = z; c.Known = true; c.At = now;
        // The rays start half a metre above head height, at the column's centre.
        var from = new Vector3((x + .5f) * ColSize, head.Y + .5f, (z + .5f) * ColSize);
        // Any hit within 80 m above counts as covered.
        c.Open = !Engine.Ray(from, Vector3.UnitY, 80, _mask);
        if (!c.Open) return;
        // With no ground within 60 m, drops end 60 m below the head.
        c.Ground = Engine.Ray(from, -Vector3.UnitY, 60, _mask, out var down)
            ? down.point.y : head.Y - 60;
    }

    /// <summary>Put the cylinder around the player, slide its streaks down at the drops' speed, and lean
    /// them with the wind.</summary>
    static void Wall(Vector3 head, Vector3 wind, float dt)
    {
        _wall!.transform.position = Engine.U(head);
        // The tile slides 9.5 / 5 = 1.9 repeats a second, and the remainder keeps the offset
        // small.
        _slide = (_slide + dt * Fall / WallTile) % 1f;
        _wallMat!.SetTextureOffset("_BaseMap", new Vector2(0, _slide));
        _wallMat.SetColor("_BaseColor", Engine.Rgba(.66f, .69f, .74f, .30f * Shown * (.15f + .85f * _heard)));

        // The texture coordinates are rebuilt only when the wind has changed.
        if (Vector3.DistanceSquared(wind, _wallWind) < .09f) return;
        _wallWind = wind;
        // Round(2π·30/5) = 38 tile repeats around the cylinder, so streaks keep their width on it.
        int cycles = Math.Max(1, (int)MathF.Round(2 * MathF.PI * WallRadius / WallTile));
        // There is one more side than faces, so the seam has its own vertices with u at the full
        // cycle count.
        for (int s = 0; s <= WallSides; s++)
        {
            float yaw = s * 2 * MathF.PI / WallSides;

            // What is left of the wind, going around the cylinder: full downwind, none upwind.
            float along = (-MathF.Sin(yaw) * wind.X + MathF.Cos(yaw) * wind.Z) / Fall;
            for (int b = 0; b < 4; b++)
            {
                float v = WallHeight[b] / WallTile;
                // Shifting u in proportion to height leans the streaks by the wind's share across
                // the surface.
                _wallUv![s * 4 + b].x = s / (float)WallSides * cycles + v * along;
                _wallUv[s * 4 + b].y = v;
            }
        }
        _wallMesh!.uv = _wallUv;
    }

    /// <summary>
    /// How much of the sky over the player's nearest columns is open, which sets how loud the rain is
    /// and how muffled it sounds.
    /// </summary>
    static void Listen(int cx, int cz)
    {
        int open = 0, known = 0;
        // The four-by-four columns around the player.
        for (int dx = -2; dx < 2; dx++)
            for (int dz = -2; dz < 2; dz++)
            {
                Column c = _cols[Slot(cx + dx, cz + dz)];
                if (!c.Known || c.X != cx + dx || c.Z != cz + dz) continue;
                known++;
                if (c.Open) open++;
            }
        // With no surveyed column nearby, the sky counts as covered.
        _heard = Engine.Toward(_heard, known > 0 ? open / (float)known : 0f, Time.unscaledDeltaTime);
        if (_audio == null) return;
        // Up with the rain's own strength, up again under open sky; and under cover the lowpass
        // closes in instead of the sound only getting quieter.
        _audio.volume = Shown * (.12f + .38f * _heard);
        // Squaring makes the filter open late: full cover gives 600 Hz, heard = 0.5 gives 5950 Hz,
        // and open sky gives 22000 Hz.
        if (_muffle != null) _muffle.cutoffFrequency = 600 + 21400 * _heard * _heard;
        if (!_audio.isPlaying) _audio.Play();
    }

    static void Part(GameObject on, Mesh mesh, Material mat)
    {
        var o = new GameObject("QuestDayNight_RainPart");
        o.transform.SetParent(on.transform, false);
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = mat; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
    }

    /// <summary>The drop's picture: a streak, and a ring beside it for the splash.</summary>
    static Texture2D Picture()
    {
        var px = new Color32[Tex * Tex];
        for (int y = 0; y < Tex; y++)
            for (int x = 0; x < Tex; x++)
            {
                float a;
                if (x < 32)                                                                 // the streak, falling
                {
                    float across = (x + .5f) / 32f * 2 - 1;
                    float up = (y + .5f) / Tex;
                    // A Gaussian runs across the left half, fading in over the bottom 12% and out
                    // above 70%.
                    a = MathF.Exp(-across * across * 10) * Engine.Smooth(0, .12f, up) * (1 - Engine.Smooth(.7f, 1, up))
                        * (.75f + .25f * (1 - up));
                }
                else                                                                        // the ring
                {
                    float lx = (x - 32 + .5f) / 32f * 2 - 1, ly = (y + .5f) / Tex * 2 - 1;
                    float dist = MathF.Sqrt(lx * lx + ly * ly);
                    // The ring is brightest at .55 of the radius and zero outside it.
                    a = dist < 1 ? MathF.Exp(-(dist - .55f) * (dist - .55f) * 40) : 0;
                }
                px[y * Tex + x].rgba = Engine.White((int)(Math.Clamp(a, 0, 1) * 255));
            }
        return Texture(px, Tex, Tex, TextureWrapMode.Clamp);
    }

    /// <summary>The wall's picture: a repeating tile of thin falling streaks, each with two faint flanks.</summary>
    static Texture2D Streaks()
    {
        const int W = 128, H = 256, Runs = 200;
        var a = new float[W * H];
        var rng = new Random(4021);
        for (int run = 0; run < Runs; run++)
        {
            int x = rng.Next(W), rise = rng.Next(H), len = 24 + rng.Next(70);
            float strength = .2f + .6f * (float)rng.NextDouble();
            for (int i = 0; i < len; i++)
            {
                float t = (float)i / len;
                float k = strength * Engine.Smooth(0, .2f, t) * (1 - Engine.Smooth(.7f, 1, t));
                int y = (rise + i) % H;
                for (int side = -1; side <= 1; side++)  // the line and its two flanks
                {
                    // Wrapping x and y keeps streaks continuous across the tile's edges to match
                    // Repeat. Max lets crossing streaks overlap without adding past full.
                    int p = y * W + (x + side + W) % W;
                    a[p] = Math.Max(a[p], k * (side == 0 ? 1 : .35f));
                }
            }
        }
        var px = new Color32[a.Length];
        for (int i = 0; i < px.Length; i++) px[i].rgba = Engine.White((int)(a[i] * 255));
        return Texture(px, W, H, TextureWrapMode.Repeat);
    }

    internal static Texture2D Texture(Color32[] px, int w, int h, TextureWrapMode wrap)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, true) { wrapMode = wrap, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontUnloadUnusedAsset };
        // Apply builds mipmaps and drops the CPU copy. The hide flag keeps the texture from being
        // unloaded as unused.
        t.SetPixels32(px); t.Apply(true, true);
        return t;
    }

    /// <summary>The rain's sound: a looped stereo bed of filtered noise, a brightened layer over it, and
    /// sparse crackles, with the loop's seam cross-faded.</summary>
    static AudioClip Sound()
    {
        const int rate = 44100, n = rate * 2;                       // the loop's length in samples
        // Each channel runs an eighth of a second past the loop, and that tail feeds the
        // cross-fade at the start.
        var channels = new[] { new float[n + rate / 8], new float[n + rate / 8] };
        var rng = new Random(7);
        foreach (float[] ch in channels)
        {
            float r = 0, s = 0, t = 0;                          // the bed: three leaky integrators of the noise
            float d1 = 0, d2 = 0, crackle = 0; // a leaky differentiator, and the crackle's envelope
            for (int i = 0; i < ch.Length; i++)
            {
                float w = (float)rng.NextDouble() * 2 - 1;
                r = .99765f * r + w * .0990460f;
                s = .9630f * s + w * .2965164f;
                t = .5700f * t + w * 1.0526913f;
                float low = (r + s + t + w * .1848f) * .11f;

                d2 = .6f * (d2 + w - d1);                       // up the spectrum ourselves
                d1 = w;
                // This averages about 520 crackles a second, each decaying by .93 a sample.
                if (rng.NextDouble() < 520.0 / rate) crackle = .12f + .4f * (float)rng.NextDouble();
                crackle *= .93f;

                ch[i] = low * .55f + d2 * .22f + crackle * w;
            }
        }
        var samples = new float[n * 2];
        const int blend = rate / 8;
        // Starting above zero keeps the scale from dividing by zero.
        float peak = .001f;
        for (int i = 0; i < n; i++)
            for (int ch = 0; ch < 2; ch++)
            {
                float[] channel = channels[ch];
                float v = channel[i];
                if (i < blend)  // the loop's seam, cross-faded with the samples past its end
                {
                    float k = i / (float)blend;
                    // At the first sample the seam takes the sample just past the loop's end,
                    // which follows the loop's last sample with no jump, so the wrap from end back
                    // to start stays continuous. The blend lasts rate / 8 = 5512 samples.
                    v = v * k + channel[n + i] * (1 - k);
                }
                samples[i * 2 + ch] = v;
                peak = Math.Max(peak, Math.Abs(v));
            }
        // This normalises the peak to .6.
        float scale = .6f / peak;
        for (int i = 0; i < samples.Length; i++) samples[i] *= scale;
        var clip = AudioClip.Create("QuestDayNight_Rain", n, 2, rate, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
