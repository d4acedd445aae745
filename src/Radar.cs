/*
 * Renders a two-part radar display into a 512x320 CPU-side texture and shows it on a small quad
 * that trails the rider's head. Tick, called each frame, runs the flow: Ensure builds the texture,
 * material and mesh once, Follow eases the quad toward a head-relative spot, and Begin copies
 * tornado and weather values into static fields. DrawRow then fills 16 of the 256 data rows per
 * call, and Overlays plus Upload finish the picture. All drawing goes through the raw pointer _px
 * into _native, with y counted downward from the top, and Glyphs writes bitmap text into the same
 * buffer. Between sweeps only the overlays are redrawn, which keeps the emergency text blinking.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuestDayNight
{
    // In-world Doppler: a flat 512x320 panel in front of the player, painted sixteen raster
    // lines per frame so the CPU never has to push the whole image at once. Left half is
    // base reflectivity (NWS palette), right half is radial velocity.
    internal static class Radar
    {
        /// <summary>
        /// W x H is the whole texture. Each data half is Panel pixels square, starting Top rows
        /// down, which leaves 24 rows of header and 40 of footer (320 - 24 - 256).
        /// </summary>
        const int W = 512, H = 320, Panel = 256, Top = 24;
        /// <summary>
        /// At 16 rows per call, the 256 data rows take 16 calls per sweep.
        /// </summary>
        const int RowsPerFrame = 16;
        static GameObject _panel;
        static Transform _turn; static IntPtr _turnP;
        static Texture2D _tex; static Material _mat;
        static Il2CppStructArray<Color32> _native;
        static unsafe Color32* _px;
        static float[] _noise;
        /// <summary>
        /// Holds the next data row to draw; -1 means no sweep is in progress.
        /// </summary>
        static int _row = -1;
        static float _nextSweep;
        static float _range = 600f;
        /// <summary>
        /// Begin fills these so a whole sweep draws against fixed values: the tornado's offset from
        /// the head (_tx, _tz), its heading (_mx, _mz), speed, echo size and the weather inputs.
        /// </summary>
        static float _tx, _tz, _mx, _mz, _speed, _size, _storm, _rain;
        static int _ef, _blink;
        static bool _tornado, _failed, _active;
        static System.Numerics.Vector3 _at, _wind;
        /// <summary>
        /// Stays NaN until the first Follow, which then snaps the panel into place instead of
        /// easing it in from the origin.
        /// </summary>
        static float _place = float.NaN;
        static Quaternion _face;

        internal static void Hide()
        {
            // Only acts on the change from active to hidden, so calling it every frame while the
            // radar is off does nothing.
            if (!_active) return;
            _active = false;
            if (_panel != null) _panel.SetActive(false);
        }

        internal static void Tick(Vector3 headAt, System.Numerics.Vector3 forward, bool on, float storm, float rain, System.Numerics.Vector3 wind)
        {
            // Ahead of the rider, facing the rider's own yaw. A panel locked to the
            // world would leave the rider staring at empty space the moment they looked
            // away, which defeats the whole point of wearing the storm.
            if (!on || !Ensure())
            {
                Hide();
                return;
            }
            if (!_active) { _active = true; _panel.SetActive(true); }
            var head = Engine.N(headAt);
            Follow(head, forward);

            // A new sweep starts only after the previous one has finished and its 1.2 s hold has
            // passed.
            if (_row < 0 && Time.unscaledTime >= _nextSweep) Begin(head, storm, rain, wind);
            if (_row < 0)
            {
                // Between sweeps the overlays are drawn and uploaded again each half second, so
                // the EF4 and above warning blinks at 1 Hz.
                if (_tornado && _ef >= 4 && (int)(Time.unscaledTime * 2f) != _blink) { _blink = (int)(Time.unscaledTime * 2f); Overlays(); Upload(); }
                return;
            }

            // Draws at most 16 rows and stops at row 256. For example, starting at row 240 it
            // draws rows 240 to 255, and the sweep completes in this same call.
            int until = Math.Min(Panel, _row + RowsPerFrame);
            for (; _row < until; _row++) DrawRow(_row);
            if (_row < Panel) return;

            // One upload, then the rider gets ~1.2 s to read it before the next sweep.
            Overlays();
            Upload();
            _row = -1;
            _nextSweep = Time.unscaledTime + 1.2f;
        }

        // Hands the picture in _native to the texture; it stays readable for the next sweep.
        static void Upload()
        {
            _tex.SetPixels32(_native);
            _tex.Apply(false, false);
        }

        static void Follow(System.Numerics.Vector3 head, System.Numerics.Vector3 forward)
        {
            var fwd = new System.Numerics.Vector3(forward.X, 0f, forward.Z);
            // Forward is flattened to the horizontal so looking up or down does not tilt the
            // placement. A near-vertical gaze (squared length under 1e-4) falls back to +Z.
            fwd = fwd.LengthSquared() > 1e-4f ? System.Numerics.Vector3.Normalize(fwd) : System.Numerics.Vector3.UnitZ;
            // Forward turned a quarter turn about the vertical; for fwd = +Z this gives +X.
            var side = new System.Numerics.Vector3(fwd.Z, 0f, -fwd.X);
            // Half a metre ahead, 0.24 m to the side and 0.3 m below the head.
            var target = head + fwd * 0.5f - side * 0.24f - System.Numerics.Vector3.UnitY * 0.3f;
            if (float.IsNaN(_place)) _at = target;
            else _at += (target - _at) * Math.Min(1f, Time.unscaledDeltaTime * 3f);
            _place = 0;

            // Orientation is taken from the eased position rather than the target, so the panel
            // keeps facing the head while it catches up.
            _face = Engine.Look(_at - head, System.Numerics.Vector3.UnitY);
            Engine.SetWorld(_turn, _turnP, _at, _face);
        }

        static void Begin(System.Numerics.Vector3 head, float storm, float rain, System.Numerics.Vector3 wind)
        {
            _tornado = Tornado.Down; _ef = Tornado.Rating;
            _tx = Tornado.Position.X - head.X;
            _tz = Tornado.Position.Z - head.Z;
            _mx = Tornado.Heading.X; _mz = Tornado.Heading.Z;
            // The echo size grows with rating: EF0 gives 150 and EF4 gives 250.
            _speed = Tornado.Speed; _size = 150f + 25f * _ef;
            _storm = storm; _rain = rain; _wind = wind;
            // For example, an EF2 (size 200) that is 900 away gives a range of 900 + 440 = 1340.
            float dist = MathF.Sqrt(_tx * _tx + _tz * _tz);
            // With a tornado down the range opens out to keep it and its storm on screen;
            // otherwise the sweep stays at its shortest range.
            _range = _tornado ? Math.Clamp(dist + 2.2f * _size, 600f, 2000f) : 600f;
            // Setting row 0 lets the same Tick call go straight on to draw the first 16 rows.
            _row = 0;
        }

        static unsafe void Set(int x, int y, Color32 c)
        {
            // Writes outside the texture are dropped.
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            // Row H-1-y flips the coordinate, because callers count y down from the top while the
            // texture buffer starts at its bottom row.
            _px[(H - 1 - y) * W + x] = c;
        }

        static Color32 Rgb(int r, int g, int b) { Color32 c; c.r = (byte)r; c.g = (byte)g; c.b = (byte)b; c.a = 255; return c; }

        static void DrawRow(int y)
        {
            for (int x = 0; x < Panel; x++)
            {
                // Pixel centres map to ±range around the rider. Column 0 gives about -0.996 range
                // and column 255 about +0.996 range; smaller y lies further along +Z.
                float wx = (x - 127.5f) / 128f * _range;
                float wz = (127.5f - y) / 128f * _range;
                float z = Reflectivity(wx, wz);
                // Echo under 12 dBZ shows as black. Velocity is blanked wherever echo is under 15,
                // so wind only appears inside precipitation.
                Set(x, Top + y, z < 12f ? Rgb(0, 0, 0) : Palette(z));
                Set(Panel + x, Top + y, z < 15f ? Rgb(0, 0, 0) : Velocity(Radial(wx, wz)));
            }
        }

        static float Noise(float x, float y)
        {
            // The double modulo wraps negatives into 0..127 (for example, -1 gives 127), so the
            // 128x128 table tiles in both directions.
            int xi = ((int)MathF.Floor(x) % 128 + 128) % 128;
            int yi = ((int)MathF.Floor(y) % 128 + 128) % 128;
            return _noise[yi * 128 + xi];
        }

        // Without a tornado, drifting rain scaled by storm and rain strength. With one, a
        // 60 dBZ hail core and a 42 dBZ rear core beside it, a hook echo wrapping the
        // tornado, and a debris core on strong ones.
        static float Reflectivity(float wx, float wz)
        {
            if (!_tornado)
            {
                float n = Noise(wx / 9f + Time.unscaledTime * 0.3f, wz / 9f);
                float t = Math.Max(_storm, _rain);
                // With t = 0 this is 4 dBZ everywhere, below the 12 dBZ cut, so the left half
                // stays black. With t = 1 and n = 1 it reaches 62.
                return 4f + (12f + 46f * t) * (0.25f + 0.75f * n) * t;
            }
            // Body-relative coordinates: a = along track, b = cross track.
            float dx = wx - _tx, dz = wz - _tz;
            // Rotates into the heading frame: a grows along (_mx, _mz) and b across it. Px and Py
            // apply the inverse.
            float a = dx * _mx + dz * _mz;
            float b = dx * -_mz + dz * _mx;
            float sz = _size;
            // u and v are a and b displaced by noise scaled to the echo size, so the core outlines
            // wobble.
            float u = a + (Noise(a / sz * 5f + 17f, b / sz * 5f) - 0.5f) * 0.8f * sz;
            float v = b + (Noise(a / sz * 5f, b / sz * 5f + 31f) - 0.5f) * 0.8f * sz;
            // Bump is a Gaussian, so each core peaks at its centre; the hail core reaches 60 at u
            // = 0.8 size, v = 0.55 size.
            float hailCore = 60f * Bump((u - 0.8f * sz) / (1.2f * sz), (v - 0.55f * sz) / (1f * sz));
            float rearCore = 42f * Bump((u - 1.9f * sz) / (1.5f * sz), (v - 0.7f * sz) / (1.2f * sz));
            // Hook, only where it has somewhere to hang.
            float rr = MathF.Sqrt(a * a + b * b);
            // This is the angle about the tornado, shifted by 0.4 rad and wrapped into 0..2π. The
            // hook is evaluated up to 0.8 of a full turn (about 5.03 rad) plus 0.3 rad.
            float at = MathF.Atan2(b, a) - 0.4f;
            while (at < 0f) at += 6.2832f;
            float hook = 0f;
            if (at < 0.8f * MathF.PI * 2f + 0.3f)
            {
                float f = Math.Min(at, 0.8f * MathF.PI * 2f) / (0.8f * MathF.PI * 2f);
                // Along the arc (f from 0 to 1) the hook spirals in from 0.9 to 0.15 of size and
                // thins from 0.2 to 0.09 of size. Halfway along, it lies at 0.525 size and is
                // 0.145 size wide.
                float rIdeal = sz * (0.9f - 0.75f * f);
                float w = 0.2f * sz * (1f - 0.55f * f);
                float d = (MathF.Sqrt(u * u + v * v) - rIdeal) / w;
                // exp(-d^4) gives a flat-topped band that drops away sharply beyond one width from
                // the ideal radius. The Engine.Smooth factors act over the first 0.3 rad and the
                // last 0.4 rad of the arc.
                hook = 54f * (1f - 0.3f * f) * MathF.Exp(-d * d * d * d)
                     * Engine.Smooth(0f, 0.3f, at)
                     * (1f - Engine.Smooth(0.8f * MathF.PI * 2f - 0.4f, 0.8f * MathF.PI * 2f, at));
            }
            // Uses the unwarped radius so the core sits exactly on the tornado. EF3 gives 66 dBZ
            // (magenta) and EF5 gives 70, the top palette colour.
            float core = _ef >= 3 && rr < 0.07f * sz ? 60f + 2f * _ef : 0f;
            // The strongest feature is taken rather than a sum, then fine-grained noise is added.
            return Math.Max(Math.Max(hailCore, rearCore), Math.Max(hook, core))
                 + (Noise(a / sz * 40f, b / sz * 40f) - 0.5f) * 10f;
        }

        static float Bump(float x, float y) { return MathF.Exp(-(x * x + y * y)); }

        // Radial wind seen from the rider. Without a tornado it is the ambient wind plus
        // noise; with one, a vortex that is solid inside its core and falls off outside,
        // carried along by the tornado's motion.
        static float Radial(float wx, float wz)
        {
            // Adding 0.01 keeps the unit vector finite at the rider's own position.
            float r0 = MathF.Sqrt(wx * wx + wz * wz) + 0.01f;
            float rx = wx / r0, rz = wz / r0;
            // Projecting onto the line of sight from the rider makes motion away positive and
            // motion toward negative.
            if (!_tornado) return (_wind.X * rx + _wind.Z * rz) * 3f + (Noise(wx / 12f, wz / 12f) - 0.5f) * 6f;
            float dx = wx - _tx, dz = wz - _tz;
            float r = MathF.Sqrt(dx * dx + dz * dz) + 0.01f;
            // Core radius and peak speed grow with rating. For EF2, size is 200, so s = 32 and v =
            // 41.
            float s = 0.1f * _size + 6f * _ef;
            float v = 25f + 8f * _ef;
            // Inside s, speed rises linearly to v; outside, it falls as s/r, and the Gaussian term
            // fades it with distance. For EF2 at r = 64 this gives 20.5 x 0.89, about 18.3.
            float m = (r < s ? v * r / s : v * s / r) * MathF.Exp(-(r / (6f * s)) * (r / (6f * s)));
            // The tangential direction (-dz, dx)/r is scaled by m, then the heading scaled by 6 is
            // added for storm motion.
            float mx = -dz / r * m + _mx * 6f, mz = dx / r * m + _mz * 6f;
            return mx * rx + mz * rz + (Noise(dx / 10f, dz / 10f) - 0.5f) * 12f;
        }

        static Color32 Palette(float dbz)
        {
            // Bands are 5 dBZ wide from 20 up. Values from 12 to 20 get this first colour, since
            // DrawRow blacks out anything under 12.
            if (dbz < 20f) return Rgb(1, 160, 246);
            if (dbz < 25f) return Rgb(0, 200, 0);
            if (dbz < 30f) return Rgb(0, 160, 0);
            if (dbz < 35f) return Rgb(0, 120, 0);
            if (dbz < 40f) return Rgb(250, 240, 0);
            if (dbz < 45f) return Rgb(230, 185, 0);
            if (dbz < 50f) return Rgb(255, 140, 0);
            if (dbz < 55f) return Rgb(255, 0, 0);
            if (dbz < 60f) return Rgb(210, 0, 0);
            if (dbz < 65f) return Rgb(180, 0, 0);
            if (dbz < 70f) return Rgb(245, 0, 245);
            return Rgb(160, 90, 210);
        }

        // Red is outbound, green is inbound, grey near zero and pink above 50 outbound.
        static Color32 Velocity(float v)
        {
            // k scales colour intensity up to 45. For example, -45 gives (0, 255, 20) and +30
            // gives (206, 20, 20).
            float k = Math.Clamp(MathF.Abs(v) / 45f, 0f, 1f);
            if (MathF.Abs(v) < 2.5f) return Rgb(110, 110, 110);
            if (v < 0f) return Rgb(0, (int)(80 + 175f * k), (int)(20f * k));
            if (v > 50f) return Rgb(255, 150, 200);
            return Rgb((int)(110 + 145f * k), (int)(30f * k), (int)(30f * k));
        }

        static unsafe void Overlays()
        {
            // Range rings, crosshair, hour and site, so this is not just two colour fields.
            var dim = Rgb(80, 80, 80); var wh = Rgb(235, 235, 235); var red = Rgb(255, 40, 40);
            var yel = Rgb(255, 230, 0);
            // Rings are spaced 200 apart inside the current range and scaled to pixels. At range
            // 600 that gives rings of about 42.7 and 85.3 px; at 2000 there are nine.
            for (int ring = 200; ring < _range; ring += 200)
                for (int s = 0; s < 2; s++) Circle(s * Panel + Panel / 2, Top + 128, ring / _range * 128f, dim);
            for (int s = 0; s < 2; s++)
            {
                int cx = s * Panel + Panel / 2, cy = Top + 128;
                for (int d = -5; d <= 5; d++) { Set(cx + d, cy, wh); Set(cx, cy + d, wh); }
                for (int y = Top; y < Top + Panel; y++) Set(Panel, y, dim);
            }
            Glyphs.Draw(_px, W, H, 4, 28, 1, wh, "REFLECTIVITY");
            Glyphs.Draw(_px, W, H, 260, 28, 1, wh, "VELOCITY");
            Glyphs.Draw(_px, W, H, 134, 156, 1, wh, "YOU");

            // The header and footer strips are repainted on every call, so the clock and blinking
            // text replace what was there instead of piling up.
            for (int y = 0; y < Top; y++) for (int x = 0; x < W; x++) Set(x, y, Rgb(28, 30, 36));
            // Hour is read as fractional hours: 13.5 shows 1:30 PM, and hour 0 shows as 12 AM.
            float h = Now.Hour; int hh = (int)h, mm = (int)((h - hh) * 60f);
            int d12 = hh % 12 == 0 ? 12 : hh % 12;
            Glyphs.Draw(_px, W, H, 6, 5, 2, wh,
                $"KQDN  0.5 DEG  {d12}:{mm:00} {(hh < 12 ? "AM" : "PM")}");

            for (int y = Top + Panel; y < H; y++) for (int x = 0; x < W; x++) Set(x, y, Rgb(16, 16, 20));
            if (!_tornado)
            {
                Glyphs.Draw(_px, W, H, 6, Top + 264, 2, wh, Math.Max(_storm, _rain) > 0.05f ? "RAIN IN THE AREA" : "CLEAR");
                Glyphs.Draw(_px, W, H, 6, Top + 282, 1, dim, "NO TORNADO");
                return;
            }
            Glyphs.Draw(_px, W, H, W - 42, 5, 2, red, "EF" + _ef);
            float scale = 128f / _range;
            // The tornado's pixel on the left half; z is subtracted because screen y grows
            // downward.
            int ex = 128 + (int)(_tx * scale), ez = Top + 128 - (int)(_tz * scale);
            // Warning polygon from the tornado, widening along its motion.
            float reach = _speed * 120f;
            // Corners in along-track and cross-track units: 0.6 x size wide behind the tornado,
            // widening to 1.6 x size at reach ahead.
            var poly = new[] { (-0.3f * _size, -0.3f * _size), (reach, -0.8f * _size), (reach, 0.8f * _size), (-0.3f * _size, 0.3f * _size) };
            for (int i = 0; i < 4; i++)
            {
                var (ax, az) = poly[i]; var (bx, bz) = poly[(i + 1) % 4];
                // Each edge is clipped to the left half only.
                Line(Px(ax, az, scale), Py(ax, az, scale), Px(bx, bz, scale), Py(bx, bz, scale), red, 0, Panel);
            }
            Line(ex, ez, Px(reach, 0, scale), Py(reach, 0, scale), wh, 0, Panel, true);
            // A filled triangle, 9 px wide at row ez-3 and narrowing to one pixel at ez+1, marks
            // the tornado.
            for (int d = -4; d <= 4; d++) for (int y = 0; y <= 4 - Math.Abs(d); y++) Set(ex + d, ez - 3 + y, red);
            // This ring on the velocity half marks the rotation, with a radius of at least 6 px.
            Circle(Panel + ex, ez, Math.Max(6f, 0.22f * _size * scale), yel);

            float dist = MathF.Sqrt(_tx * _tx + _tz * _tz);
            float azimuth = Compass(_tx, _tz), bearing = Compass(_mx, _mz);
            // Emergency text shows only on even half-seconds, while warnings below EF4 stay solid.
            if ((int)(Time.unscaledTime * 2f) % 2 == 0 || _ef < 4)
                Glyphs.Draw(_px, W, H, 6, Top + 262, 2, red, _ef >= 4 ? "TORNADO EMERGENCY" : "TORNADO WARNING");
            Glyphs.Draw(_px, W, H, 6, Top + 282, 1, wh,
                $"TVS EF{_ef}  AZ {azimuth:000}  RAN {dist / 1000:0.00} KM  MOV {bearing:000}/{_speed * 1.944f:0} KT");
        }

        /// <summary>
        /// Px and Py turn along-track and cross-track offsets from the tornado back into world
        /// offsets, then into left-half pixels.
        /// </summary>
        static int Px(float a, float b, float scale)
        { return 128 + (int)((_tx + a * _mx - b * _mz) * scale); }

        static int Py(float a, float b, float scale)
        { return Top + 128 - (int)((_tz + a * _mz + b * _mx) * scale); }

        static float Compass(float x, float z)
        {
            // 57.2958 converts radians to degrees. atan2(x, z) puts 0 along +Z and 90 along +X,
            // and negative angles wrap into 0..360.
            float d = MathF.Atan2(x, z) * 57.2958f;
            return d < 0f ? d + 360f : d;
        }

        static void Circle(int cx, int cy, float r, Color32 c)
        {
            // Uses at least 24 points, or six per pixel of radius; an 85 px ring gets 510.
            int n = Math.Max(24, (int)(r * 6f));
            for (int i = 0; i < n; i++)
            {
                float t = i * 6.2832f / n;
                int x = cx + (int)MathF.Round(MathF.Cos(t) * r), y = cy + (int)MathF.Round(MathF.Sin(t) * r);
                // Points are clipped to whichever half holds the centre.
                if (Inside(x, cx < Panel ? 0 : Panel, y)) Set(x, y, c);
            }
        }

        static bool Inside(int x, int left, int y) { return x >= left && x < left + Panel && y >= Top && y < Top + Panel; }

        static void Line(int x0, int y0, int x1, int y1, Color32 c, int left, int width, bool dashed = false)
        {
            // Integer error-term line stepping, where err tracks the offset from the ideal line.
            int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy, n = 0;
            // The 2000-step guard bounds the loop even when endpoints lie far off the panel.
            for (int guard = 0; guard < 2000; guard++)
            {
                // Dashes alternate 4 plotted steps with 4 skipped steps.
                if (!dashed || (n++ / 4) % 2 == 0) if (Inside(x0, left, y0)) Set(x0, y0, c);
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
            }
        }

        static unsafe bool Ensure()
        {
            // After one failed material build, later calls stop retrying.
            if (_failed) return false;
            if (_panel != null) return true;
            Engine.Start();

            _native = new Il2CppStructArray<Color32>(W * H);
            // _px points at element 0, so pixel writes land straight in _native, which SetPixels32
            // then uploads.
            _px = Engine.First(_native);
            _noise = Sky.Fbm(128, 2718, 4, 5, 1);

            _tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            _tex.filterMode = FilterMode.Bilinear;
            _tex.wrapMode = TextureWrapMode.Clamp;
            _tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Starts fully black, so the first upload shows an empty screen.
            for (int i = 0; i < W * H; i++) _px[i] = Rgb(0, 0, 0);
            Upload();

            // Opaque blend, queued with the transparents.
            _mat = Sky.Blended(UnityEngine.Rendering.BlendMode.One, UnityEngine.Rendering.BlendMode.Zero, 3050, _tex);
            if (_mat == null) { _failed = true; return false; }

            var mesh = new Mesh { name = "QuestDayNight_Radar", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // The quad's aspect, 0.34 / 0.2125 = 1.6, matches the texture's 512 / 320, so pixels
            // stay square.
            var v = new Vector3[4];
            // 0.34 x 0.2125 m: a handheld-sized display, not a billboard.
            v[0] = new Vector3(-0.17f, -0.10625f, 0f); v[1] = new Vector3(0.17f, -0.10625f, 0f);
            v[2] = new Vector3(0.17f, 0.10625f, 0f); v[3] = new Vector3(-0.17f, 0.10625f, 0f);
            var uv = new Vector2[4];
            // uv[0] keeps its default (0, 0), the texture's bottom-left corner.
            uv[1] = new Vector2(1, 0); uv[2] = new Vector2(1, 1); uv[3] = new Vector2(0, 1);
            var col = new Color32[4];
            for (int i = 0; i < 4; i++) col[i].rgba = Engine.White(255);
            mesh.vertices = v; mesh.uv = uv; mesh.colors32 = col;
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            mesh.RecalculateBounds();

            _panel = new GameObject("QuestDayNight_Radar");
            Object.DontDestroyOnLoad(_panel);
            _panel.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = _panel.AddComponent<MeshRenderer>();
            r.sharedMaterial = _mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _turn = _panel.transform;
            _turnP = Engine.Ptr(_turn);
            // Built hidden with _active false, so the activation branch in Tick is what switches
            // it on.
            _panel.SetActive(false);
            _active = false;
            return true;
        }
    }

    // 5x7 bitmap text: enough to read the mode, range, storm class and station.
    internal static class Glyphs
    {
        const string Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ:.-/%()+ ";
        const string Rows = "0E11131519110E040C040404040E0E11010204081F1F02040201110E02060A121F02021F101E0101110E0608101E11110E1F0102040808080E11110E11110E0E11110F01020C0E1111111F11111E11111E11111E0E11101010110E1C12111111121C1F10101E10101F1F10101E1010100E11101711110F1111111F1111110E04040404040E0702020202120C111214181412111010101010101F111B1515111111111119151311110E11111111110E1E11111E1010100E11111115120D1E11111E1412110F10100E01011E1F0404040404041111111111110E11111111110A041111111515150A11110A040A11111111110A0404041F01020408101F000C0C000C0C0000000000000C0C0000001F000000010102040810101819020408130302040808080402080402020204080004041F04040000000000000000";
        static byte[] _bits;
        internal static unsafe void Draw(Color32* px, int w, int h, int x, int y, int scale, Color32 c, string text)
        {
            if (_bits == null)
            {
                _bits = new byte[Rows.Length / 2];
                // Decoded once into bytes, two hex digits per byte: seven bytes per glyph in Chars
                // order, one byte per row.
                for (int i = 0; i < _bits.Length; i++) _bits[i] = Convert.ToByte(Rows.Substring(i * 2, 2), 16);
            }
            foreach (char ch in text)
            {
                // Lowercase is folded to uppercase. Characters not in Chars draw nothing but still
                // advance the cursor.
                int g = Chars.IndexOf(char.ToUpperInvariant(ch));
                if (g >= 0)
                {
                    for (int row = 0; row < 7; row++)
                    {
                        byte bits = _bits[g * 7 + row];
                        for (int column = 0; column < 5; column++)
                        {
                            // Bit 4 is the leftmost column and bit 0 the rightmost.
                            if (((bits >> (4 - column)) & 1) == 0) continue;
                            for (int sy = 0; sy < scale; sy++) for (int sx = 0; sx < scale; sx++)
                            {
                                int gx = x + column * scale + sx, gy = y + row * scale + sy;
                                // Each set bit becomes a scale x scale block, using the same
                                // bottom-up row flip as Set and clipped to the buffer.
                                if (gx >= 0 && gy >= 0 && gx < w && gy < h) px[(h - 1 - gy) * w + gx] = c;
                            }
                        }
                    }
                }
                // Advances 5 columns plus a 1-column gap, times the scale.
                x += 6 * scale;
            }
        }
    }
}
