using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using M = System.MathF;
using Random = System.Random;
using Vector3 = System.Numerics.Vector3;

namespace QuestDayNight
{
    // A tornado that finds you.
    // It wanders the map of its own accord, then breaks into a run and
    // tears straight for you, taking whatever is loose --- crates, chairs,
    // boxes --- into its spin.
    //
    // Its wind is not a blanket. Every object is swung round the funnel's
    // axis and drawn in toward it, the push falls off with distance from
    // that axis, and the lift is strongest near the core.
    internal static partial class Tornado
    {
        internal static Vector3 Heading = Vector3.UnitZ;
        internal static int Rating = 3;
        // 0 hidden, 1 fully here
        internal static float Shown;
        // where it is; Sync and the radar read it
        internal static Vector3 Position;
        internal static bool Down => Shown > 0.05f;
        // the ground under it, or its own height until that is found
        internal static float Ground => float.IsNaN(_ground) ? Position.Y : _ground;
        internal static float Speed => Pace[Rating];

        // Five ratings; index 0 is unused.
        private static readonly float[] TopR = { 0f, 7f, 24f, 18f, 58f, 85f };
        private static readonly float[] FootR = { 0f, 1.3f, 2.2f, 13f, 18f, 58f };
        private static readonly float[] Widen = { 0f, 3.2f, 2.6f, 1f, 1.3f, 0.8f };
        private static readonly float[] Sway = { 0f, 20f, 7f, 3f, 2.5f, 1.5f };
        private static readonly float[] Shell = { 0f, 1.15f, 1.2f, 1.5f, 1.35f, 1.6f };
        private static readonly float[] CoreA = { 0f, 250f, 240f, 230f, 235f, 225f };
        private static readonly float[] ShellA = { 0f, 40f, 60f, 110f, 90f, 140f };
        private static readonly float[] Dust = { 0f, .5f, .35f, 1.6f, 1f, 1.5f };
        private static readonly float[] DustShade = { 0f, .55f, .45f, .2f, .35f, .28f };
        private static readonly Vector3[] Tint =
        {
            Vector3.Zero,
            new Vector3(.26f, .31f, .40f),
            new Vector3(.55f, .54f, .55f),
            new Vector3(.88f, .80f, .78f),
            new Vector3(.58f, .58f, .60f),
            new Vector3(.33f, .37f, .35f),
        };
        private static readonly float[] Gust = { 0f, 22f, 30f, 40f, 52f, 66f };
        private static readonly float[] Reach = { 0f, 26f, 40f, 58f, 85f, 125f };

        // how fast it closes on you; also how fast it wanders
        private static readonly float[] Pace = { 0f, 5f, 6f, 7f, 7.5f, 8f };

        private const int Rings = 24, Sides = 28, Ring = Sides + 1;
        private const int ShellVerts = (Rings + 1) * Ring; // 725
        private const int Puffs = 56, Bits = 140;
        private const int MaxBodies = 64;
        /// <summary>
        /// 130 m is the funnel's height, where the wall cloud sits, and the ceiling of the wind.
        /// </summary>
        private const float CloudBase = 130f;

        // ---------- resources ---------------------------------------------

        private static GameObject _root;
        private static Transform _wall;
        private static IntPtr _wallP;
        private static Mesh _funnel, _debris;
        private static Material _funnelMat, _debrisMat, _wallMat;
        private static Il2CppStructArray<UnityEngine.Vector3> _fv, _dv;
        private static Il2CppStructArray<Color32> _fc, _dc;

        // pointers into the mesh buffers' data, written directly
        private static unsafe UnityEngine.Vector3* _fvp, _dvp;
        private static unsafe Color32* _fcp, _dcp;

        private static AudioSource _roar;
        private static bool _failed;
        private static bool _active;

        // ---------- where it is -------------------------------------------

        private static bool _running;
        private static float _runAt; // when it next breaks into a run
        private static float _ground = float.NaN;
        private static float _time;
        private static bool _placed;
        private static float _nextGround;

