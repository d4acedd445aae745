/*
 * Draws the player's avatar and carried items as dark flattened copies on up to two nearby
 * surfaces facing the sun. Tick drives each frame in a fixed order. It calls Ensure for the shared
 * shader, materials and objects, then BuildBody when the avatar changes and UpdateItems on a
 * timer. Next comes Cast for a grid of rays along the sun, and Fit, only when hits changed, to
 * choose planes. Last, Place positions each surface's squashing transforms and Follow copies bone
 * and part poses into them. The static spot grid, the bone and part lists and _origin carry state
 * between these steps, and an exception stops drawing for the current avatar.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using UnityEngine.Rendering;
using Avatar = Il2CppSLZ.VRMK.Avatar;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace QuestDayNight
{
    // The player's own body and the things in their hands, drawn as a flat dark
    // silhouette on the surfaces underneath, cast away from the sun. Copies of
    // the avatar's skinned meshes follow its bones. Where the shader takes a
    // stencil, two surfaces can hold the shadow at once, each only where its
    // slab around the surface covers the scene.
    internal static class BodyShadow
    {
        // A fixed axis the cast grid's basis is built from.
        private static readonly Vector3 SunAxis = new(
            0f, -MathF.Sin(0.42f), MathF.Cos(0.42f));

        /// <summary>
        /// Stencil bit per surface slot. Shade i tests Equal against Bit[i] with read mask
        /// Bit[i]|Darkened, so it passes only where its own bit is set and Darkened is clear; its
        /// Invert with write mask Darkened then sets 128, so overlapping triangles of either
        /// surface never darken a pixel twice.
        /// </summary>
        private static readonly int[] Bit = { 0x10, 0x20 };

        /// <summary>
        /// One Surface per slot; index i pairs with Bit[i] and with the per-slot arrays sized by
        /// Slots.
        /// </summary>
        private static readonly Surface[] _surfaces = { new(), new() };

        /// <summary>
        /// Per-slot state: the fitted plane, the last placement, the object tree and the copies.
        /// Bones and BoneP line up by index with _bones; Parts, PartP and PartGo line up with
        /// _parts.
        /// </summary>
        private sealed class Surface
        {
            /// <summary>
            /// Point and Normal are the fitted plane, which Fit changes only when no existing
            /// surface matches a new fit.
            /// </summary>
            public Vector3 Point;
            public Vector3 Normal;
            /// <summary>
            /// Placed, Slant and Axis cache the last placement so Place can skip unchanged frames.
            /// </summary>
            public Vector3 Placed;
            public Vector3 Slant;
            public Vector3 Axis;
            /// <summary>
            /// Half thickness of the stencil slab, from 0.05 to 0.2 as clamped in Fit.
            /// </summary>
            public float Slab;
            /// <summary>
            /// Last alpha written to Shade; -1 makes the first shown frame always set the colour.
            /// </summary>
            public float Alpha = -1f;
            /// <summary>
            /// On: a plane is fitted. Shown: drawn this frame. Fresh: copies need every pose
            /// written. Active: last state given to Root.SetActive.
            /// </summary>
            public bool On, Shown, Fresh, Active;

            public GameObject Root;
            public Transform Outer, Inner, Anchor;
            /// <summary>
            /// Values from Engine.Ptr, passed beside each transform to the Engine setters.
            /// </summary>
            public IntPtr OuterP, InnerP, AnchorP;
            /// <summary>
            /// The slab's upper and lower sheets; both stay null without stencil support, and
            /// Sheets then does nothing.
            /// </summary>
            public Mesh Above, Below;
            public Material Shade, Mark, Unmark;

            public readonly List<Transform> Bones = new();
            public readonly List<Transform> Parts = new();
            public readonly List<IntPtr> BoneP = new();
            public readonly List<IntPtr> PartP = new();
            public readonly List<GameObject> Skins = new();
            public readonly List<GameObject> PartGo = new();
            /// <summary>
            /// Vertex buffers reused by Sheets on every refit.
            /// </summary>
            public readonly UnityEngine.Vector3[] AboveV = new UnityEngine.Vector3[4];
            public readonly UnityEngine.Vector3[] BelowV = new UnityEngine.Vector3[4];
        }

        /// <summary>
        /// One grid cell's ray result. X and Y record which cell it was cast for, since Slot wraps
        /// many cells onto one index; At is the cast time, 0 meaning never.
        /// </summary>
        private struct Spot
        {
            public int X;
            public int Y;
            public bool Hit;
            public Vector3 P;
            public Vector3 Normal;
            public float At;
        }

        // Surfaces that can hold the shadow at once.
        private const int Slots = 2;
        /// <summary>
        /// The grid is N by N cells, from x - Half to x + Half around the player; with Cell 0.2 it
        /// spans 3 units.
        /// </summary>
        private const int N = 15;
        private const int Half = 7;
        /// <summary>
        /// Rays per frame for cells that must be cast, and for old cells cast again in turn.
        /// </summary>
        private const int FillPerFrame = 12;
        private const int RefreshPerFrame = 3;
        private const int MaxParts = 12;
        private const int ScaleEvery = 8;
        /// <summary>
        /// A plane needs at least this many hit points to be used.
        /// </summary>
        private const int MinPoints = 5;
        private const float Cell = 0.2f;
        /// <summary>
        /// Rays are Reach long and start Ahead units sunward of the body's middle.
        /// </summary>
        private const float Reach = 40f;
        private const float Ahead = 1.4f;
        /// <summary>
        /// Intervals in seconds of unscaled time.
        /// </summary>
        private const float RefreshEvery = 0.75f;
        private const float FitEvery = 0.2f;
        private const float ItemsEvery = 0.25f;
        /// <summary>
        /// Lift raises the shadow centre off the plane; Flat is the Outer scale that squashes
        /// copies onto it.
        /// </summary>
        private const float Lift = 0.01f;
        private const float Flat = 0.005f;
        /// <summary>
        /// A point lies on a plane when within Near of it and its normal's dot with the plane's
        /// exceeds SameFacing; surfaces whose normal has a dot with the sun below MinFacing are
        /// ignored.
        /// </summary>
        private const float Near = 0.12f;
        private const float SameFacing = 0.9f;
        private const float MinFacing = 0.1f;
        /// <summary>
        /// Ours is Darkened|0x10|0x20, the write mask _clear uses to zero every bit this code sets.
        /// </summary>
        private const int Darkened = 128;
        private const int Ours = 176;

        /// <summary>
        /// Parent of both surfaces; _rootActive mirrors its state so SetActive is called only on a
        /// change.
        /// </summary>
        private static GameObject _root;
        private static bool _rootActive;
        /// <summary>
        /// Set when the shader is missing; Ensure then returns false for good.
        /// </summary>
        private static Shader _shader;
        private static Material _none, _clear;
        private static bool _failed;

        // _broken stops drawing for an avatar after an error; Wait holds
        // drawing off until that time.
        private static bool _broken, _stencil;
        internal static float Wait;

        /// <summary>
        /// The null check covers a root that has already been destroyed.
        /// </summary>
        internal static void Hide()
        {
            if (!_rootActive) return;
            _rootActive = false;
            if (_root != null) _root.SetActive(false);
        }

        // Inventory slots, the ray buffer and the timers of the cast grid.
        private static Avatar _avatar;
        /// <summary>
        /// Gathered once per avatar in BuildBody, including inactive slots.
        /// </summary>
        private static Il2CppArrayBase<InventorySlotReceiver> _slots;
        /// <summary>
        /// Sixteen-entry buffer made in Ensure; hits beyond its size are not returned.
        /// </summary>
        private static Il2CppStructArray<RaycastHit> _hits;
        /// <summary>
        /// _castSun is the direction the grid was last cast for; cells cast before _stale are cast
        /// again.
        /// </summary>
        private static Vector3 _castSun;
        private static float _nextItems, _stale, _nextFit;
        /// <summary>
        /// _itemsKey is the hash of the carried items, reset to 0 on rebuild; _refresh is the
        /// round-robin cursor; _frame counts frames with a surface shown.
        /// </summary>
        private static int _itemsKey, _refresh, _frame;
        /// <summary>
        /// int.MinValue makes the first Cast see a new grid cell and mark a change.
        /// </summary>
        private static int _gridX = int.MinValue, _gridY;
        /// <summary>
        /// Set by Cast or Ray when the grid moved or any hit changed; Fit runs only then.
        /// </summary>
        private static bool _changed;
        /// <summary>
        /// World anchor the copies are placed relative to; float.MaxValue makes the first Tick
        /// replace it.
        /// </summary>
        private static Vector3 _origin = new(float.MaxValue, 0f, 0f);

        /// <summary>
        /// Source transforms; _boneW/_boneR and _partW/_partR hold the pose last copied, relative
        /// to _origin.
        /// </summary>
        private static readonly List<Transform> _bones = new();
        private static readonly List<Transform> _parts = new();
        private static readonly List<Transform> _items = new();
        private static readonly List<IntPtr> _boneP = new();
        private static readonly List<IntPtr> _partP = new();
        private static readonly List<IntPtr> _partGoP = new();
        private static readonly List<GameObject> _partGo = new();
        private static Vector3[] _boneW = Array.Empty<Vector3>();
        private static Vector3[] _partW = Array.Empty<Vector3>();
        private static Quaternion[] _boneR = Array.Empty<Quaternion>();
        private static Quaternion[] _partR = Array.Empty<Quaternion>();
        private static bool[] _partOn = Array.Empty<bool>();
        /// <summary>
        /// Instance IDs of the rig's and carried items' colliders, compared with the hit's collider
        /// ID so rays pass through them.
        /// </summary>
        private static readonly HashSet<int> _mine = new();
        private static int _mask = Physics.DefaultRaycastLayers;

        /// <summary>
        /// Ring of N*N cells indexed by Slot.
        /// </summary>
        private static readonly Spot[] _spots = new Spot[N * N];
        /// <summary>
        /// Fit's candidate points and normals; _used marks those already taken by a plane.
        /// </summary>
        private static readonly Vector3[] _fp = new Vector3[N * N];
        private static readonly Vector3[] _fn = new Vector3[N * N];
        /// <summary>
        /// Per fitted level: point, normal, slab and the slot it kept; _kept and _on are per slot.
        /// </summary>
        private static readonly Vector3[] _fitP = new Vector3[Slots];
        private static readonly Vector3[] _fitN = new Vector3[Slots];
        private static readonly bool[] _used = new bool[N * N];
        private static readonly bool[] _kept = new bool[Slots];
        private static readonly float[] _fitSlab = new float[Slots];
        private static readonly int[] _fitSlot = new int[Slots];
        private static readonly int[] _on = new int[Slots];

        /// <summary>
        /// sx, sy, sz point toward the sun. Drawing hides when darkness is at most 0.01, with no
        /// avatar, before Wait, for an avatar that already failed, or when Ensure fails. _broken is
        /// cleared only by an avatar change.
        /// </summary>
        internal static void Tick(float sx, float sy, float sz, float darkness, UnityEngine.Vector3 headAt)
        {
            RigManager rig = Player.RigManager;
            Avatar avatar = rig != null ? rig.avatar : null;
            if (darkness <= 0.01f || avatar == null || Time.unscaledTime < Wait ||
                (_broken && avatar == _avatar) || !Ensure())
            { Hide(); return; }
            try
            {
                // A new avatar rebuilds every bone and skin copy and gets a fresh try.
                if (avatar != _avatar)
                { _broken = false; BuildBody(rig, avatar); }

                if (Time.unscaledTime >= _nextItems)
                { _nextItems = Time.unscaledTime + ItemsEvery; UpdateItems(rig); }

                Vector3 sun = new(sx, sy, sz);
                // The middle sits 0.75 below the head.
                Vector3 middle = Engine.N(headAt) - Vector3.UnitY * 0.75f;
                // _origin moves only when the middle is more than 1 unit away, so otherwise only
                // bones that really moved are copied again; each jump re-copies all of them.
                if (Vector3.DistanceSquared(middle, _origin) > 1f) _origin = middle;

                // Rays run away from the sun, hence -sun.
                Cast(-sun, middle);

                // Refits only when hits changed, at most once per FitEvery.
                if (_changed && Time.unscaledTime >= _nextFit)
                {
                    _changed = false;
                    _nextFit = Time.unscaledTime + FitEvery;
                    Fit(-sun, middle);
                }

                // Place must run before Follow: it sets Fresh on newly shown surfaces, which
                // Follow reads and clears.
                if (!_rootActive) { _rootActive = true; _root.SetActive(true); }
                Place(sun, darkness);
                Follow();
            }
            catch (Exception e)
            {
                // Drawing stays off for this avatar until another one is loaded.
                _broken = true;
                Hide();
                Main.Log.Warning($"Body shadow off: {e.Message}");
            }
        }

        /// <summary>
        /// Both results are perpendicular to d; grid coordinates are projections on right and up,
        /// so for a fixed sun a cell stays put in the world.
        /// </summary>
        private static void Basis(Vector3 d, out Vector3 right, out Vector3 up)
        {
            right = Vector3.Normalize(Vector3.Cross(SunAxis, d));
            up = Vector3.Cross(d, right);
        }

        // Rays along the sun from a grid of cells around the player. Cells that
        // are new, stale or hit at or before the start are cast first, a few per
        // frame, and a few more old ones are cast again in turn.
        private static void Cast(Vector3 d, Vector3 middle)
        {
            Basis(d, out Vector3 right, out Vector3 up);
            // When the sun turns enough to drop the dot below 0.9986, every cell cast earlier goes
            // stale. _castSun starts at zero, so the first call always sets it.
            if (Vector3.Dot(d, _castSun) < 0.9986f)
            { _castSun = d; _stale = Time.unscaledTime; }

            // Projection of the middle onto each axis in cells, e.g. 1.03 along right gives 5.15,
            // rounded to x = 5.
            int x = (int)MathF.Round(Vector3.Dot(middle, right) / Cell);
            int y = (int)MathF.Round(Vector3.Dot(middle, up) / Cell);
            if (x != _gridX || y != _gridY)
            { _gridX = x; _gridY = y; _changed = true; }

            // Rays start on a plane Ahead units sunward of the middle.
            float start = Vector3.Dot(middle, d) - Ahead;
            float now = Time.unscaledTime;
            int work = FillPerFrame, again = RefreshPerFrame;
            // A cell is cast now when its spot holds another cell, was never cast, is stale, or
            // its hit lies within 0.05 past the start plane, where the start may already be inside
            // something. At most FillPerFrame per frame.
            for (int row = 0; row < N && work > 0; row++)
                for (int col = 0; col < N && work > 0; col++)
                {
                    int cx = x - Half + col, cy = y - Half + row;
                    ref Spot s = ref _spots[Slot(cx, cy)];
                    if (s.X != cx || s.Y != cy || s.At <= 0f || (s.At < _stale) ||
                        (s.Hit && Vector3.Dot(s.P, d) <= start + 0.05f))
                    { work--; Ray(ref s, cx, cy, right, up, d, start, now); }
                }
            // The cursor walks all N*N positions in turn and casts again cells older than
            // RefreshEvery, up to RefreshPerFrame per frame.
            for (int i = 0; i < N * N && again > 0; i++)
            {
                _refresh = (_refresh + 1) % (N * N);
                int cx = x - Half + _refresh % N, cy = y - Half + _refresh / N;
                ref Spot s = ref _spots[Slot(cx, cy)];
                if (s.X == cx && s.Y == cy && !(now - s.At < RefreshEvery))
                { again--; Ray(ref s, cx, cy, right, up, d, start, now); }
            }
        }

        /// <summary>
        /// Wraps negatives into 0..N-1, e.g. x = -1 gives ((-1 % 15) + 15) % 15 = 14. The 15 cells
        /// of one window never share a spot, so a moved grid keeps spots whose X and Y still match.
        /// </summary>
        private static int Slot(int x, int y) => ((x % N + N) % N) + ((y % N + N) % N) * N;

        /// <summary>
        /// Casts one cell's ray, from the cell centre on the start plane, and stores the first hit
        /// that isn't the player's.
        /// </summary>
        private static void Ray(ref Spot s, int x, int y, Vector3 right, Vector3 up,
            Vector3 d, float from, float now)
        {
            // The old hit is kept to tell whether the result changed.
            bool had = s.Hit && s.X == x && s.Y == y;
            Vector3 was = s.P;
            s.X = x; s.Y = y; s.At = now; s.Hit = false;
            Vector3 origin = right * (x * Cell) + up * (y * Cell) + d * from;

            // A hit on the player or on what they carry doesn't count; then the
            // nearest other hit along the ray is looked for.
            if (Engine.Ray(origin, d, Reach, _mask, out RaycastHit hit))
            {
                if (!_mine.Contains(hit.m_Collider))
                { s.P = Engine.N(hit.m_Point); s.Normal = Engine.N(hit.m_Normal); s.Hit = true; }
                else
                {
                    // The first hit was the player's, so all hits are fetched and the nearest one
                    // not in _mine wins; with none, the spot records no hit.
                    int count = Physics.RaycastNonAlloc(
                        Engine.U(origin), Engine.U(d), _hits, Reach, _mask,
                        QueryTriggerInteraction.Ignore);
                    float nearest = float.MaxValue;
                    for (int i = 0; i < count; i++)
                    { RaycastHit h = _hits[i]; if (h.m_Distance >= nearest || _mine.Contains(h.m_Collider)) continue;
                      nearest = h.m_Distance; s.P = Engine.N(h.m_Point); s.Normal = Engine.N(h.m_Normal); s.Hit = true; }
                }
            }
            // A hit appearing, vanishing or moving more than 1 cm (squared distance 1e-4) marks a
            // change.
            if (s.Hit != had || s.Hit && Vector3.DistanceSquared(s.P, was) > 1e-4f) _changed = true;
        }

        // The hit points are grouped into up to one plane per surface, each the
        // largest set of points lying on it and facing alike.
        private static void Fit(Vector3 d, Vector3 middle)
        {
            // Hits more than 0.4 sunward of the middle, or on surfaces barely facing the sun, are
            // not candidates.
            float start = Vector3.Dot(middle, d) - 0.4f;
            int count = 0;
            for (int row = 0; row < N; row++)
                for (int col = 0; col < N; col++)
                {
                    int cx = _gridX - Half + col, cy = _gridY - Half + row;
                    ref Spot s = ref _spots[Slot(cx, cy)];
                    if (!s.Hit || s.X != cx || s.Y != cy || Vector3.Dot(s.P, d) < start ||
                        -Vector3.Dot(s.Normal, d) < MinFacing) continue;
                    _fp[count] = s.P; _fn[count] = s.Normal; _used[count] = false;
                    count++;
                }

            // Without stencil only one surface can be drawn, so one plane is fitted.
            int levels = _stencil ? Slots : 1, fitted = 0;
            for (int level = 0; level < levels; level++)
            {
                int best = 0;
                Vector3 bestP = default, bestN = default;
                // Current surfaces are tried first; a new seed, every third point, must beat the
                // best by more than one point, so a shown plane isn't swapped for a near tie.
                foreach (Surface s in _surfaces)
                    if (s.On) { int n = Count(s.Point, s.Normal, count); if (n > best) { best = n; bestP = s.Point; bestN = s.Normal; } }
                for (int i = 0; i < count; i += 3)
                    if (!_used[i]) { int n = Count(_fp[i], _fn[i], count); if (n > best + 1) { best = n; bestP = _fp[i]; bestN = _fn[i]; } }
                // Fewer than MinPoints inliers ends fitting; fewer levels then leave slots free.
                if (best < MinPoints) break;

                // The plane is the mean of its inliers; used equals best, at least MinPoints, so
                // the division is safe.
                Vector3 sp = Vector3.Zero, sn = Vector3.Zero;
                int used = 0;
                for (int i = 0; i < count; i++)
                    if (!_used[i] && On(i, bestP, bestN)) { sp += _fp[i]; sn += _fn[i]; used++; }
                sp /= used;
                sn = Vector3.Normalize(sn);

                // Slab from the root mean square offset: rms 0.02 gives 0.04 + 0.05 = 0.09; rms 0
                // gives 0.04, clamped to 0.05. The inliers are marked used so the next level takes
                // other points.
                float spread = 0f;
                for (int i = 0; i < count; i++)
                    if (!_used[i] && On(i, bestP, bestN)) { _used[i] = true; float offset = Vector3.Dot(_fp[i] - sp, sn); spread += offset * offset; }
                _fitP[level] = sp; _fitN[level] = sn;
                _fitSlab[level] = Math.Clamp(0.04f + 2.5f * MathF.Sqrt(spread / used), 0.05f, 0.2f);
                fitted++;
            }

            // A plane that matches a surface already shown keeps that surface;
            // only the others take a free one, so a shadow doesn't jump.
            for (int i = 0; i < Slots; i++) _kept[i] = false;
            // A level matches a shown surface when the normals' dot is at least 0.998 and the
            // point is within 0.02 of its plane; it then updates only the slab, keeping the plane.
            for (int level = 0; level < fitted; level++)
            {
                _fitSlot[level] = -1;
                for (int i = 0; i < Slots; i++)
                {
                    Surface s = _surfaces[i];
                    if (s.On && !_kept[i] && Vector3.Dot(s.Normal, _fitN[level]) >= 0.998f &&
                        MathF.Abs(Vector3.Dot(_fitP[level] - s.Point, s.Normal)) <= 0.02f)
                    { _kept[i] = true; _fitSlot[level] = i; s.Slab = _fitSlab[level]; break; }
                }
            }
            // Levels that matched nothing take the first slot not yet kept.
            for (int level = 0; level < fitted; level++)
            {
                if (_fitSlot[level] >= 0) continue;
                for (int i = 0; i < Slots; i++)
                    if (!_kept[i]) { _kept[i] = true; Surface s = _surfaces[i];
                        s.Point = _fitP[level]; s.Normal = _fitN[level]; s.Slab = _fitSlab[level]; s.On = true; break; }
            }

            Basis(d, out Vector3 right, out Vector3 up);
            float from = Vector3.Dot(middle, d) - Ahead;
            // Slots not kept turn off; the rest get their slab sheets rebuilt.
            for (int i = 0; i < Slots; i++)
            {
                Surface s = _surfaces[i];
                if (!_kept[i]) s.On = false;
                if (s.On) Sheets(s, right, up, d, from);
            }
        }

        private static bool On(int c, Vector3 p, Vector3 n)
        {
            Vector3 q = _fp[c];
            return MathF.Abs(Vector3.Dot(q - p, n)) < Near &&
                   Vector3.Dot(_fn[c], n) > SameFacing;
        }

        private static int Count(Vector3 p, Vector3 n, int count)
        {
            int c = 0;
            for (int i = 0; i < count; i++)
                if (!_used[i] && On(i, p, n)) c++;
            return c;
        }

        // The two quads bounding the slab around a surface, over the grid's
        // square as seen along the sun.
        private static void Sheets(Surface s, Vector3 right, Vector3 up, Vector3 d, float from)
        {
            if (s.Above == null) return;
            // half is 0.2 * 15 / 2 = 1.5 units.
            float half = Cell * N / 2f;
            float along = Vector3.Dot(d, s.Normal);
            for (int i = 0; i < 4; i++)
            {
                float e = _gridX * Cell + (i is 0 or 3 ? -half : half);
                float g = _gridY * Cell + (i < 2 ? -half : half);
                Vector3 o = right * e + up * g + d * from;
                Vector3 point = o + d * (Vector3.Dot(s.Point - o, s.Normal) / along);
                s.AboveV[i] = Engine.U(point + s.Normal * s.Slab);
                s.BelowV[i] = Engine.U(point - s.Normal * s.Slab);
            }
            s.Above.vertices = s.AboveV; s.Above.RecalculateBounds();
            s.Below.vertices = s.BelowV; s.Below.RecalculateBounds();
        }

        /// <summary>
        /// Alpha ramps with sun facing: facing 0.2 gives half of darkness, 0.3 or more gives all of
        /// it. A surface shows only with a fitted plane and bone copies built.
        /// </summary>
        private static void Place(Vector3 sun, float darkness)
        {
            for (int i = 0; i < Slots; i++)
            {
                Surface s = _surfaces[i];
                float facing = s.On ? Vector3.Dot(sun, s.Normal) : 0f;
                float on = darkness * Math.Clamp((facing - MinFacing) / 0.2f, 0f, 1f);
                bool show = on > 0.01f && s.Bones.Count > 0;
                if (show && !s.Shown) s.Fresh = true;
                s.Shown = show;
                if (s.Active != show) { s.Active = show; s.Root.SetActive(show); }
                if (!show) continue;

                // The colour is set again only when alpha moves by more than 0.004.
                if (MathF.Abs(on - s.Alpha) > 0.004f)
                { s.Alpha = on; s.Shade.SetColor("_Color", Engine.Rgba(0f, 0f, 0f, on)); }

                // across lies in the surface and crosses the light; with the sun along the normal
                // any axis in the plane is used instead.
                Vector3 across = Vector3.Cross(s.Normal, sun);
                if (across.LengthSquared() < 1e-6f)
                    across = Vector3.Cross(s.Normal,
                        MathF.Abs(s.Normal.X) < 0.9f ? Vector3.UnitX : Vector3.UnitZ);
                across = Vector3.Normalize(across);
                Vector3 axis = Vector3.Normalize(Vector3.Cross(sun, across));
                // Shifts axis along the sun until it lies in the surface: slant is the unit
                // direction in the surface, and reach is how far one unit across the light is
                // stretched. On a floor with the sun 30° up, facing is 0.5 and reach is 2. This
                // line is reached only when on > 0.01, which needs facing above MinFacing, so the
                // division is by more than 0.1.
                Vector3 slant = axis - sun * (Vector3.Dot(s.Normal, axis) / facing);
                float reach = slant.Length();
                slant /= reach;
                // _origin projected along the sun onto the plane, raised by Lift.
                Vector3 center = _origin -
                    sun * (Vector3.Dot(_origin - s.Point, s.Normal) / facing) + s.Normal * Lift;
                // Nothing moved and the surface isn't fresh, so its transforms are left as they
                // are.
                if (!s.Fresh && Vector3.DistanceSquared(center, s.Placed) < 1e-10f &&
                    Vector3.DistanceSquared(slant, s.Slant) < 1e-10f &&
                    Vector3.DistanceSquared(axis, s.Axis) < 1e-10f) continue;
                s.Placed = center; s.Slant = slant; s.Axis = axis;

                // Outer gets a rotation built from across and slant, is stretched by reach and
                // squashed to Flat; Inner gets the inverse of the same rotation built from axis,
                // so copies placed in Inner are turned before Outer's scale applies.
                Engine.SetWorld(s.Outer, s.OuterP, center,
                    Engine.Look(Vector3.Cross(across, slant), slant));
                Engine.SetLocalScale(s.Outer, s.OuterP, new Vector3(1f, reach, Flat));
                Engine.SetLocalRotation(s.Inner, s.InnerP,
                    Engine.Inverse(Engine.Look(Vector3.Cross(across, axis), axis)));
                // Anchor is each skin's root bone and takes the place of missing bones.
                Engine.SetPosition(s.Anchor, s.AnchorP, center);
            }
        }

        // Bones and parts are copied into every shown surface: places and turns
        // only when they moved, scales every eighth frame, and whether a part is
        // active every fourth frame or when a surface has just been shown.
        private static void Follow()
        {
            int n = 0;
            bool fresh = false;
            for (int i = 0; i < Slots; i++)
                if (_surfaces[i].Shown) { _on[n++] = i; fresh |= _surfaces[i].Fresh; }
            if (n == 0) return;

            // _frame counts only frames with a shown surface; scales are copied every eighth of
            // them and part activity every fourth.
            bool scales = ++_frame % ScaleEvery == 0;
            bool parts = _frame % 4 == 0;
            for (int i = 0; i < _bones.Count; i++)
            {
                if (!Engine.Get(_bones[i], _boneP[i], out Vector3 wp, out Quaternion wr)) continue;
                // Copies sit in Inner's local space relative to _origin.
                Vector3 p = wp - _origin;
                bool moved = Moved(p, wr, ref _boneW[i], ref _boneR[i]);
                Vector3 scale = scales ? Engine.Scale(_bones[i], _boneP[i]) : default;
                for (int s = 0; s < n; s++)
                {
                    Surface o = _surfaces[_on[s]];
                    // Poses are written only when the bone moved or the surface is fresh.
                    if (moved || o.Fresh) Engine.SetLocal(o.Bones[i], o.BoneP[i], p, wr);
                    if (scales) Engine.SetLocalScale(o.Bones[i], o.BoneP[i], scale);
                }
            }
            for (int i = 0; i < _parts.Count; i++)
            {
                // Activity is read again on its schedule or when a surface is fresh.
                if (parts || fresh) _partOn[i] = Engine.Active(_partGo[i], _partGoP[i]);
                bool on = _partOn[i];
                Vector3 p = default, scale = default;
                Quaternion r = default;
                bool rotated = false;
                if (on && Engine.Get(_parts[i], _partP[i], out Vector3 wp, out r))
                { p = wp - _origin; rotated = Moved(p, r, ref _partW[i], ref _partR[i]);
                  if (scales) scale = Engine.Scale(_parts[i], _partP[i]); }
                else on = false;
                for (int s = 0; s < n; s++)
                {
                    Surface o = _surfaces[_on[s]];
                    GameObject go = o.PartGo[i];
                    if (go.activeSelf != on) go.SetActive(on);
                    if (!on) continue;
                    if (rotated || o.Fresh) Engine.SetLocal(o.Parts[i], o.PartP[i], p, r);
                    if (scales) Engine.SetLocalScale(o.Parts[i], o.PartP[i], scale);
                }
            }
            // Every fresh surface has now had all poses written.
            for (int s = 0; s < n; s++) _surfaces[_on[s]].Fresh = false;
        }

        // Whether a place or turn changed enough to be copied; if so it is kept.
        private static bool Moved(Vector3 w, Quaternion r, ref Vector3 lastW, ref Quaternion lastR)
        {
            if (Vector3.DistanceSquared(w, lastW) <= 1e-8f &&
                MathF.Abs(r.x - lastR.x) + MathF.Abs(r.y - lastR.y) +
                MathF.Abs(r.z - lastR.z) + MathF.Abs(r.w - lastR.w) <= 2e-5f) return false;
            lastW = w; lastR = r; return true;
        }

        /// <summary>
        /// Clears the previous bone and skin copies, then builds one set of bones and skins per
        /// surface from the avatar's active skinned meshes; item copies are left as they are.
        /// </summary>
        private static void BuildBody(RigManager rig, Avatar avatar)
        {
            _avatar = avatar;
            foreach (Surface s in _surfaces)
            {
                foreach (Transform bone in s.Bones) if (bone != null) UnityEngine.Object.Destroy(bone.gameObject);
                foreach (GameObject skin in s.Skins) if (skin != null) UnityEngine.Object.Destroy(skin);
                s.Bones.Clear(); s.BoneP.Clear(); s.Skins.Clear(); s.Fresh = true;
            }
            // _itemsKey = 0 makes the next UpdateItems rebuild the item copies and collider sets.
            _bones.Clear(); _boneP.Clear(); _itemsKey = 0;
            _slots = rig.GetComponentsInChildren<InventorySlotReceiver>(true);

            // Maps bone instance IDs to indices in _bones, so a bone shared by several meshes is
            // copied once.
            var map = new Dictionary<int, int>();
            var meshes = new List<(SkinnedMeshRenderer, Il2CppReferenceArray<Transform>,
                Il2CppReferenceArray<Material>)>();
            foreach (SkinnedMeshRenderer mr in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (mr == null || mr.sharedMesh == null) continue;
                var bones = mr.bones;
                // Meshes without bones or without any solid submesh are skipped.
                if (bones == null || bones.Length == 0 ||
                    Mats(mr.sharedMaterials, mr.sharedMesh.subMeshCount, null) == null) continue;
                meshes.Add((mr, bones, mr.sharedMaterials));
                foreach (Transform bone in bones)
                {
                    if (bone == null || map.ContainsKey(bone.GetInstanceID())) continue;
                    map[bone.GetInstanceID()] = _bones.Count;
                    _bones.Add(bone);
                    _boneP.Add(Engine.Ptr(bone));
                }
            }
            // Zeroed quaternions differ from any unit rotation, so every bone counts as moved on
            // its first Follow.
            _boneW = new Vector3[_bones.Count]; _boneR = new Quaternion[_bones.Count];

            foreach (Surface s in _surfaces)
            {
                foreach (Transform bone in _bones)
                {
                    Transform mine = new GameObject("Bone").transform;
                    // Scale is taken now and refreshed every eighth shown frame by Follow.
                    mine.SetParent(s.Inner, false); mine.localScale = bone.lossyScale;
                    s.Bones.Add(mine); s.BoneP.Add(Engine.Ptr(mine));
                }
                foreach (var (mr, bones, materials) in meshes)
                {
                    var mine = new Il2CppReferenceArray<Transform>(bones.Length);
                    for (int i = 0; i < bones.Length; i++)
                        mine[i] = bones[i] != null ? s.Bones[map[bones[i].GetInstanceID()]] : s.Anchor;
                    GameObject go = new GameObject("Skin");
                    go.transform.SetParent(s.Root.transform, false);
                    SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
                    skin.sharedMesh = mr.sharedMesh; skin.bones = mine; skin.rootBone = s.Anchor;
                    skin.quality = SkinQuality.Bones2; skin.updateWhenOffscreen = false;
                    // Fixed 30-unit bounds; with updateWhenOffscreen off, culling uses this box
                    // instead of tracking the pose.
                    skin.localBounds = new Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.one * 30f);
                    skin.sharedMaterials = Mats(materials, mr.sharedMesh.subMeshCount, s.Shade);
                    skin.shadowCastingMode = ShadowCastingMode.Off; skin.receiveShadows = false;
                    s.Skins.Add(go);
                }
            }
            Main.Log.Msg($"Body shadow: {meshes.Count} meshes, {_bones.Count} bones, " +
                         $"{(_stencil ? $"{Slots} surfaces at once" : "one surface (no stencil)")}, " +
                         $"{(Engine.Fast ? "fast" : "usual")} engine calls");
        }

        // Held items and ones in inventory slots: when they change, their
        // largest solid meshes are copied once, and followed every frame.
        private static void UpdateItems(RigManager rig)
        {
            _items.Clear();
            AddHeld(Player.LeftHand); AddHeld(Player.RightHand);
            if (_slots != null)
                foreach (InventorySlotReceiver slot in _slots)
                    if (slot != null && slot._slottedWeapon != null)
                        AddItem(slot._slottedWeapon.gameObject);

            // Order-sensitive hash of the items: left hand, right hand, then slots. Unchanged
            // items return early, leaving copies, _mine and _mask as they are.
            int key = 17;
            foreach (Transform item in _items) key = key * 31 + item.GetInstanceID();
            if (key == _itemsKey) return;
            _itemsKey = key;

            // The rig's own colliders are skipped by the rays, and their layers
            // are left out of the mask.
            _mine.Clear();
            int layers = 0;
            foreach (Collider c in rig.GetComponentsInChildren<Collider>(true))
            { if (c == null) continue; _mine.Add(c.GetInstanceID());
              // Layers of the rig's colliders, except layer 0, are removed from the ray mask.
              int layer = c.gameObject.layer; if (layer != 0) layers |= 1 << layer; }
            _mask = Physics.DefaultRaycastLayers & ~layers;

            // The colliders of carried items are skipped as well.
            foreach (Transform item in _items)
                foreach (Collider c in item.GetComponentsInChildren<Collider>(true))
                    if (c != null) _mine.Add(c.GetInstanceID());

            // Old part copies are destroyed on every surface, which are marked fresh so new copies
            // get full poses.
            foreach (Surface s in _surfaces)
            {
                foreach (GameObject go in s.PartGo)
                    if (go != null) UnityEngine.Object.Destroy(go);
                s.Parts.Clear(); s.PartP.Clear(); s.PartGo.Clear(); s.Fresh = true;
            }
            _parts.Clear(); _partP.Clear(); _partGo.Clear(); _partGoP.Clear();
            // Solid meshes with more than 8 vertices are ranked by bounds volume, the product of
            // the extents; the largest MaxParts with a solid submesh are copied.
            var found = new List<(MeshRenderer, Mesh, float)>();
            foreach (Transform item in _items)
                foreach (MeshRenderer mr in item.GetComponentsInChildren<MeshRenderer>(false))
                {
                    if (mr == null || !mr.enabled || !Solid(mr)) continue;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    Mesh mesh = mf != null ? mf.sharedMesh : null;
                    if (mesh == null || mesh.vertexCount <= 8) continue;
                    UnityEngine.Vector3 ext = mr.bounds.extents;
                    found.Add((mr, mesh, ext.x * ext.y * ext.z));
                }
            found.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            for (int f = 0; f < found.Count && _parts.Count < MaxParts; f++)
            {
                var (mr, mesh, _) = found[f];
                Transform t = mr.transform;
                if (Mats(mr.sharedMaterials, mesh.subMeshCount, null) == null) continue;
                _parts.Add(t); _partP.Add(Engine.Ptr(t));
                _partGo.Add(mr.gameObject); _partGoP.Add(Engine.Ptr(mr.gameObject));
                UnityEngine.Vector3 scale = t.lossyScale;
                foreach (Surface s in _surfaces)
                {
                    GameObject go = new GameObject("Part");
                    go.transform.SetParent(s.Inner, false);
                    go.transform.localScale = scale;
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    MeshRenderer copy = go.AddComponent<MeshRenderer>();
                    copy.sharedMaterials = Mats(mr.sharedMaterials, mesh.subMeshCount, s.Shade);
                    copy.shadowCastingMode = ShadowCastingMode.Off; copy.receiveShadows = false;
                    s.Parts.Add(go.transform); s.PartP.Add(Engine.Ptr(go.transform)); s.PartGo.Add(go);
                }
            }
            _partW = new Vector3[_parts.Count]; _partR = new Quaternion[_parts.Count];
            _partOn = new bool[_parts.Count];
            // Parts start active; the fresh surfaces make the next Follow read their real state.
            for (int i = 0; i < _partOn.Length; i++) _partOn[i] = true;
        }

        private static void AddHeld(Hand hand)
        {
            GameObject go = hand != null ? hand.m_CurrentAttachedGO : null;
            if (go != null) AddItem(go);
        }

        /// <summary>
        /// An item is keyed by its MarrowEntity root; objects without one are ignored, duplicates
        /// are added once.
        /// </summary>
        private static void AddItem(GameObject go)
        {
            MarrowEntity entity = go.GetComponentInParent<MarrowEntity>();
            if (entity == null || _items.Contains(entity.transform)) return;
            _items.Add(entity.transform);
        }

        // A renderer counts when any of its materials is drawn before the
        // transparent queue.
        private static bool Solid(Renderer r)
        {
            foreach (Material m in r.sharedMaterials)
                if (m != null && m.renderQueue < 2450) return true;
            return false;
        }

        /// <summary>
        /// last is the highest submesh index whose material is missing or below queue 2450; none
        /// gives null. With no shade this only checks; otherwise solid and missing slots get shade
        /// and others get _none, e.g. [opaque, glass] gives [shade], [glass, opaque] gives [_none,
        /// shade]. Math.Max treats zero submeshes as one.
        /// </summary>
        private static Il2CppReferenceArray<Material> Mats(Il2CppReferenceArray<Material> original,
            int count, Material shade)
        {
            int last = -1;
            for (int i = 0; i < Math.Max(count, 1); i++)
            {
                Material m = original != null && i < original.Length ? original[i] : null;
                if (m == null || m.renderQueue < 2450) last = i;
            }
            if (last < 0) return null;
            if (shade == null) return original ?? new Il2CppReferenceArray<Material>(1);
            var list = new Il2CppReferenceArray<Material>(last + 1);
            for (int i = 0; i <= last; i++)
            {
                Material m = original != null && i < original.Length ? original[i] : null;
                list[i] = m != null && m.renderQueue >= 2450 ? _none : shade;
            }
            return list;
        }

        // The shader and the shared materials are made once; the objects are
        // built again when a scene change has destroyed them.
        private static bool Ensure()
        {
            if (_failed) return false;
            if (_shader == null)
            {
                // Runs once, before the first shader lookup.
                Engine.Start();
                _shader = Shader.Find("UI/Default");
                if (_shader == null)
                { _failed = true; Main.Log.Warning("The shader the body shadow needs isn't in this game build."); return false; }
                _none = Stencil("ShadowNone", 2510, 0x0, 0, CompareFunction.Never, StencilOp.Keep, 0xFF, 0x00, CompareFunction.Always);
                // Stencil drawing is used only when the shader exposes _Stencil.
                _stencil = _none.HasProperty("_Stencil");
                _clear = Stencil("ShadowClear", 2511, 0x0, 0, CompareFunction.Always, StencilOp.Zero, 0xFF, Ours, CompareFunction.LessEqual);
                _hits = new Il2CppStructArray<RaycastHit>(16);
            }
            // Objects still exist, so nothing more is built.
            if (_root != null) return true;
            _root = new GameObject("QuestDayNight_Shadow");
            _root.SetActive(false); _rootActive = false;
            for (int i = 0; i < Slots; i++)
            {
                Surface s = _surfaces[i];
                // ??= keeps materials from an earlier build; only the objects are made again.
                // Without stencil, Shade draws wherever it passes depth.
                s.Shade ??= _stencil
                    ? Stencil("Shadow" + i, 2510, (int)ColorWriteMask.All, Bit[i],
                        CompareFunction.Equal, StencilOp.Invert, Bit[i] | Darkened, Darkened, CompareFunction.Always)
                    : Stencil("Shadow" + i, 2510, (int)ColorWriteMask.All, 0, CompareFunction.Always, StencilOp.Keep, 0xFF, 0x00, CompareFunction.LessEqual);
                s.Mark ??= Stencil("ShadowMark" + i, 2508, 0x0, Bit[i],
                    CompareFunction.Always, StencilOp.Replace, 0xFF, Bit[i], CompareFunction.LessEqual);
                s.Unmark ??= Stencil("ShadowUnmark" + i, 2509, 0x0, 0, CompareFunction.Always, StencilOp.Zero, 0xFF, Bit[i], CompareFunction.LessEqual);
                s.Root = new GameObject("Surface"); s.Root.transform.SetParent(_root.transform, false);
                s.Outer = new GameObject("Outer").transform; s.Outer.SetParent(s.Root.transform, false);
                s.Inner = new GameObject("Inner").transform; s.Inner.SetParent(s.Outer, false);
                s.Anchor = new GameObject("Anchor").transform; s.Anchor.SetParent(s.Root.transform, false);
                s.OuterP = Engine.Ptr(s.Outer); s.InnerP = Engine.Ptr(s.Inner); s.AnchorP = Engine.Ptr(s.Anchor);
                // Sheets exist only with stencil: the upper draws Mark then _clear, the lower
                // draws Unmark.
                s.Above = _stencil ? Sheet(s.Root.transform, s.Mark, _clear) : null;
                s.Below = _stencil ? Sheet(s.Root.transform, s.Unmark, null) : null;
                s.Bones.Clear(); s.BoneP.Clear(); s.Parts.Clear(); s.PartP.Clear();
                s.PartGo.Clear(); s.Skins.Clear();
                s.On = s.Shown = false; s.Fresh = true; s.Alpha = -1f;
                s.Placed = new Vector3(float.MaxValue, 0, 0);
                s.Root.SetActive(false); s.Active = false;
            }
            // Clearing the avatar and item key makes Tick rebuild all copies into the new objects.
            _avatar = null; _itemsKey = 0;
            _parts.Clear(); _partP.Clear(); _partGo.Clear(); _partGoP.Clear();
            _stale = Time.unscaledTime; _gridX = int.MinValue;
            return true;
        }

        /// <summary>
        /// Builds a material on the shared shader with the given queue, colour mask, stencil state
        /// and depth test. Its colour starts transparent black, and HideAndDontSave keeps it across
        /// scene loads.
        /// </summary>
        private static Material Stencil(string name, int queue, int colors, int reference,
            CompareFunction test, StencilOp pass, int read, int write, CompareFunction depth)
        {
            Material m = new Material(_shader);
            m.name = "QuestDayNight_" + name; m.hideFlags = HideFlags.HideAndDontSave;
            m.renderQueue = queue;
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            m.SetColor("_Color", Engine.Rgba(0, 0, 0, 0));
            m.SetFloat("_ColorMask", colors);
            m.SetFloat("_Stencil", reference);
            m.SetFloat("_StencilComp", (float)test);
            m.SetFloat("_StencilOp", (float)pass);
            m.SetFloat("_StencilReadMask", read);
            m.SetFloat("_StencilWriteMask", write);
            m.SetFloat("unity_GUIZTestMode", (float)depth);
            return m;
        }

        /// <summary>
        /// Four zero vertices and two triangles in Sheets' corner order; a second material draws
        /// the same quad again after the first.
        /// </summary>
        private static Mesh Sheet(Transform parent, Material first, Material second)
        {
            Mesh mesh = new Mesh { name = "QuestDayNight_ShadowSheet" };
            mesh.vertices = new UnityEngine.Vector3[4];
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            GameObject go = new GameObject("Sheet");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = second != null ? new[] { first, second } : new[] { first };
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            return mesh;
        }
    }
}