        // ---------- the stuff it eats -------------------------------------

        private static int _mask;
        private static Il2CppReferenceArray<Collider> _hits;
        private static readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        private static readonly List<Vector3> _bodyAt = new List<Vector3>();
        private static readonly List<Vector3> _bodyVel = new List<Vector3>();
        private static readonly List<float> _bodyGrip = new List<float>();
        // overlap reports a body once per collider it touches, so key the
        // set on the native pointer
        private static readonly HashSet<nint> _seen = new HashSet<nint>();
        // your own parts are not lifted by your own fan
        private static Rigidbody[] _you = Array.Empty<Rigidbody>();
        private static nint _youRig;
        private static readonly HashSet<nint> _youSet = new HashSet<nint>();
        private static Vector3 _youVel;
        private static float _nextGather;

        private static float _spin, _wallTurn;

        private static readonly float[] _cos = new float[Sides + 1], _sin = new float[Sides + 1];
        private static readonly float[] _turn = new float[Puffs + Bits]; // spin around the axis
        private static readonly float[] _rise = new float[Puffs + Bits];
        private static readonly float[] _out = new float[Puffs + Bits];
        private static readonly float[] _size = new float[Puffs + Bits];
        /// <summary>
        /// The fixed seed makes placement and particle spread repeat from run to run.
        /// </summary>
        private static readonly Random _rng = new Random(4242);

        private static float R() { return (float)_rng.NextDouble(); }

        // ---------- the update --------------------------------------------

        internal static void Hide()
        {
            if (!_active) return;
            _active = false;
            if (_root != null) _root.SetActive(false);
        }

        internal static void Reset() { _placed = false; }

        // Dropped some way off and already running at you.
        internal static void Toward()
        {
            var head = Player.Head;
            if (head == null) return;
            Place(Engine.N(head.position), 130f); // far enough to see it come
            _running = true;
            _runAt = _time + 90f; // and keep running for a while
        }

        internal static void Tick(UnityEngine.Vector3 headAt, UnityEngine.Vector3 eyeAt,
            Vector3 right, Vector3 up,
            bool on, int rating, float light)
        {
            // dt is capped at 50 ms, so a hitch cannot fling it or the bodies a long way in one
            // frame.
            var dt = Math.Min(UnityEngine.Time.deltaTime, .05f);
            var head = Engine.N(headAt);
            var eye = Engine.N(eyeAt);
            // The tables leave index 0 unused, so rating must stay in 1..5.
            Rating = Math.Clamp(rating, 1, 5);

            // Dropped a long way off the moment it is switched on, so it
            // walks over. Not when synced: the shared state supplies Position.
            if (on && !_placed && !Sync.Live) Place(head, 230f);

            Shown = Engine.Toward(Shown, on ? 1f : 0f, dt / 4f);
            // When the effect goes away it is switched off, not left as a
            // transparent cloud.
            if (Shown <= .001f || !Ensure()) { Hide(); if (!on) _placed = false; return; }
            if (!_active) { _active = true; _root.SetActive(true); }

            _time += dt;
            if (Sync.Live) Follow(dt);
            else Move(head, dt);

            FindGround(head);
            // FindGround has just run, so _ground is a number here.
            var foot = new Vector3(Position.X, _ground, Position.Z);

            Funnel(foot, eye, light, dt);
            Debris(foot, right, up, dt, light);
            WallCloud(foot, light, dt);

            // The funnel is where the wind is. Gather once in a while, push
            // every frame.
            try { Wind(head, dt); } catch { }

            Roar(foot);
        }

        // ---------- movement ----------------------------------------------

        // Dropped `distance` away in a random direction, facing roughly
        // back toward you.
        private static void Place(Vector3 head, float distance)
        {
            var a = R() * 6.2832f;
            Position = new Vector3(head.X + M.Cos(a) * distance, head.Y, head.Z + M.Sin(a) * distance);
            // Heading points back toward you, give or take 0.7 rad.
            var h = a + M.PI + (R() * 2f - 1f) * .7f;
            Heading = new Vector3(M.Cos(h), 0f, M.Sin(h));
            _ground = float.NaN;
            // The first run comes 40 to 80 s after it is dropped.
            _runAt = _time + 40f + 40f * R();
            _running = false;
            _placed = true;
        }

        // When synced it follows the shared position and heading, carried
        // forward to now. If it is more than 30 m off it jumps there rather
        // than closing the gap.
        private static void Follow(float dt)
        {
            var s = Sync.State;
            Heading = new Vector3(M.Cos(s[8]), 0f, M.Sin(s[8]));
            var want = new Vector3(s[6], Position.Y, s[7])
                     + Heading * (Pace[Rating] * (UnityEngine.Time.unscaledTime - Sync.At));
            // 900 is 30 squared. Below that it eases in, closing dt × 3 of the gap per frame.
            if (!_placed || Vector3.DistanceSquared(want, Position) > 900f)
            {
                Position = want; _ground = float.NaN; // re-probe where it lands
            }
            else Position += (want - Position) * Math.Min(1f, dt * 3f);
            _placed = true;
        }

        private static void Move(Vector3 head, float dt)
        {
            var dx = head.X - Position.X;
            var dz = head.Z - Position.Z;
            var toward = M.Sqrt(dx * dx + dz * dz) + .001f;
            var h = M.Atan2(Heading.Z, Heading.X);
            // a slow wobble around the wandering heading
            h += (M.Sin(_time * .11f) * .6f + M.Sin(_time * .037f + 1.3f) * .4f) * .25f * dt;
            if (_time >= _runAt)
            {
                _runAt = _time + 60f + 60f * R();
                _running = true;
            }
            // Getting within 25 m ends the run; the next one starts 60 to 120 s later.
            if (_running && toward < 25f) _running = false; // arrived
            // while running, or once it has strayed far off, it turns
            // toward you
            var bend = toward > 260f ? .5f : _running ? .4f : 0f;
            if (bend > 0f)
                h += Wrap(M.Atan2(dz, dx) - h) * Math.Min(1f, bend * dt);
            Heading = new Vector3(M.Cos(h), 0f, M.Sin(h));
            Position += Heading * (Pace[Rating] * dt);
        }

        private static float Wrap(float a)
        {
            while (a > M.PI) a -= 6.2832f;
            while (a < -M.PI) a += 6.2832f;
            return a;
        }

        private static void FindGround(Vector3 head)
        {
            var now = UnityEngine.Time.unscaledTime;
            // The ground is probed every 0.25 s, or at once after it was reset to NaN.
            if (!float.IsNaN(_ground) && now < _nextGround) return;
            _nextGround = now + .25f;
            // The ray starts 200 m above the higher of your head and the last ground and reaches
            // 500 m down. A miss assumes ground 1.7 m below your head.
            var top = Math.Max(head.Y, float.IsNaN(_ground) ? head.Y : _ground) + 200f;
            var hit = Engine.Ray(new Vector3(Position.X, top, Position.Z), -Vector3.UnitY, 500f, _mask, out var h);
            var y = hit ? h.m_Point.y : head.Y - 1.7f;
            _ground = float.IsNaN(_ground) ? y : _ground + (y - _ground) * .5f; // settle, don't snap
        }

        private static unsafe void Funnel(Vector3 foot, Vector3 eye, float light, float dt)
        {
            var r = Rating;
            var topR = TopR[r]; var baseR = FootR[r];
            var widen = Widen[r]; var sway = Sway[r];

            // It turns about its own axis, and the cover scrolls up with it.
            _spin = (_spin + dt * (.6f - .06f * r)) % 1f;
            _funnelMat.SetTextureOffset("_BaseMap", new Vector2(_spin, (-_time * .08f) % 1f));
            var tint = Tint[r];
            _funnelMat.SetColor("_BaseColor", Engine.Rgba(tint.X * light, tint.Y * light, tint.Z * light, 1f));

            var shell = Shell[r]; float coreA = CoreA[r], shellA = ShellA[r];
            var lobes = r == 1 ? 5.5f : 2.1f; // the little one wanders
            var breathe = 1f + .05f * M.Sin(_time * 2.3f);

            for (int q = 0; q <= Rings; q++)
            {
                // t runs 0 to 1 from foot to cloud base.
                float t = q / (float)Rings;
                float y = foot.Y + t * CloudBase;
                // Radius goes from FootR to TopR along t^widen. Rating 1: 1.3 to 7 m with widen
                // 3.2 gives about 1.9 m halfway up.
                float rr = (baseR + (topR - baseR) * M.Pow(t, widen)) * breathe
                           * (1f + .04f * M.Sin(_time * 3.1f + t * 11f));
                float wob = sway * M.Sin(t * M.PI);
                float cx = foot.X + wob * M.Sin(_time * .31f + t * lobes);
                float cz = foot.Z + wob * .7f * M.Cos(_time * .23f + t * lobes * .8f);
                float dx = eye.X - cx;
                float dz = eye.Z - cz;
                float invLen = 1f / (M.Sqrt(dx * dx + dz * dz) + .001f);
                dx *= invLen;
                dz *= invLen;

                // Zero at the very foot and top, ramping in over the lowest 5% and out above 86%.
                float fade = Engine.Smooth(0f, .05f, t) * (1f - Engine.Smooth(.86f, 1f, t)) * Shown;
                // Lighter higher up so the eye can find the tip; rating 3
                // is darker at its foot.
                var bright = (1f - .35f * Engine.Smooth(.7f, 1f, t))
                           * (r == 3 ? .4f + .6f * Engine.Smooth(.1f, .35f, t) : 1f);
                int core = (int)(255f * bright);
                float wide = 255f * bright;
                float shellShade = r is 3 or 5 ? .6f : .9f;
                int outer = (int)(wide * shellShade);

                // Ring is Sides + 1: the seam vertex is written twice so the texture wraps without
                // a jump.
                for (int i = 0; i < Ring; i++)
                {
                    float c = _cos[i], s = _sin[i];
                    // solid where the tube faces you, thin at its edges
                    var across = M.Pow(M.Abs(c * dx + s * dz), .7f) * fade;

                    int f = q * Ring + i;
                    Engine.Put(_fvp + f, cx + c * rr, y, cz + s * rr);
                    _fcp[f].rgba = Engine.Lit(core, (int)(coreA * across));
                    // The outer shell uses the same ring layout, written ShellVerts further on, so
                    // both buffers hold 2 × ShellVerts entries.
                    Engine.Put(_fvp + ShellVerts + f, cx + c * rr * shell, y, cz + s * rr * shell);
                    _fcp[ShellVerts + f].rgba = Engine.Lit(outer, (int)(shellA * across));
                }
            }
            _funnel.vertices = _fv;
            _funnel.colors32 = _fc;
        }

        // Each puff of dust and each bit of debris drifts up its own spiral
        // and comes round again, fading as it climbs.
        private static unsafe void Debris(Vector3 foot, Vector3 right, Vector3 up, float dt,
            float light)
        {
            var r = Rating;
            float br = FootR[r];
            var dust = Dust[r];
            var spin = 1.2f + 0.25f * r;

            for (int j = 0; j < Puffs + Bits; j++)
            {
                bool puff = j < Puffs;
                float height = puff ? 8f + 6f * r : 20f + 18f * r;
                _rise[j] += dt * (puff ? 2.5f + r : 6f + 3f * r) * (.6f + .4f * _out[j]);
                // Subtracting height rather than resetting to zero keeps the overshoot, so
                // particles stay spread out instead of bunching at the foot.
                if (_rise[j] > height) _rise[j] -= height;
                float y = _rise[j];

                var dist = br * (puff ? 1.1f + 1.4f * _out[j] : 1.5f + 2.5f * _out[j]) + y * (puff ? .35f : .5f);
                // Far-out particles turn slower. Beyond 20 m the angular rate is divided by dist ×
                // 0.05, so at 40 m it is halved.
                _turn[j] += dt * (puff ? spin : spin * 1.8f) / Math.Max(1f, dist * .05f);
                float cx = foot.X + M.Cos(_turn[j]) * dist;
                float cz = foot.Z + M.Sin(_turn[j]) * dist;
                float cy = foot.Y + y;

                // Each quad faces you along the view's right and up.
                float size = puff ? (2.5f + .25f * y) * dust * _size[j] : .15f + .8f * _size[j];
                var s = right * size;
                var u = up * size;
                // Each particle owns four consecutive vertices and colours, so the buffers hold
                // (Puffs + Bits) × 4 = 784.
                UnityEngine.Vector3* vp = _dvp + j * 4;
                Engine.Put(vp, cx - s.X - u.X, cy - s.Y - u.Y, cz - s.Z - u.Z);
                Engine.Put(vp + 1, cx + s.X - u.X, cy + s.Y - u.Y, cz + s.Z - u.Z);
                Engine.Put(vp + 2, cx + s.X + u.X, cy + s.Y + u.Y, cz + s.Z + u.Z);
                Engine.Put(vp + 3, cx - s.X + u.X, cy - s.Y + u.Y, cz - s.Z + u.Z);
                // Fades linearly with height: a puff is 150 at the foot, 75 halfway and 0 at the
                // top.
                int alpha = (int)((puff ? 150f : 230f) * (1f - y / height) * Shown);
                Color32* cp = _dcp + j * 4;
                cp[0].rgba = cp[1].rgba = cp[2].rgba = cp[3].rgba = Engine.White(alpha);
            }
            _debris.vertices = _dv; _debris.colors32 = _dc;

            var d = DustShade[r] * light;
            _debrisMat.SetColor("_BaseColor", Engine.Rgba(d, d * .93f, d * .85f, 1f));
        }

        // ---------- wall cloud ---------------------------------------------

        // A slowly turning cloud over the top of the funnel, sized to it.
        private static void WallCloud(Vector3 foot, float light, float dt)
        {
            _wallTurn += dt * .12f;
            // A rotation of _wallTurn radians about the vertical, written in half-angle form.
            var turn = new Quaternion(0f, M.Sin(_wallTurn * .5f), 0f, M.Cos(_wallTurn * .5f));
            Engine.SetWorld(_wall, _wallP, new Vector3(foot.X, foot.Y + CloudBase, foot.Z), turn);
            // The wall mesh is a unit disc, so this is its radius: 63 m at rating 1, 266 m at
            // rating 5.
            float size = TopR[Rating] * 2.6f + 45f;
            Engine.SetLocalScale(_wall, _wallP, new Vector3(size, 1f, size));
            _wallMat.SetColor("_BaseColor", Engine.Rgba(.2f * light, .21f * light, .22f * light, Shown));
        }

        // ---------- the wind ----------------------------------------------

        // Everything loose within reach, and how hard it can be pushed.
        private static void Gather(Vector3 head)
        {
            _bodies.Clear(); _bodyAt.Clear(); _bodyVel.Clear(); _bodyGrip.Clear(); _seen.Clear();
            Yours();
            var r = Rating;
            int n = Physics.OverlapSphereNonAlloc(Engine.U(new Vector3(Position.X, _ground + 10f, Position.Z)),
                                                  Reach[r], _hits, _mask,
                                                  QueryTriggerInteraction.Ignore);
            // Stops at MaxBodies even if the overlap found more, and n is capped by the length of
            // _hits.
            for (int i = 0; i < n && _bodies.Count < MaxBodies; i++)
            {
                Collider c = _hits[i];
                Rigidbody b = c != null ? c.attachedRigidbody : null;
                if (b == null) continue;
                nint p = b.Pointer;
                // Skips duplicates, your own rig's bodies and kinematic bodies, which forces do
                // not move.
                if (!_seen.Add(p) || _youSet.Contains(p) || b.isKinematic) continue;
                _bodies.Add(b);
                _bodyAt.Add(Engine.N(b.worldCenterOfMass));
                _bodyVel.Add(Engine.N(b.velocity));
                // heavy things are gripped less
                _bodyGrip.Add(Math.Clamp(1.4f / M.Cbrt(Math.Max(b.mass, .1f) / 10f), .08f, 2.5f));
            }
            // The first rig body's velocity stands for the whole rig when pushing you.
            if (_you.Length > 0 && _you[0] != null) _youVel = Engine.N(_you[0].velocity);
        }

        // Your own rig's bodies, read again only when the rig changes.
        private static void Yours()
        {
            RigManager rig = Player.RigManager;
            PhysicsRig phys = rig != null ? rig.physicsRig : null;
            nint p = phys != null ? phys.Pointer : IntPtr.Zero;
            // Compared by native pointer, so the child bodies are listed again only when the
            // physics rig changes. With no rig, p is zero.
            if (p == _youRig) return;
            _youRig = p;
            _youSet.Clear();
            if (phys == null)
            {
                _you = Array.Empty<Rigidbody>();
                return;
            }
            var all = phys.GetComponentsInChildren<Rigidbody>(true);
            _you = new Rigidbody[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                _you[i] = all[i];
                _youSet.Add(all[i].Pointer);
            }
        }

        private static void Roar(Vector3 foot)
        {
            if (_roar == null) return;
            _roar.transform.position = Engine.U(foot + Vector3.UnitY * 12f);
            _roar.volume = Shown * (.55f + .09f * Rating);
            _roar.minDistance = 20f + 15f * Rating;
            if (!_roar.isPlaying) _roar.Play();
        }

        private static void Wind(Vector3 head, float dt)
        {
            var now = UnityEngine.Time.unscaledTime;
            if (now >= _nextGather)
            {
                _nextGather = now + .1f;
                Gather(head);
            }
            int r = Rating;
            var reach = Reach[r];
            float gust = Gust[r] * Shown;
            // The core is at least 4 m, so small ratings still have a calm middle to pull toward.
            var core = M.Max(FootR[r] * 1.6f, 4f);
            for (int i = 0; i < _bodies.Count; i++)
            {
                // Positions and velocities are read only in Gather, so between gathers the push
                // uses values up to 0.1 s old.
                var f = Push(_bodyAt[i], _bodyVel[i], reach, gust, core, _bodyGrip[i]);
                // Changes under 0.01 in size are not applied.
                if (f.LengthSquared() < 1e-4f) continue;
                // A failure on one body does not stop the rest being pushed.
                try { _bodies[i].AddForce(Engine.U(f * dt), ForceMode.VelocityChange); }
                catch { }
            }
            // and yours, if you are close enough
            if (!Main.TornadoLifts.Value || _you.Length == 0) return;
            // You are sampled 0.8 m below the head with a fixed grip of 0.5. Every rig body gets
            // the same change, so the rig moves as one.
            var fy = Push(head - Vector3.UnitY * .8f, _youVel, reach, gust, core, .5f);
            if (fy.LengthSquared() < 1e-4f) return;
            var a = Engine.U(fy * dt);
            foreach (var rb in _you)
            {
                try { rb.AddForce(a, ForceMode.VelocityChange); }
                catch { }
            }
        }

        // The velocity change toward the wind's own velocity at that point:
        // round the axis, in toward it, and up.
        private static Vector3 Push(Vector3 at, Vector3 vel, float reach, float gust,
            float core, float grip)
        {
            // Direction from the axis, not the centre.
            float dx = at.X - Position.X;
            float dz = at.Z - Position.Z;
            float dist = M.Sqrt(dx * dx + dz * dz) + .01f;
            if (dist > reach || at.Y - _ground > CloudBase) return Vector3.Zero;

            // Full strength out to 60% of reach, then falling to nothing at reach.
            float fade = 1f - Engine.Smooth(reach * .6f, reach, dist);
            // Speed round the axis rises linearly inside the core, peaks at gust at the core's
            // edge, then falls as 1/dist. Rating 3: core 20.8 m and gust 40, so 20 at 41.6 m
            // before fade. Inward pull is always 0.45 of this.
            float radial = (dist < core ? gust * dist / core : gust * core / dist) * fade;
            float inward = -.45f * radial;
            // Lift peaks at 0.55 gust on the axis and drops to e^-1 of that at the core's edge.
            // Beyond that, only the 0.15 share of radial keeps it up.
            float lift = gust * .55f * M.Exp(-(dist / core) * (dist / core)) + .15f * radial;

            // The result is the gap between the wind's velocity and the body's own, scaled by
            // grip, so a body already moving with the wind gets nothing. It is applied as a
            // velocity change times dt, so each frame closes only part of the gap.
            return (new Vector3(
                -dz / dist * radial + dx / dist * inward,
                lift,
                dx / dist * radial + dz / dist * inward
            ) - vel) * grip;
        }

        // ---------- building the pieces -------------------------------------

        internal static Mesh DynamicMesh(string name, Il2CppStructArray<UnityEngine.Vector3> verts,
            Il2CppStructArray<Color32> colors, Vector2[] uv, int[] tris)
        {
            // DontUnloadUnusedAsset keeps it when unused assets are unloaded.
            var m = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.MarkDynamic();
            m.vertices = verts;
            m.uv = uv;
            m.colors32 = colors;
            m.triangles = tris;
            // The vertices are written in world space, so the bounds cover
            // everything or it is culled.
            m.bounds = new Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.one * 100000f);
            return m;
        }

        private static void Part(Transform parent, Mesh mesh, Material mat)
        {
            var g = new GameObject("QuestDayNight_TornadoPart");
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = g.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            // no shadows from it, and none on it
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        // The wall cloud: a unit disc sagging in the middle, fading out
        // toward its rim.
        private static Mesh WallMesh()
        {
            var vs = new List<UnityEngine.Vector3>();
            var cols = new List<Color32>();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            const int rings = 6, sides = 32;
            const float WallDepth = 22f;
            for (int q = 0; q <= rings; q++)
            {
                float t = q / (float)rings;
                for (int i = 0; i <= sides; i++)
                {
                    float a = i * 6.2832f / sides;
                    // Sags 22 m at the centre, rising to 0 at the rim. The Y scale is 1, so the
                    // depth stays 22 m at every size.
                    var v = new UnityEngine.Vector3(M.Cos(a) * t, -WallDepth * (1f - t * t), M.Sin(a) * t);
                    vs.Add(v);
                    cols.Add(new Color32 { rgba = Engine.White((int)(235f * (1f - Engine.Smooth(.55f, 1f, t)))) });
                    uv.Add(new Vector2(v.x * 3f, v.z * 3f));
                    // The last ring and the seam column only close the triangles of their
                    // neighbours.
                    if (q == rings || i == sides) continue;
                    int k = q * (sides + 1) + i;
                    int next = k + sides + 1;
                    tris.Add(k); tris.Add(next); tris.Add(k + 1);
                    tris.Add(k + 1); tris.Add(next); tris.Add(next + 1);
                }
            }
            var m = new Mesh { name = "QuestDayNight_WallCloud", hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.vertices = vs.ToArray(); m.colors32 = cols.ToArray(); m.uv = uv.ToArray();
            m.triangles = tris.ToArray();
            // These are local bounds; the object's scale enlarges them.
            m.bounds = new Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.one * 4000f);
            return m;
        }

        private static Texture2D FunnelTexture()
        {
            var noise = Sky.Fbm(128, 6271, 3, 5, 3);
            var px = new Color32[128 * 128];
            for (int i = 0; i < px.Length; i++)
            {
                float n = noise[i];
                // Thin wisps rather than solid tube --- the swirl scrolls over it,
                // so a wisp reads as spin.
                byte v = (byte)(255f * (.72f + .28f * n));
                px[i].r = v; px[i].g = v; px[i].b = v;
                px[i].a = (byte)(255f * Math.Clamp(.45f + .55f * n, 0f, 1f));
            }
            return Rain.Texture(px, 128, 128, TextureWrapMode.Repeat);
        }

        // Two sprites side by side: a soft puff of dust on the left, a
        // ragged bit of debris on the right.
        private static Texture2D DebrisTexture()
        {
            const int w = 64, h = 32;
            var noise = Sky.Fbm(w, 1907, 4, 4, 1);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool puff = x < 32;
                    // Each half is its own 32-pixel sprite, with fx and fy from −1 to 1 across it.
                    var fx = (x % 32 + .5f) / 16f - 1f;
                    var fy = (y + .5f) / 16f - 1f;
                    var dist = M.Sqrt(fx * fx + fy * fy);
                    float n = noise[y * w + x];
                    float a = puff ? Math.Clamp(1f - dist, 0f, 1f) * (.55f + .45f * n)
                        : dist < .35f + .5f * n ? 1f : 0f;
                    byte v = (byte)(puff ? 255 : 90);
                    px[y * w + x].r = v; px[y * w + x].g = v;
                    px[y * w + x].b = v; px[y * w + x].a = (byte)(255f * a);
                }
            return Rain.Texture(px, w, h, TextureWrapMode.Clamp);
        }

        private static Texture2D CloudTexture()
        {
            const int w = 128, h = 128;
            var noise = Sky.Fbm(w, 5101, 4, 5, 1);
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                byte v = (byte)(255f * (.6f + .4f * noise[i]));
                px[i].r = v; px[i].g = v; px[i].b = v; px[i].a = 255;
            }
            return Rain.Texture(px, w, h, TextureWrapMode.Repeat);
        }

        // A loud, low roar: filtered noise with a slow swell and the odd gust
        // rolling through it. Half a second extra is made and faded into the
        // start, so the loop has no seam.
        private static AudioClip RoarClip()
        {
            // 6 s at 22050 Hz is 132300 samples, plus 11025 for the crossfade.
            const int rate = 22050, secs = 6, fadeLen = rate / 2;
            const int n = rate * secs;
            var raw = new float[n + fadeLen];
            var rng = new Random(77);
            float low = 0f, hum = 0f, lowL = 0f, gust = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                float noise = (float)rng.NextDouble() * 2f - 1f;
                float time = i / (float)rate;
                low = low * .998f + noise * .04f;           // the howl's low end
                hum += (noise - hum) * .08f;                // and its whistle
                lowL += (hum - lowL) * .08f;
                float swell = .7f + .3f * M.Sin(time * 1.45f) * M.Sin(time * .44f + 1f);
                if (rng.NextDouble() < 40.0 / rate)         // a gust rolls through
                    gust = .3f + .5f * (float)rng.NextDouble();
                gust *= .995f;
                raw[i] = low * 1.6f + (hum - lowL) * 3.5f * swell + gust * noise * .25f;
            }
            var samples = new float[n];
            float peak = .001f;
            for (int i = 0; i < samples.Length; i++)
            {
                float v = raw[i];
                if (i < fadeLen)
                { float j = i / (float)fadeLen; v = v * j + raw[samples.Length + i] * (1f - j); }
                samples[i] = v; peak = Math.Max(peak, Math.Abs(v));
            }
            // Normalised so the loudest sample is 0.8. peak starts at 0.001 so a silent buffer
            // cannot divide by zero.
            for (int i = 0; i < samples.Length; i++) samples[i] *= .8f / peak;

            var clip = AudioClip.Create("QuestDayNight_Roar", samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
