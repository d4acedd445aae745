/*
 * Draws a procedural sky around the player's head camera: a vertex-coloured dome, sun, moon,
 * stars, cloud layers, sun beams, rain curtains, a lens flare and a safety floor, plus two
 * camera-facing quads that multiply the whole frame to grade it for the time of day. Tick is the
 * per-frame entry point. It builds the sky objects once with Build, builds the view objects with
 * BuildView once a head camera exists, advances the hour, runs throttled measurements, then passes
 * the sun direction through the grade, sky colour, body, cloud, weather and effect updates in a
 * fixed order. UpdateGrade writes _grade before Recolor, Over and UpdateLights read it, and those
 * divide it back out of the sky's own colours so the grade quads do not darken the sky twice.
 * OnLevelLoaded resets per-level timers and the neighbouring systems. TurnOff hides everything and
 * gives back the camera's skybox clearing, the level's hidden sky meshes and its fog.
 */
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace QuestDayNight
{
    internal static class Sky
    {
        /// <summary>
        /// Texture-offset units per second for the cloud deck. UpdateClouds multiplies it by
        /// deltaTime and wraps the offset to 0–1, and storms raise it by up to six times through
        /// the 1 + 5 × Stormy factor.
        /// </summary>
        private const float CloudSpeed = 0.003f;
        /// <summary>
        /// Slide rate of the cirrus layer, half the deck's rate. Storms do not speed it up.
        /// </summary>
        private const float CirrusSpeed = 0.0015f;
        /// <summary>
        /// Seconds between full Recolor passes. Refresh zeroes the timer, so the next Tick
        /// recolours at once.
        /// </summary>
        private const float RecolorEvery = 0.12f;
        /// <summary>
        /// Seconds between the outdoor raycasts, the light-probe reading and the fog check.
        /// </summary>
        private const float MeasureEvery = 0.5f;
        /// <summary>
        /// Scales the flare strength computed in Tick before Shafts.Tick receives it.
        /// </summary>
        private const float ShaftStrength = 0.07f;
        /// <summary>
        /// Target probe luminance for auto daylight. MeasureLight divides it by the measured value,
        /// so a probe reading of 0.1 asks for a gain of 3.5.
        /// </summary>
        private const float WantedDaylight = 0.35f;
        /// <summary>
        /// Upper clamp on that gain. A very dark probe of 0.02 would ask for 17.5 but is held to 4.
        /// </summary>
        private const float MaxDayGain = 4f;
        /// <summary>
        /// Fraction of the grade's distance from 1 that is kept when the player is fully indoors. A
        /// grade of 2 becomes 1.3 and a grade of 0.5 becomes 0.85.
        /// </summary>
        private const float IndoorGrade = 0.3f;
        /// <summary>
        /// How far up, in metres, each MeasureOutdoors ray looks for a roof.
        /// </summary>
        private const float SkyCeiling = 80f;
        /// <summary>
        /// Local depth at which the flare parts are laid out. UpdateFlare moves the flare root
        /// further out and scales it by depth / FlareDepth, so the parts stay on the same screen
        /// positions.
        /// </summary>
        private const float FlareDepth = 1.2f;
        /// <summary>
        /// Burst diameter in flare units, multiplied by FlareDepth in BuildFlare.
        /// </summary>
        private const float BurstSize = 0.42f;
        /// <summary>
        /// Height of a Streak part relative to FlareDepth. Its length comes from the element's
        /// size.
        /// </summary>
        private const float StreakWidth = 0.03f;
        /// <summary>
        /// Seconds between sun-occlusion raycasts. Between casts, _sunSeen only eases toward the
        /// last result.
        /// </summary>
        private const float SunSightEvery = 0.1f;
        /// <summary>
        /// The most that looking into a low sun can take off the grade's gain, here 45 %.
        /// </summary>
        private const float MaxBacklight = 0.45f;
        /// <summary>
        /// Metres covered by one floor tile. UpdateSandbox sets the texture scale to the floor's
        /// diameter divided by this.
        /// </summary>
        private const float TileMetres = 3f;
        /// <summary>
        /// Cap on the configured sandbox radius in metres.
        /// </summary>
        private const float MaxFloor = 1000000f;
        /// <summary>
        /// Cap on the far clip distance UpdateSandbox will set, in metres.
        /// </summary>
        private const float MaxFar = 20000f;

        /// <summary>
        /// How a flare element is drawn. Circle uses the ringed disc mesh and every other look uses
        /// the glow mesh. Streak is also scaled thin and turned to lie along the sun's line.
        /// </summary>
        private enum Look { Circle, Glow, Streak }

        /// <summary>
        /// Latitude rings of the dome, spanning straight down to straight up. The dome has (16 + 1)
        /// × (32 + 1) = 561 vertices, including a duplicated seam column.
        /// </summary>
        private const int DomeRings = 16;
        private const int DomeSegments = 32;
        /// <summary>
        /// Number of star quads, each with four vertices and two triangles.
        /// </summary>
        private const int StarCount = 1100;
        /// <summary>
        /// Side length in pixels of the cloud, scud and cirrus noise textures.
        /// </summary>
        private const int TexSize = 256;
        /// <summary>
        /// Segments around each haze ring.
        /// </summary>
        private const int HazeSegments = 36;

        /// <summary>
        /// Sun heights, meaning the y of the unit sun direction, at which every colour table below
        /// is keyed. At interpolates between neighbouring entries and clamps past either end, so
        /// each table must have exactly five entries.
        /// </summary>
        private static readonly float[] Heights = { -0.3f, -0.1f, 0.02f, 0.12f, 0.4f };
        /// <summary>
        /// Sky colour straight overhead, from deep night through dusk to full day.
        /// </summary>
        private static readonly C[] Zenith = { new C(0.006f, 0.010f, 0.030f), new C(0.05f, 0.07f, 0.20f), new C(0.14f, 0.30f, 0.50f), new C(0.16f, 0.40f, 0.62f), new C(0.13f, 0.36f, 0.75f) };
        /// <summary>
        /// Horizon colour on the side facing the sun. It is warmest at the low entries, which gives
        /// sunrise and sunset.
        /// </summary>
        private static readonly C[] HorizonToSun = { new C(0.015f, 0.025f, 0.060f), new C(0.50f, 0.24f, 0.20f), new C(1.00f, 0.66f, 0.36f), new C(0.98f, 0.90f, 0.72f), new C(0.72f, 0.84f, 0.95f) };
        /// <summary>
        /// Horizon colour on the side away from the sun, blended against HorizonToSun by how much a
        /// direction faces the sun.
        /// </summary>
        private static readonly C[] HorizonAway = { new C(0.012f, 0.020f, 0.050f), new C(0.16f, 0.14f, 0.24f), new C(0.46f, 0.46f, 0.54f), new C(0.62f, 0.68f, 0.74f), new C(0.62f, 0.76f, 0.92f) };
        /// <summary>
        /// Colour of the sun disc and of sunlight on clouds and beams. It is black at the lowest
        /// key, so sun-lit terms fade out as the sun sinks.
        /// </summary>
        private static readonly C[] SunColor = { new C(0, 0, 0), new C(1.00f, 0.35f, 0.12f), new C(1.00f, 0.60f, 0.28f), new C(1.00f, 0.90f, 0.66f), new C(1.00f, 0.97f, 0.88f) };
        /// <summary>
        /// Base multiplier for the whole scene before darkness, gain and indoor rules apply. It is
        /// bluish at night and white at full day.
        /// </summary>
        private static readonly C[] MapLight = { new C(0.30f, 0.36f, 0.52f), new C(0.46f, 0.42f, 0.55f), new C(0.86f, 0.76f, 0.70f), new C(0.88f, 0.87f, 0.88f), new C(1.00f, 1.00f, 1.00f) };
        /// <summary>
        /// Colour the shade cloud layer subtracts from the frame, deepest at dusk and day.
        /// </summary>
        private static readonly C[] CloudShade = { new C(0.02f, 0.02f, 0.02f), new C(0.18f, 0.20f, 0.20f), new C(0.50f, 0.52f, 0.50f), new C(0.55f, 0.58f, 0.58f), new C(0.22f, 0.22f, 0.22f) };
        /// <summary>
        /// Unlit base colour of the lit cloud layer, also added into the cirrus colour.
        /// </summary>
        private static readonly C[] CloudAmbient = { new C(0.02f, 0.02f, 0.03f), new C(0.08f, 0.07f, 0.09f), new C(0.14f, 0.13f, 0.14f), new C(0.20f, 0.21f, 0.23f), new C(0.8f, 0.8f, 0.8f) };

        /// <summary>
        /// The flare's parts, as {distance along the sun's line, distance across it,
        /// size, look, colour}.
        /// </summary>
        private static readonly (float, float, float, Look, Color)[] Elements =
        {
            (1f, 0f, 0.95f, Look.Glow, new Color(0.22f, 0.16f, 0.09f)),
        };

        // --- built geometry ---
        private static GameObject _root, _view, _hazeRoot, _flareRoot, _sandbox;
        /// <summary>
        /// Head camera found by HeadCamera. The grade quads and flare hang from it, and its far
        /// clip sets the dome radius.
        /// </summary>
        private static Camera _cam;
        /// <summary>
        /// _sun, _moon, _stars, the beam fans and the flare burst are children of _root, so their
        /// local positions are unit directions scaled by the root's radius.
        /// </summary>
        private static Transform _sun, _moon, _stars, _burst, _sandboxFloor, _beams, _beams2;
        /// <summary>
        /// One transform per Elements entry, matched by index with _partMats.
        /// </summary>
        private static Transform[] _parts;
        private static BoxCollider _sandboxCollider;
        /// <summary>
        /// Meshes and textures are built with HideFlags.DontUnloadUnusedAsset, so Unity's
        /// unused-asset sweep on level changes leaves them alone.
        /// </summary>
        private static Mesh _domeMesh, _litMesh, _shadeMesh, _cirrusMesh, _hazeMesh, _sunMesh, _moonMesh, _starMesh, _quad, _burstMesh, _circleMesh, _glowMesh, _floorMesh;
        private static Material _domeMat, _litMat, _shadeMat, _cirrusMat, _sunMat, _moonMat, _starMat, _gradeA, _gradeB, _burstMat, _floorMat, _hazeMat, _beamMat, _beamMat2, _scudMat, _curtainMat;
        private static Renderer _lit, _shade, _cirrus, _gradeARenderer, _gradeBRenderer, _starRenderer;
        /// <summary>
        /// Sized from Elements when the type is initialised. BuildFlare fills each slot on first
        /// use and reuses it when the view is rebuilt.
        /// </summary>
        private static readonly Material[] _partMats = new Material[Elements.Length];
        /// <summary>
        /// _cloudTex is kept readable so BakeClouds can rewrite it whenever the cloud amount or
        /// storminess changes.
        /// </summary>
        private static Texture2D _cloudTex, _cirrusTex, _moonTex, _tileTex;

        // --- the per-vertex working set, built once and rewritten each frame ---
        private static float[] _dirs, _capDirs, _capFade, _hazeDirs, _cloudNoise;
        /// <summary>
        /// Per-vertex colours for the dome, the lit cloud cap and the haze. Recolor rewrites them,
        /// and their indices line up with _dirs, _capDirs and _hazeDirs, three floats per vertex.
        /// </summary>
        private static Color32[] _colors, _litColors, _hazeColors;

        // --- state ---
        private static float _sandboxFor = -1f, _sandboxAfter = float.MaxValue, _outdoors = 1f, _dayGain = 1f, _wantGain = 1f,
            _sunSeen, _nextSunSight, _flareShown, _backlight, _cirrusSlide;
        /// <summary>
        /// 256-entry lookup from linear brightness to an encoded byte, filled on the first Byte
        /// call.
        /// </summary>
        private static byte[] _bytes;
        /// <summary>
        /// Cached colour-space answer, null until IsLinear first runs.
        /// </summary>
        private static bool? _linear;
        /// <summary>
        /// _failed stops Build from being retried for the rest of the session, and _noProbes does
        /// the same for light probes. _announced lets the ready message print once.
        /// </summary>
        private static bool _built, _failed, _noProbes, _fogWasOn, _announced;
        /// <summary>The grade in force.</summary>
        private static C _grade = new C(1, 1, 1);
        /// <summary>
        /// Level renderers switched off by HideDomes. TurnOff switches them back on, and
        /// OnLevelLoaded simply forgets them because they went with the old level.
        /// </summary>
        private static readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// _domeCheck1 and _domeCheck2 are times at which HideDomes runs, and 0 marks a check as
        /// done. _cloudSlide is the deck's texture offset, always kept in 0–1.
        /// </summary>
        private static float _nextRecolor, _nextMeasure, _domeCheck1, _domeCheck2, _cloudSlide;
        /// <summary>
        /// The camera whose clear flags Tick switched from Skybox to SolidColor, remembered so
        /// TurnOff can switch them back.
        /// </summary>
        private static Camera _skyboxCam;
        /// <summary>How far the grade has been pulled back toward a plain colour while
        /// the menu is open.</summary>
        private static float _menuEase;
        /// <summary>
        /// _nextMenuLook throttles MenuOpen. _flashShown remembers the last flash drawn, so
        /// LightningGlow writes one more frame after a flash ends.
        /// </summary>
        private static float _nextMenuLook, _flashShown;
        /// <summary>
        /// Last menu state read by MenuOpen, returned between its checks.
        /// </summary>
        private static bool _menuOpen;

        /// <summary>
        /// Mirror the enabled state of the beams, scud and curtains, so each update only touches a
        /// renderer or object when the state flips.
        /// </summary>
        private static bool _beamsOn, _scudOn, _curtainsOn;
        /// <summary>
        /// A baked value of -1 can never match a real amount, which forces the first UpdateClouds
        /// call to bake the deck texture.
        /// </summary>
        private static float _scudSlide, _curtainSlide, _bakedAmount = -1f, _bakedStorm = -1f;
        private static Renderer _scud, _curtains;

        /// <summary>How stormy the sky is, 0 for fair weather rising to 1.</summary>
        internal static float Stormy;
        /// <summary>How far a tornado's green cast has come in, 0 to 1.</summary>
        internal static float Green;
        /// <summary>The wind this frame, shared by everything driven by it.</summary>
        internal static System.Numerics.Vector3 WindNow;

        /// <summary>
        /// Sun direction the beam fans were last turned to. It starts at zero, so the first dot
        /// product is 0 and the first update always sets the rotation.
        /// </summary>
        private static System.Numerics.Vector3 _beamSun;
        /// <summary>
        /// Raw result of the last sun-sight raycast, 1 for clear and 0 for blocked. _sunSeen eases
        /// toward it.
        /// </summary>
        private static float _sunWanted;

        /// <summary>
        /// Runs on each level load. It schedules two HideDomes passes, so a sky renderer enabled
        /// between them is also caught, and it holds off the floor and body shadow until the new
        /// level has had a moment to settle.
        /// </summary>
        internal static void OnLevelLoaded()
        {
            // The previous level's renderers were destroyed with it, so the list is cleared
            // without re-enabling anything.
            _hidden.Clear();
            _fogWasOn = false;
            _domeCheck1 = Time.unscaledTime + 2f;
            _domeCheck2 = Time.unscaledTime + 10f;
            // Setting _sandboxFor to -1 forces UpdateSandbox to re-apply the floor size. The floor
            // object itself was a scene object and went with the old level, so it is rebuilt after
            // the 2.5 s wait.
            _sandboxFor = -1f;
            _sandboxAfter = Time.unscaledTime + 2.5f;
            BodyShadow.Wait = Time.unscaledTime + 3f;
            Rain.Reset();
            Shafts.Reset();
            Tornado.Reset();
            // Forces an immediate recolour for the new level's light.
            Refresh();
            Main.Save();
        }

        /// <summary>
        /// Zeroing the timer makes the next Tick run Recolor regardless of RecolorEvery.
        /// </summary>
        internal static void Refresh() => _nextRecolor = 0f;

        /// <summary>
        /// Per-frame driver. Its order matters: the floor may raise the far clip before the dome
        /// radius is read, backlight feeds the grade, the grade feeds every colour that divides it
        /// out, and Weather sets Stormy and WindNow before rain, tornado, radar and curtains use
        /// them.
        /// </summary>
        internal static void Tick()
        {
            Transform head = Player.Head;
            // With no head yet, the frame is skipped but everything stays up. Only the setting
            // being off tears the sky down.
            if (!Main.On.Value || head == null)
            {
                if (!Main.On.Value) TurnOff();
                return;
            }
            // Build returns true straight away once built. _failed stays set after a missing
            // shader, so the frame is skipped without retrying.
            if (_failed || !Build()) return;
            // Releases Sync once Sync.At is more than three seconds old, so the local clock takes
            // over again below.
            if (Sync.Live && Time.unscaledTime - Sync.At > 3f) Sync.Release();
            if (!_root.activeSelf) _root.SetActive(true);
            if (_hazeRoot.activeSelf) _hazeRoot.SetActive(false);
            // _view is parented to the head camera. If that camera is destroyed, _view tests null
            // and BuildView looks for a new camera.
            if (_view == null && !BuildView()) return;
            if (!_view.activeSelf) _view.SetActive(true);
            // The dome now covers the whole background, so the skybox is replaced with a solid
            // clear. The camera is remembered for TurnOff.
            if (_cam.clearFlags == CameraClearFlags.Skybox) { _cam.clearFlags = CameraClearFlags.SolidColor; _skyboxCam = _cam; }

            // Advances the clock in game time. deltaTime / 60 is minutes, dividing by DayMinutes
            // gives the fraction of a day, and × 24 turns it into hours. With DayMinutes at 24,
            // one real minute advances one hour. The Max guards a zero or negative setting, and a
            // live Sync owns the hour, so it is left alone.
            if (Main.TimeRuns.Value && !Sync.Live) Main.Hour.Value = Mathf.Repeat(Main.Hour.Value + Time.deltaTime / 60f / Mathf.Max(Main.DayMinutes.Value, 1f) * 24f, 24f);

            UpdateSandbox(head.position);
            // Keeps the sky centred on the head, so the player can never reach its edge.
            _root.transform.position = head.position;

            // Puts the dome just inside the far clip plane so it is not clipped, but never smaller
            // than 10 m. A 1000 m far clip gives a radius of 997 m.
            float radius = Mathf.Max(_cam.farClipPlane * 0.997f, 10f);
            _root.transform.localScale = Vector3.one * radius;

            // The measurements are raycasts, probe reads and a fog check, so they run every
            // MeasureEvery seconds rather than every frame.
            if (Time.unscaledTime >= _nextMeasure)
            {
                _nextMeasure = Time.unscaledTime + MeasureEvery;
                MeasureOutdoors(head.position);
                MeasureLight(head.position);
                KeepFogOff();
            }
            // The auto-daylight gain moves at most one unit per second, so a jump from 1 to 4
            // takes three seconds.
            _dayGain = Mathf.MoveTowards(_dayGain, _wantGain, Time.unscaledDeltaTime);

            // Each dome check fires once, after which its time is zeroed. TurnOff can set
            // _domeCheck1 again so the search repeats when the sky comes back.
            if (_domeCheck1 > 0 && Time.unscaledTime >= _domeCheck1) { _domeCheck1 = 0; HideDomes(head.position); }
            if (_domeCheck2 > 0 && Time.unscaledTime >= _domeCheck2) { _domeCheck2 = 0; HideDomes(head.position); }

            Sun(out float sx, out float sy, out float sz);
            // Backlight must be settled before UpdateGrade reads it, and UpdateGrade must run
            // before Recolor, which divides by _grade.
            UpdateBacklight(sx, sy, sz);
            UpdateGrade(sy);

            if (Time.unscaledTime >= _nextRecolor)
            {
                _nextRecolor = Time.unscaledTime + RecolorEvery;
                Recolor(sx, sy, sz);
            }
            UpdateLights(sx, sy, sz);
            UpdateClouds(sy);
            UpdateSunSight(head.position, sx, sy, sz);
            UpdateFlare(sx, sy, sz);
            Vector3 camPos = _cam.transform.position;
            float rain = Now.Rain;
            // Caps the weather step at 0.05 s, so one long frame cannot jump the storm or wind
            // easing.
            float dt = Math.Min(Time.unscaledDeltaTime, 0.05f);
            Weather(rain, dt);
            Rain.Tick(head.position, camPos, rain, WindNow);
            // The last argument is 0 while the sun is at 0.02 or higher and 1 once it is at -0.18
            // or lower. At sy = -0.08 it is 0.5.
            Storm.Tick(head.position, Now.Thunder || Tornado.Down, rain, Math.Clamp((0.02f - sy) / 0.2f, 0f, 1f));
            Transform beam = _cam.transform;
            // Scene brightness for the tornado and curtains. It is 0.22 at night and reaches 1
            // once sy is 0.2 or more, then storm takes up to 45 % off. At sy = 0.05 it is 0.22 +
            // 0.78 × 0.5 = 0.61 in fair weather.
            float daylight = (0.22f + 0.78f * Math.Clamp((sy + 0.1f) / 0.3f, 0f, 1f))
                * (1f - 0.45f * Stormy);
            Tornado.Tick(head.position, camPos, Engine.N(beam.right), Engine.N(beam.up), Now.Tornado, Now.Rating, daylight);
            Radar.Tick(head.position, Engine.N(beam.forward), Main.RadarOn.Value, Stormy, Rain.Shown, WindNow);
            UpdateBeams(sx, sy, sz);
            // Strength for the light shafts. It is the user setting clamped to 0.25–3, times 0.45
            // with a high sun rising to 1 at the horizon, times the part not taken by rain or
            // storm, and it is 0 below sy = 0.03. With a setting of 1 and sy = 0.3 it is 0.45 +
            // 0.55 × 0.5 = 0.725.
            float wanted = Main.Flare.Value && sy > 0.03f
                ? Mathf.Clamp(Main.FlareStrength.Value, 0.25f, 3f)
                    * (0.45f + 0.55f * Math.Clamp(1f - sy / 0.6f, 0f, 1f))
                    * (1f - Math.Max(Rain.Shown, Stormy))
                : 0f;
            C sun = At(SunColor, sy);
            Shafts.Tick(head.position, camPos, new System.Numerics.Vector3(sx, sy, sz),
                ShaftStrength * wanted, Engine.Rgba(sun.R, sun.G, sun.B, 1f));
            UpdateCurtains(daylight, dt);
            LightningGlow();
            // Body-shadow darkness needs the sun unblocked, the player outdoors and the sun above
            // 0.04. It reaches full strength at 0.14 and is cut by rain or storm.
            float shadow = Main.Shadows.Value
                ? Mathf.Clamp01(Main.ShadowDarkness.Value) * _sunSeen * _outdoors
                    * Math.Clamp((sy - 0.04f) / 0.1f, 0f, 1f)
                    * (1f - Math.Max(Rain.Shown, Stormy))
                : 0f;
            BodyShadow.Tick(sx, sy, sz, shadow, head.position);
            // _announced is never reset, so the ready line is logged once per session.
            if (_announced) return;
            _announced = true;
            Main.Log.Msg($"Sky ready: far clip {radius / 0.997f:0} m, {_hidden.Count} sky meshes hidden, linear colour {IsLinear()}");
        }

        /// <summary>
        /// Hides every part, gives the camera back its skybox clearing, shows the level's own sky
        /// again and restores fog. It is called on every Tick while the setting is off, so each
        /// step checks first and costs little when repeated.
        /// </summary>
        private static void TurnOff()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            if (_hazeRoot != null && _hazeRoot.activeSelf) _hazeRoot.SetActive(false);
            if (_sandbox != null && _sandbox.activeSelf) _sandbox.SetActive(false);
            if (_view != null && _view.activeSelf) _view.SetActive(false);
            // Only the camera that was switched is restored, and the reference is dropped so this
            // runs once.
            if (_skyboxCam != null) _skyboxCam.clearFlags = CameraClearFlags.Skybox;
            _skyboxCam = null;
            BodyShadow.Hide();
            Rain.Hide();
            Shafts.Hide();
            Tornado.Hide();
            Radar.Hide();
            // Gives back the level's own sky meshes, skipping any destroyed since, and has them
            // searched again as soon as the sky is back on.
            if (_hidden.Count > 0) _domeCheck1 = Time.unscaledTime;
            foreach (Renderer renderer in _hidden) if (renderer != null) renderer.enabled = true;
            _hidden.Clear();
            // Fog is turned back on only if KeepFogOff actually found it on.
            if (_fogWasOn) RenderSettings.fog = true;
            _fogWasOn = false;
        }

        // ------------------------------------------------------------------ the sun

        private static void Sun(out float x, out float y, out float z)
        {
            // The hour is turned into an angle, where 06:00 gives 0 (sun on the +x horizon), 12:00
            // gives π/2 and 18:00 sets on -x. The 0.42 rad tilt splits the height between y and z,
            // so the noon sun sits at y ≈ 0.91 and z ≈ 0.41, about 24° from straight up. Midnight
            // puts the sun just as far below.
            float angle = (Now.Hour - 6f) / 24f * MathF.PI * 2f;
            x = MathF.Cos(angle);
            y = MathF.Sin(angle) * MathF.Cos(0.42f);
            z = MathF.Sin(angle) * MathF.Sin(0.42f);
        }

        /// <summary>
        /// A plain RGB triple for the colour tables, read-only once made.
        /// </summary>
        private readonly struct C
        {
            public readonly float R, G, B;
            public C(float r, float g, float b) { R = r; G = g; B = b; }
        }

        /// <summary>The grading table for a sun of this height.</summary>
        private static C At(C[] table, float height)
        {
            // At or below -0.3 the first entry is used unchanged.
            if (height <= Heights[0]) return table[0];
            for (int i = 1; i < Heights.Length; i++)
            {
                // Skips forward to the first key at or above this height.
                if (height > Heights[i]) continue;
                // Fraction between the two bracketing keys. At a height of 0.07, which lies
                // between 0.02 and 0.12, t is 0.5 and the result is halfway between entries 2 and
                // 3.
                float t = (height - Heights[i - 1]) / (Heights[i] - Heights[i - 1]);
                return new C(
                    table[i - 1].R + (table[i].R - table[i - 1].R) * t,
                    table[i - 1].G + (table[i].G - table[i - 1].G) * t,
                    table[i - 1].B + (table[i].B - table[i - 1].B) * t);
            }
            // Above the last key, 0.4, the last entry is used.
            return table[table.Length - 1];
        }

        /// <summary>
        /// Treats table values as gamma-encoded and brings them to linear with a 2.2 power when the
        /// renderer works in linear space. 0.5 becomes about 0.22.
        /// </summary>
        private static float Linear(float v) => IsLinear() ? MathF.Pow(v, 2.2f) : v;

        private static bool IsLinear()
        {
            // LinearSpace is its own non-inlined method, so anything it throws lands in this
            // catch. Any failure is taken to mean linear space.
            if (_linear == null)
                try { _linear = LinearSpace(); }
                catch { _linear = true; }
            return _linear.Value;
        }

        /// <returns>Whether the renderer is set to Linear.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool LinearSpace() => QualitySettings.activeColorSpace == ColorSpace.Linear;

        /// <summary>
        /// Eases _backlight toward a dimming amount when the camera faces a low sun. Facing is the
        /// dot of view and sun, 0 below 0.4 and 1 at 0.95. Lowness is 1 at the horizon, 0 at sy =
        /// 0.5 and 0 once the sun is below -0.05. Staring straight at a sun at 0.1 outdoors gives 1
        /// × 0.8 × 0.45 = 0.36.
        /// </summary>
        private static void UpdateBacklight(float sx, float sy, float sz)
        {
            Vector3 forward = _cam.transform.forward;
            float facing = forward.x * sx + forward.y * sy + forward.z * sz;
            float toward = Math.Clamp((facing - 0.4f) / 0.55f, 0f, 1f);
            float low = sy < -0.05f ? 0f : Math.Clamp(1f - sy / 0.5f, 0f, 1f);
            _backlight = Mathf.MoveTowards(_backlight, toward * low * _outdoors * MaxBacklight, Time.unscaledDeltaTime * 0.8f);
        }

        /// <summary>
        /// Builds the grade that the two quads multiply the frame by, from the MapLight table, the
        /// night-darkness setting, the gains below and the indoor blend in GradeOf. It then applies
        /// the tornado tint and pulls the grade toward a readable range while the menu is open.
        /// </summary>
        private static void UpdateGrade(float sunHeight)
        {
            C look = At(MapLight, sunHeight);
            float dark = Mathf.Clamp01(Main.NightDarkness.Value);
            // The auto-daylight gain fades in from no effect at sy = -0.05 to full at sy = 0.2.
            // With _dayGain at 3 and sy = 0.075 that factor is 2. Backlight, rain or storm (up to
            // 35 %) and the green cast (up to 30 %) then reduce it, and Storm.Light raises it.
            float gain = (1f + (_dayGain - 1f) * Math.Clamp((sunHeight + 0.05f) / 0.25f, 0f, 1f))
                * (1f - _backlight) * (1f - 0.35f * Math.Max(Rain.Shown, Stormy) - 0.3f * Green)
                * (1f + Storm.Light);
            _grade = new C(
                GradeOf(look.R, dark, gain),
                GradeOf(look.G, dark, gain),
                GradeOf(look.B, dark, gain));
            // The tornado cast trims red and blue more than green, so the scene leans green.
            if (Green > 0f)
            {
                _grade = new C(
                    _grade.R * (1f - 0.12f * Green),
                    _grade.G * (1f - 0.02f * Green),
                    _grade.B * (1f - 0.08f * Green));
            }
            // The menu ease takes a quarter second to go fully in or out.
            _menuEase = Mathf.MoveTowards(_menuEase, MenuOpen() ? 1f : 0f, Time.unscaledDeltaTime * 4f);
            if (_menuEase > 0f)
                _grade = new C(Readable(_grade.R), Readable(_grade.G), Readable(_grade.B));
            // The grade quads blend as DstColor × Src + Src × DstColor, which is twice the quad
            // colour times the scene. SetGrade therefore writes half the grade, and one quad can
            // multiply the frame by up to 2. When any channel passes 2, the second quad applies
            // half of each channel past 2 on top, and 1 to the rest. A grade of 3 becomes 2 from
            // the first quad times 1.5 from the second, and the most the pair can reach is 4.
            SetGrade(_gradeA, _grade.R, _grade.G, _grade.B, 2f);
            bool needB = _grade.R > 2f || _grade.G > 2f || _grade.B > 2f;
            if (_gradeBRenderer.enabled != needB) _gradeBRenderer.enabled = needB;
            if (needB) SetGrade(_gradeB, Math.Max(_grade.R / 2f, 1f), Math.Max(_grade.G / 2f, 1f), Math.Max(_grade.B / 2f, 1f), 2f);
        }

        /// <summary>
        /// Pulls a grade toward 0.7–1.25 in proportion to _menuEase. With the menu fully open, a
        /// grade of 3 becomes 1.25 and 0.2 becomes 0.7, and values already inside the range are
        /// unchanged.
        /// </summary>
        private static float Readable(float grade) => grade + (Math.Clamp(grade, 0.7f, 1.25f) - grade) * _menuEase;

        /// <summary>Whether the pop-up menu is open, checked a few times a second.</summary>
        private static bool MenuOpen()
        {
            // Between checks the last answer is returned. The game's menu is read at most every
            // 0.1 s.
            if (Time.unscaledTime < _nextMenuLook) return _menuOpen;
            _nextMenuLook = Time.unscaledTime + 0.1f;
            // Any failure reading the rig or menu counts as the menu being closed.
            try
            {
                Il2CppSLZ.Bonelab.UIRig rig = Player.UIRig;
                Il2CppSLZ.Bonelab.PopUpMenuView menu = rig != null ? rig.popUpMenu : null;
                _menuOpen = menu != null && menu.m_IsActivated;
            }
            catch { _menuOpen = false; }
            return _menuOpen;
        }

        /// <summary>
        /// Turns a table value into one grade channel. The darkness setting blends between 1 (no
        /// change) and the linearised table value, the result is multiplied by the gain, and
        /// indoors only 30 % of the distance from 1 is kept. With 0.3 in the table, full darkness
        /// and a gain of 1, the raised value is 0.3^2.2 ≈ 0.071. That is kept outdoors but becomes
        /// about 0.72 fully indoors.
        /// </summary>
        private static float GradeOf(float look, float dark, float gain)
        {
            float raised = ((1f + (Linear(look) - 1f) * dark) * gain);
            float indoor = 1f + (raised - 1f) * IndoorGrade;
            return indoor + (raised - indoor) * _outdoors;
        }

        /// <summary>
        /// Clamps each channel to most and halves it, because the quad's blend doubles the colour.
        /// Shade then encodes the value, since in a linear project Unity converts a material colour
        /// from sRGB to linear before the shader sees it.
        /// </summary>
        private static void SetGrade(Material m, float r, float g, float b, float most)
        {
            m.SetColor("_BaseColor", new Color(Shade(Math.Min(r, most) * 0.5f), Shade(Math.Min(g, most) * 0.5f), Shade(Math.Min(b, most) * 0.5f), 1f));
        }

        /// <summary>
        /// The sRGB encoding curve, applied only in linear space. It is the inverse of the
        /// conversion Unity makes when a colour is set on a material.
        /// </summary>
        private static float Shade(float v)
            => IsLinear()
                ? (v <= 0.0031308f ? v * 12.92f : 1.055f * MathF.Pow(v, 1f / 2.4f) - 0.055f)
                : v;

        /// <summary>
        /// Whether the player is outside, by how many of five points round the head
        /// have open sky overhead.
        /// </summary>
        private static void MeasureOutdoors(Vector3 head)
        {
            // Counts which of five points see open sky: the spot above the head and spots 1.5 m to
            // each side along x and z.
            int sky = 0;
            for (int i = 0; i < 5; i++)
            {
                const float half = 1.5f;
                float x = i == 1 ? half : i == 2 ? -half : 0f;
                float z = i == 3 ? half : i == 4 ? -half : 0f;
                // The default mask clears only bit 2, Unity's Ignore Raycast layer, and triggers are
                // skipped. The rays start 0.35 m above the head so the player's own head collider
                // is not hit.
                if (!Physics.Raycast(new Vector3(head.x + x, head.y + 0.35f, head.z + z), Vector3.up, SkyCeiling, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) sky++;
            }
            // Moves at most 0.25 per measurement toward the open fraction, so going from fully
            // inside to fully outside takes four measurements, or two seconds. With three of five
            // rays open, the target is 0.6.
            _outdoors = Mathf.MoveTowards(_outdoors, sky / 5f, 0.25f);
        }

        /// <summary>
        /// Sets the auto-daylight target gain from the baked light probes at the head. The gain is
        /// 1 when the feature is off or probes have failed before.
        /// </summary>
        private static void MeasureLight(Vector3 head)
        {
            _wantGain = 1f;
            if (!Main.AutoDaylight.Value || _noProbes) return;
            try
            {
                // The probe reading is floored at 0.02 before dividing. A reading of 0.1 asks for
                // 0.35 / 0.1 = 3.5, and a reading of 0.5 asks for 0.7, which the clamp raises back
                // to 1.
                _wantGain = Math.Clamp(WantedDaylight / Math.Max(Probe(head), 0.02f), 1f, MaxDayGain);
            }
            catch (Exception e)
            {
                // After the first failure, probes are never read again this session, and the
                // warning is logged once.
                _noProbes = true;
                Main.Log.Warning($"Can't read the light here, so dark maps stay dark by day: {e.Message}");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float Probe(Vector3 at)
        {
            // The grade quad's renderer is passed as the probe anchor. Element [c, 0] is the
            // constant spherical-harmonic term for colour channel c.
            LightProbes.GetInterpolatedProbe(at, _gradeARenderer, out SphericalHarmonicsL2 sh);
            // Weights red, green and blue by 0.3, 0.59 and 0.11 for a luminance and floors it at
            // 0.
            return Math.Max(0f, 0.3f * sh[0, 0] + 0.59f * sh[1, 0] + 0.11f * sh[2, 0]);
        }

        /// <summary>
        /// Checked every MeasureEvery seconds, so fog the level turns back on later is switched off
        /// again. Only the fact that it was on is kept, for TurnOff.
        /// </summary>
        private static void KeepFogOff()
        {
            if (!RenderSettings.fog) return;
            _fogWasOn = true;
            RenderSettings.fog = false;
        }

        /// <summary>
        /// Hides the level's own sky: large renderers around the player whose name,
        /// material or shader says sky or dome.
        /// </summary>
        private static void HideDomes(Vector3 head)
        {
            // Scans every MeshRenderer in the loaded scenes, so this runs only on the two
            // scheduled checks.
            foreach (MeshRenderer renderer in Object.FindObjectsOfType<MeshRenderer>())
            {
                if (renderer == null || !renderer.enabled) continue;
                // Skips renderers whose half-diagonal is under 60 m. A box 70 m on each side has
                // extents of 35 and a squared length of 3675, so it qualifies.
                if (renderer.bounds.extents.sqrMagnitude < 3600f) continue;
                // A level sky must enclose the head. Large renderers off to one side are left
                // alone.
                if (!renderer.bounds.Contains(head)) continue;
                string n = renderer.name;
                // Skips this code's own parts, which are all named with this prefix.
                if (n.StartsWith("QuestDayNight", StringComparison.Ordinal)) continue;
                Material shared = renderer.sharedMaterial;
                // Hides the renderer if its object name, its material name or its shader name
                // contains sky or dome, with the shader checked only when the material exists.
                if (!IsSky(n) && (shared == null || (!IsSky(shared.name) && (shared.shader == null || !IsSky(shared.shader.name))))) continue;
                renderer.enabled = false;
                _hidden.Add(renderer);
            }
        }

        /// <summary>
        /// Case-insensitive substring test, so any name containing either word matches.
        /// </summary>
        private static bool IsSky(string s) => s.IndexOf("sky", StringComparison.OrdinalIgnoreCase) >= 0 || s.IndexOf("dome", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Rewrites the vertex colours of the dome, the lit cloud cap and the haze rings from the
        /// sun's height and direction and the weather. Each colour is divided by the current grade,
        /// so the grade quads multiply it back to the intended value.
        /// </summary>
        private static void Recolor(float sx, float sy, float sz)
        {
            C zenith = At(Zenith, sy);
            C horizon = At(HorizonToSun, sy);
            C away = At(HorizonAway, sy);
            C sun = At(SunColor, sy);
            C cloudAmbient = At(CloudAmbient, sy);
            // Sun-side glow strength. It is 0 below -0.2, 1 up to sy = 0.15, and falls off above
            // that to 0.3 once sy reaches 0.85.
            float sunGlow = sy < -0.2f ? 0f : Math.Clamp(1.15f - sy, 0.3f, 1f);
            float weather = Math.Max(Rain.Shown, 0.8f * Stormy);
            // Rain or storm dims the sky by up to 45 %. Stormy counts at 80 %, so a storm without
            // rain dims by up to 36 %.
            float dimming = 1f - 0.45f * weather;

            for (int i = 0; i < _colors.Length; i++)
            {
                // Unit direction of this dome vertex, stored by Dome in the same order as _colors.
                float dx = _dirs[i * 3], dy = _dirs[i * 3 + 1], dz = _dirs[i * 3 + 2];
                float toward = dx * sx + dy * sy + dz * sz;
                // Maps the sun dot product from -1..1 to 0..1 and squares it. A direction 90° from
                // the sun gets 0.25 of the sun-side horizon colour, and one facing it gets all of
                // it.
                float facing = (toward + 1f) * 0.5f;
                facing *= facing;
                float r = away.R + (horizon.R - away.R) * facing;
                float g = away.G + (horizon.G - away.G) * facing;
                float b = away.B + (horizon.B - away.B) * facing;

                // Power 0.45 lets the zenith colour take over quickly above the horizon. At dy =
                // 0.2 the band is about 0.48, and below the horizon it is 0.
                float band = dy > 0 ? MathF.Pow(dy, 0.45f) : 0f;
                r += (zenith.R - r) * band;
                g += (zenith.G - g) * band;
                b += (zenith.B - b) * band;
                if (dy < 0f)
                {
                    // Darkens below the horizon. At dy = -0.1 the factor is 0.35 + 0.65 × 0.4 =
                    // 0.61, and from about dy = -0.17 down it stays at 0.35.
                    float ground = 0.35f + 0.65f * Math.Clamp(1f + dy * 6f, 0f, 1f);
                    r *= ground;
                    g *= ground;
                    b *= ground;
                }
                if (toward > 0f)
                {
                    // Cubic falloff gives a tight glow round the sun. It is 0.22 of the sun colour
                    // looking straight at it and about 0.03 at 60° away, and weather removes it.
                    float flare = 0.22f * toward * toward * toward * sunGlow * (1f - weather);
                    r += sun.R * flare;
                    g += sun.G * flare;
                    b += sun.B * flare;
                }
                if (weather > 0f)
                {
                    // In weather, each channel moves up to 75 % of the way to the grey average,
                    // then the dimming applies.
                    float luma = (r + g + b) * (1f / 3f);
                    float grey = weather * 0.75f;
                    r = (r + (luma - r) * grey) * dimming;
                    g = (g + (luma - g) * grey) * dimming;
                    b = (b + (luma - b) * grey) * dimming;
                }
                if (Stormy > 0f)
                {
                    // Storm adds a bright band centred just above the horizon at dy = 0.03, up to
                    // 2.1 times at full storm and Gaussian in height. It darkens the upper sky by
                    // up to 30 % from dy = 1/3 upward, and the green cast shifts the mix.
                    float d = dy - 0.03f;
                    float shaft = 1f + 1.1f * Stormy * MathF.Exp(-d * d / 0.0025f);
                    float dark = 1f - 0.3f * Stormy * Math.Clamp(dy * 3f, 0f, 1f);
                    r *= dark * shaft * (1f - 0.35f * Green);
                    g *= dark * shaft * (1f + 0.05f * Green);
                    b *= dark * shaft * (1f - 0.12f * Green);
                }
                // Divides out the grade the quads will apply, floored at 0.02 so a near-black
                // grade cannot blow up the division. A linear 0.2 under a grade of 0.5 is stored
                // as 0.4, and anything over 1 clips.
                _colors[i].r = ToByte(Linear(r) / Math.Max(_grade.R, 0.02f));
                _colors[i].g = ToByte(Linear(g) / Math.Max(_grade.G, 0.02f));
                _colors[i].b = ToByte(Linear(b) / Math.Max(_grade.B, 0.02f));
                _colors[i].a = 255;
            }
            // Hands the mesh a fresh interop copy of the managed array on every recolour.
            _domeMesh.colors32 = new Il2CppStructArray<Color32>(_colors);

            // The lit cap is only recoloured while the cloud layers are shown.
            if (CloudsShown)
            {
                for (int i = 0; i < _litColors.Length; i++)
                {
                    float against = _capDirs[i * 3] * sx + _capDirs[i * 3 + 1] * sy + _capDirs[i * 3 + 2] * sz;
                    // Sunlight on the cloud underside, made of a broad linear term, a fourth-power
                    // term and a sharp sixteenth-power term near the sun. Straight toward the sun
                    // it reaches 0.15 + 0.55 + 0.9 = 1.6 × sunGlow. Weather takes up to 85 % of
                    // it.
                    float lit = against > 0 ? (0.15f * against + 0.55f * against * against * against * against + 0.9f * MathF.Pow(against, 16f)) * sunGlow * (1f - 0.85f * weather) : 0f;
                    // The cap's horizon fade. It is multiplied in because this layer is drawn
                    // additively, so the fade makes its edges vanish.
                    float edge = _capFade[i];
                    _litColors[i].r = ToByte(Linear(cloudAmbient.R * dimming + sun.R * lit) * edge / Math.Max(_grade.R, 0.02f));
                    _litColors[i].g = ToByte(Linear(cloudAmbient.G * dimming + sun.G * lit) * edge / Math.Max(_grade.G, 0.02f));
                    _litColors[i].b = ToByte(Linear(cloudAmbient.B * dimming + sun.B * lit) * edge / Math.Max(_grade.B, 0.02f));
                    _litColors[i].a = 255;
                }
                _litMesh.colors32 = new Il2CppStructArray<Color32>(_litColors);
            }

            // Horizontal sun direction, normalised for the flat haze rings. When the sun is almost
            // straight up or down, it falls back to +x.
            float hsx = MathF.Sqrt(sx * sx + sz * sz);
            float hnx = hsx > 0.001f ? sx / hsx : 1f, hnz = hsx > 0.001f ? sz / hsx : 0f;
            for (int i = 0; i < _hazeColors.Length; i++)
            {
                // Horizontal facing, worked out like the dome's: the dot product mapped to 0..1
                // and squared.
                float toward = (_hazeDirs[i * 3] * hnx + _hazeDirs[i * 3 + 1] * hnz + 1f) * 0.5f;
                toward *= toward;
                // The third stored value is only non-zero on each ring's eye-level row, so the
                // haze is a band that fades above and below. Scaling by _outdoors removes it
                // indoors.
                float fade = _hazeDirs[i * 3 + 2] * _outdoors;
                _hazeColors[i].r = ToByte(Linear(away.R + (horizon.R - away.R) * toward) * fade / Math.Max(_grade.R, 0.02f));
                _hazeColors[i].g = ToByte(Linear(away.G + (horizon.G - away.G) * toward) * fade / Math.Max(_grade.G, 0.02f));
                _hazeColors[i].b = ToByte(Linear(away.B + (horizon.B - away.B) * toward) * fade / Math.Max(_grade.B, 0.02f));
                _hazeColors[i].a = 255;
            }
            _hazeMesh.colors32 = new Il2CppStructArray<Color32>(_hazeColors);
        }

        /// <summary>
        /// Clamps to 0..1 and rounds to the nearest byte. 0.5 gives 128.
        /// </summary>
        private static byte ToByte(float v) => (byte)(Math.Clamp(v, 0f, 1f) * 255f + 0.5f);

        // ------------------------------------------------------------------ bodies

        private static void UpdateLights(float sx, float sy, float sz)
        {
            Vector3 toSun = new Vector3(sx, sy, sz);
            // The sun disc stays up until the sun is 0.14 below the horizon, then hides.
            _sun.gameObject.SetActive(sy > -0.14f);
            if (sy > -0.14f)
            {
                // Sits at 0.99 of the root's radius, inside the dome at 1, and faces outward along
                // the sun line.
                _sun.localPosition = toSun * 0.99f;
                _sun.localRotation = Quaternion.LookRotation(toSun);
                C colour = At(SunColor, sy);
                float sunDim = 1f - 0.92f * Rain.Shown;
                // Rain dims the disc by up to 92 %. Over divides out only part of the grade, so a
                // graded scene still brightens or dims the sun a little.
                _sunMat.SetColor("_BaseColor", new Color(Over(colour.R * sunDim, _grade.R), Over(colour.G * sunDim, _grade.G), Over(colour.B * sunDim, _grade.B), 1f));
            }
            // The moon is roughly opposite the sun, nudged 0.12 up and 0.18 toward +z and
            // renormalised, so it does not sit exactly at the antipode.
            Vector3 toMoon = new Vector3(-sx, -sy + 0.12f, -sz + 0.18f).normalized;
            // Moon and stars are 0 while the sun is at 0.02 or higher and full once it is at -0.18
            // or lower.
            float moonUp = Math.Clamp((-sy + 0.02f) / 0.2f, 0f, 1f);
            bool showMoon = moonUp > 0.01f && toMoon.y > -0.1f;
            _moon.gameObject.SetActive(showMoon);
            if (showMoon)
            {
                _moon.localPosition = toMoon * 0.988f;
                _moon.localRotation = Quaternion.LookRotation(toMoon);
                float moonLight = 0.85f * moonUp * (1f - 0.9f * Rain.Shown);
                _moonMat.SetColor("_BaseColor", new Color(Over(moonLight, _grade.R), Over(moonLight, _grade.G), Over(moonLight * 0.95f, _grade.B), 1f));
            }
            bool showStars = moonUp > 0.01f;
            if (_starRenderer.enabled != showStars) _starRenderer.enabled = showStars;
            if (showStars)
            {
                // Turns the star field 15° per hour about a tilted axis, one full turn per 24-hour
                // day.
                _stars.localRotation = Quaternion.AngleAxis(Now.Hour * 15f, new Vector3(0.38f, 0.92f, 0f));
                float nightSky = moonUp * (1f - Rain.Shown);
                _starMat.SetColor("_BaseColor", new Color(Over(nightSky, _grade.R), Over(nightSky, _grade.G), Over(nightSky, _grade.B), 1f));
            }
        }

        /// <summary>
        /// Divides by the square root of the grade rather than the grade, so the quads' grade still
        /// shows through at half strength in log terms. Under a grade of 4 a value is halved, then
        /// multiplied by 4, for a net doubling. The 0.05 floor bounds the division.
        /// </summary>
        private static float Over(float v, float grade) => Math.Clamp(v / Math.Max(MathF.Sqrt(grade), 0.05f), 0f, 1f);

        /// <summary>The deck shows with clouds on, and rain or a storm force it.</summary>
        private static bool CloudsShown => Now.Clouds || Now.Rain > 0f || Stormy > 0.01f;

        /// <summary>
        /// Shows, scrolls and colours the three cloud layers and the storm scud, and re-bakes the
        /// deck texture when the cloud amount or storminess has moved enough.
        /// </summary>
        private static void UpdateClouds(float sy)
        {
            bool showClouds = CloudsShown;
            // The three layers are always toggled together, so _lit's state stands for all of
            // them.
            if (_lit.enabled != showClouds)
            {
                _lit.enabled = showClouds;
                _shade.enabled = showClouds;
                _cirrus.enabled = showClouds;
            }
            if (!showClouds) return;
            float amount = Mathf.Clamp(Now.CloudAmount, 0.1f, 1f);
            // Any rain forces a near-overcast deck of at least 0.85.
            if (Now.Rain > 0f) amount = Math.Max(amount, 0.85f);
            // Re-baking rewrites all 65,536 pixels and their mipmaps, so the amount triggers a
            // bake on any real change, but storminess only after it drifts 0.15.
            if (Math.Abs(amount - _bakedAmount) > 0.001f
                || Math.Abs(Stormy - _bakedStorm) > 0.15f)
                BakeClouds(amount, Stormy);
            // The modulo keeps the offset in 0..1. The texture repeats, so wrapping causes no
            // jump.
            _cloudSlide = (_cloudSlide + Time.deltaTime * CloudSpeed * (1f + 5f * Stormy)) % 1f;
            _cirrusSlide = (_cirrusSlide + Time.deltaTime * CirrusSpeed) % 1f;
            // The y offset moves at 0.6 of the x rate, so the deck drifts diagonally.
            Vector2 slide = new Vector2(_cloudSlide, _cloudSlide * 0.6f);
            _litMat.SetTextureOffset("_BaseMap", slide);
            _shadeMat.SetTextureOffset("_BaseMap", slide);
            _cirrusMat.SetTextureOffset("_BaseMap", new Vector2(_cirrusSlide, 0f));

            C cloudShade = At(CloudShade, sy);
            C sun = At(SunColor, sy);
            C cloudAmbient = At(CloudAmbient, sy);
            // The shade layer subtracts more in rain and storm. Full rain and storm give 1 + 0.7 +
            // 1.1 = 2.8, and a full lightning flash cuts that to 30 %. Each channel is capped at
            // 1.
            float adjust = 1f + 0.7f * Rain.Shown + 1.1f * Stormy;
            adjust *= 1f - 0.7f * Storm.Flash;
            // Cirrus brightness is half of the cloud ambient plus sunlight, cut by up to 70 % in
            // weather, and passed through Over for the grade.
            float daylight = 0.5f * (1f - 0.7f * Math.Max(Rain.Shown, Stormy));
            _shadeMat.SetColor("_BaseColor", new Color(Math.Min(cloudShade.R * adjust, 1f), Math.Min(cloudShade.G * adjust, 1f), Math.Min(cloudShade.B * adjust, 1f), 1f));
            _cirrusMat.SetColor("_BaseColor", new Color(Over((cloudAmbient.R + sun.R) * daylight, _grade.R), Over((cloudAmbient.G + sun.G) * daylight, _grade.G), Over((cloudAmbient.B + sun.B) * daylight, _grade.B), 1f));
            bool stormy = Stormy > 0.02f;
            // Scud appears once Stormy passes 0.02 and moves 14 times as fast as the deck.
            if (_scudOn != stormy) { _scudOn = stormy; _scud.enabled = stormy; }
            if (stormy)
            {
                _scudSlide = (_scudSlide + Time.deltaTime * CloudSpeed * 14f) % 1f;
                Vector2 offset = default;
                offset.x = _scudSlide; offset.y = _scudSlide * 0.3f;
                _scudMat.SetTextureOffset("_BaseMap", offset);
                // Scud darkness follows storminess, and a flash reduces it by up to 70 %.
                float scudLight = 0.55f * Stormy * (1f - 0.7f * Storm.Flash);
                _scudMat.SetColor("_BaseColor", Engine.Rgba(scudLight, scudLight, scudLight * 0.95f, 1f));
            }
        }

        // --- the storm ---

        /// <summary>
        /// Settles how stormy the sky is and the wind for the whole scene, once a frame.
        /// </summary>
        private static void Weather(float rain, float dt)
        {
            // Target storminess is the largest of rain (0.55 at any rain, up to 1 at full rain),
            // thunder (0.8) and a tornado (1).
            float stormy = Math.Max(Math.Max(rain > 0f ? 0.55f + 0.45f * rain : 0f, Now.Thunder ? 0.8f : 0f), Now.Tornado ? 1f : 0f);
            // Stormy and Green both step toward their targets by dt / 6 each frame.
            Stormy = Engine.Toward(Stormy, stormy, dt / 6f);
            Green = Engine.Toward(Green, Now.Tornado ? 1f : 0f, dt / 6f);
            float t = Time.time;
            // Gust factor from two slow sines at different rates. It moves between 0.3 and 1 and
            // repeats only rarely.
            float slack = 0.65f + 0.35f * MathF.Sin(t * 0.9f) * MathF.Sin(t * 0.37f + 1f);
            // Base wind speed is 0.6 in calm air, plus up to 3.5 for storm and 3 for a tornado,
            // times the gust factor.
            float speed = (0.6f + 3.5f * Stormy + 3f * Green) * slack;
            // Wind heading starts at 2 rad and turns 0.01 rad per second of game time. The wind is
            // always horizontal.
            float heading = 2f + t * 0.01f;
            WindNow = new System.Numerics.Vector3(MathF.Cos(heading) * speed, 0f, MathF.Sin(heading) * speed);
        }

        private static void UpdateCurtains(float light, float dt)
        {
            // Curtains follow rain, or 60 % of storminess when there is no rain.
            float amount = Math.Max(Rain.Shown, 0.6f * Stormy);
            bool on = amount > 0.01f;
            if (_curtainsOn != on)
            {
                _curtainsOn = on;
                _curtains.enabled = on;
            }
            if (!on) return;
            // Scrolls the streak texture vertically at 0.35 per second and drifts it sideways with
            // game time.
            _curtainSlide = (_curtainSlide + dt * 0.35f) % 1f;
            Vector2 offset = default;
            offset.x = Time.time * 0.004f % 1f;
            offset.y = _curtainSlide;
            _curtainMat.SetTextureOffset("_BaseMap", offset);
            // Curtain brightness follows daylight but never drops below the value for 0.3
            // daylight. Their opacity is 75 % of the amount.
            float level = 0.42f * Math.Max(light, 0.3f);
            _curtainMat.SetColor("_BaseColor", Engine.Rgba(level * 0.95f, level, level * 1.05f, 0.75f * amount));
        }

        /// <summary>Whether anything but the player's own body stands between him and the sun.</summary>
        private static void UpdateSunSight(Vector3 head, float sx, float sy, float sz)
        {
            // With the sun more than 0.05 below the horizon, the sun counts as hidden at once,
            // with no easing.
            if (sy <= -0.05f)
            {
                _sunSeen = 0f;
                return;
            }
            if (Time.unscaledTime >= _nextSunSight)
            {
                _nextSunSight = Time.unscaledTime + SunSightEvery;
                Vector3 toSun = new Vector3(sx, sy, sz);
                RigManager rig = Player.RigManager;
                bool clear = true;
                // The ray starts 0.3 m toward the sun and reaches 1000 m. RaycastAll returns hits
                // in no set order, so the first hit on anything outside the player's rig marks the
                // sun as blocked.
                foreach (RaycastHit hit in Physics.RaycastAll(head + toSun * 0.3f, toSun, 1000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider == null) continue;
                    if (rig != null && hit.collider.transform.IsChildOf(rig.transform)) continue;
                    clear = false;
                    break;
                }
                _sunWanted = clear ? 1f : 0f;
            }
            // Eases at 5 per second, so a blocked sun fades out over 0.2 s and hides flicker
            // between casts.
            _sunSeen = Mathf.MoveTowards(_sunSeen, _sunWanted, Time.unscaledDeltaTime * 5f);
        }

        /// <summary>
        /// Shows the two fans of sun beams when the sun is low to moderate, the sky has some cloud
        /// and there is no rain or storm. It turns the fans to the sun only when the sun has moved,
        /// and cross-fades their brightness slowly.
        /// </summary>
        private static void UpdateBeams(float sx, float sy, float sz)
        {
            // Broken cloud is only counted when the clouds setting is on.
            float cloud = Now.Clouds ? Mathf.Clamp01(Now.CloudAmount) : 0f;
            float broken = Engine.Smooth(0.1f, 0.45f, cloud) * (1f - Engine.Smooth(0.75f, 1f, cloud));
            // Beam strength fades in from sy = -0.04 to 0.06 and is 0.2 with a high sun, rising to
            // 1 at the horizon. A blocked sun leaves 30 %, clear sky leaves 25 % of the cloud
            // factor, and rain or storm can remove it.
            float shafts = Main.Flare.Value && sy > -0.04f
                ? Mathf.Clamp(Main.FlareStrength.Value, 0.25f, 3f) * Math.Clamp((sy + 0.04f) / 0.1f, 0f, 1f)
                * (0.2f + 0.8f * Math.Clamp(1f - sy / 0.5f, 0f, 1f)) * (0.3f + 0.7f * _sunSeen)
                * (0.25f + 0.75f * broken) * (1f - Math.Max(Rain.Shown, Stormy))
                : 0f;
            bool on = shafts > 0.01f;
            if (_beamsOn != on)
            {
                _beamsOn = on;
                _beams.gameObject.SetActive(on);
                _beams2.gameObject.SetActive(on);
            }
            if (!on) return;
            System.Numerics.Vector3 sun = new System.Numerics.Vector3(sx, sy, sz);
            // Re-orients only when the sun direction has actually moved, to within a dot product
            // of 0.999999.
            if (System.Numerics.Vector3.Dot(sun, _beamSun) < 0.999999f)
            {
                _beamSun = sun;
                // Near straight up or down, the sun line is almost parallel to world up, so +z is
                // used as the up hint to keep the rotation defined.
                Quaternion turn = Engine.Look(sun, MathF.Abs(sy) < 0.98f ? System.Numerics.Vector3.UnitY : System.Numerics.Vector3.UnitZ);
                _beams.localRotation = turn;
                _beams2.localRotation = turn;
            }

            // A slow sine with a period of about 126 s cross-fades the fans. When wax is 0 the
            // first fan is at 0.2 and the second at 1, and when wax is 1 it is the other way
            // round.
            float wax = 0.5f + 0.5f * MathF.Sin(Time.time * 0.05f);
            float first = 0.2f + 0.8f * wax, second = 1f - 0.8f * wax;
            float strength = 0.12f * shafts;
            C sunColour = At(SunColor, sy);
            _beamMat.SetColor("_BaseColor", Engine.Rgba(Over(sunColour.R * strength * first, _grade.R), Over(sunColour.G * strength * first, _grade.G), Over(sunColour.B * strength * first, _grade.B), 1f));
            _beamMat2.SetColor("_BaseColor", Engine.Rgba(Over(sunColour.R * strength * second, _grade.R), Over(sunColour.G * strength * second, _grade.G), Over(sunColour.B * strength * second, _grade.B), 1f));
        }

        /// <summary>
        /// A fan of eighteen tapering shafts hanging down from the sun's direction,
        /// built in the sun's own frame.
        /// </summary>
        private static Mesh BeamMesh(int seed)
        {
            // Five columns across each shaft. The outer weights of 0 make each shaft fade to
            // nothing at its sides.
            float[] across = { -1f, -0.45f, 0f, 0.45f, 1f };
            float[] weights = { 0f, 0.62f, 1f, 0.62f, 0f };
            List<Vector3> verts = new List<Vector3>();
            List<Color32> cols = new List<Color32>();
            List<int> tris = new List<int>();
            // Each seed always gives the same fan, so the two fans differ from each other but not
            // between runs.
            Random rng = new Random(seed);
            float R() => (float)rng.NextDouble();
            for (int beam = 0; beam < 18; beam++)
            {
                // Each shaft leans up to 1.3 rad either side of straight down from the sun.
                float angle = (R() * 2f - 1f) * 1.3f;
                float length = 0.6f + 1f * R();
                float startWidth = 0.004f + 0.008f * R();
                float endWidth = 0.06f + 0.11f * R();
                float brightness = 0.35f + 0.5f * R();
                // Shafts lie in the xy plane of the sun's frame around +z, which Engine.Look in
                // UpdateBeams points at the sun.
                System.Numerics.Vector3 down = new System.Numerics.Vector3(MathF.Sin(angle), -MathF.Cos(angle), 0f);
                System.Numerics.Vector3 side = new System.Numerics.Vector3(-down.Y, down.X, 0f);
                int first = verts.Count;
                for (int step = 0; step <= 10; step++)
                {
                    float t = step / 10f;
                    float reach = 0.02f + length * t;
                    // Width grows along the shaft and also with reach squared, so the far ends
                    // spread noticeably.
                    float width = (startWidth + (endWidth - startWidth) * t) * (1f + reach * reach);
                    // Brightness ramps in over the first 15 % of the length and falls off toward
                    // the tip as (1 - t)^1.5.
                    float light = Engine.Smooth(0f, 0.15f, t) * MathF.Pow(1f - t, 1.5f) * brightness;
                    System.Numerics.Vector3 centre = System.Numerics.Vector3.UnitZ + down * reach;
                    for (int k = 0; k < 5; k++)
                    {
                        // Every vertex is pushed onto a sphere of radius 0.985, just inside the
                        // dome.
                        verts.Add(Engine.U(System.Numerics.Vector3.Normalize(centre + side * (width * across[k])) * 0.985f));
                        Color32 colour = default;
                        colour.rgba = Engine.Grey((int)(Math.Clamp(light * weights[k], 0f, 1f) * 255f));
                        cols.Add(colour);
                    }
                }
                // Joins each of the 10 steps to the next with 4 quads across the 5 columns. Each
                // shaft has 11 × 5 = 55 vertices, so the fan has 990.
                for (int step = 0; step < 10; step++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        int index = first + step * 5 + k;
                        int next = index + 5;
                        tris.Add(index); tris.Add(next); tris.Add(index + 1);
                        tris.Add(index + 1); tris.Add(next); tris.Add(next + 1);
                    }
                }
            }
            // The UV array is all zeros, so the white texture samples evenly everywhere.
            return NewMesh("Beams", verts.ToArray(), cols.ToArray(), new Vector2[verts.Count], tris.ToArray(), 4f);
        }

        /// <summary>Brightens the cloud deck and the dome with a lightning flash.</summary>
        private static void LightningGlow()
        {
            float flash = Storm.Flash;
            // Returns early only if there is no flash now and none was drawn last frame. The frame
            // after a flash ends still runs once, which writes the colours back to about white.
            if (flash <= 0.003f && _flashShown <= 0f) return;
            _flashShown = flash > 0.003f ? flash : 0f;
            // Tints above 1 over-brighten the lit deck and the dome during a flash, most strongly
            // in blue.
            _litMat.SetColor("_BaseColor", Engine.Rgba(1f + 2.6f * flash, 1f + 1.9f * flash, 1f + 3.4f * flash, 1f));
            _domeMat.SetColor("_BaseColor", Engine.Rgba(1f + 1f * flash, 1f + 0.7f * flash, 1f + 1.5f * flash, 1f));
        }

        // ------------------------------------------------------------------ the flare

        private static void UpdateFlare(float sx, float sy, float sz)
        {
            float wanted = 0f;
            if (Main.Flare.Value && sy > -0.05f)
            {
                Vector3 forward = _cam.transform.forward;
                // Facing is 0 when the view is 0.55 off the sun line by dot product and 1 at 0.97.
                // The next line applies smoothstep, f² (3 - 2f), to it.
                float facing = Math.Clamp((forward.x * sx + forward.y * sy + forward.z * sz - 0.55f) / 0.42f, 0f, 1f);
                // The flare also needs the sun unblocked and fades in from sy = -0.05 to 0.05.
                wanted = _sunSeen * facing * facing * (3f - 2f * facing) * Math.Clamp((sy + 0.05f) / 0.1f, 0f, 1f);
            }
            // Eases at 4 per second, so the flare takes a quarter second to appear or vanish.
            _flareShown = Mathf.MoveTowards(_flareShown, wanted, Time.unscaledDeltaTime * 4f);
            float strength = _flareShown * Mathf.Clamp(Main.FlareStrength.Value, 0.25f, 3f);
            // Sun direction in camera space. A z above 0.05 means it is in front of the camera,
            // and the flare is hidden otherwise.
            Vector3 local = _cam.transform.InverseTransformDirection(new Vector3(sx, sy, sz));
            bool show = strength > 0.01f && local.z > 0.05f;
            if (_flareRoot.activeSelf != show) _flareRoot.SetActive(show);
            if (!show) return;
            // The flare is pushed to 45 % of the far clip, kept within 3–400 m, and scaled so it
            // looks the same size as at FlareDepth.
            float depth = Mathf.Clamp(_cam.farClipPlane * 0.45f, 3f, 400f);
            _flareRoot.transform.localPosition = new Vector3(0f, 0f, depth);
            _flareRoot.transform.localScale = Vector3.one * (depth / FlareDepth);
            // Projects the sun onto the flare plane at FlareDepth. A sun 10° right of centre gives
            // x ≈ 0.176 × 1.2 ≈ 0.21.
            float x = local.x / local.z * FlareDepth;
            float y = local.y / local.z * FlareDepth;
            _burst.localPosition = new Vector3(x, y, 0f);
            _burstMat.SetColor("_BaseColor", new Color(strength, strength, strength, 1f));
            for (int n = 0; n < Elements.Length; n++)
            {
                (float along, float aside, float size, Look look, Color colour) = Elements[n];
                // along places an element on the line through the screen centre and the sun: 1 is
                // on the sun, 0 is the centre and negative is the far side. aside is the same
                // distance turned 90°.
                _parts[n].localPosition = new Vector3(x * along - y * aside, y * along + x * aside, 0f);
                if (look == Look.Streak)
                    _parts[n].localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(y, x) * Mathf.Rad2Deg);
                _partMats[n].SetColor("_BaseColor", new Color(colour.r * strength, colour.g * strength, colour.b * strength, 1f));
            }
        }

        private static void BuildFlare()
        {
            // Meshes and materials already made are reused when the view is rebuilt for a new
            // camera. Only the transforms are new.
            if (_burstMesh is null) _burstMesh = BurstMesh();
            if (_circleMesh is null)
                _circleMesh = Radial("Circle", null, (0f, Grey(0.55f)), (0.7f, Grey(0.6f)), (0.9f, Grey(0.85f)), (0.97f, Grey(0.5f)), (1f, Color.black));
            if (_glowMesh is null)
                _glowMesh = Radial("Glow", null, (0f, Color.white), (0.2f, Grey(0.55f)), (0.45f, Grey(0.2f)), (0.7f, Grey(0.05f)), (1f, Color.black));
            _flareRoot = new GameObject("QuestDayNight_Flare");
            _flareRoot.transform.SetParent(_view.transform, false);
            // Starting depth only. UpdateFlare sets the real depth and scale each frame it is
            // shown.
            _flareRoot.transform.localPosition = new Vector3(0f, 0f, FlareDepth);
            _parts = new Transform[Elements.Length];
            for (int i = 0; i < Elements.Length; i++)
            {
                (float, float, float, Look, Color) element = Elements[i];
                // Queue 4102 draws after both grade quads at 4000 and 4001, so the flare is added
                // on top of the graded frame.
                if (_partMats[i] is null)
                    _partMats[i] = Blended(BlendMode.One, BlendMode.One, 4102, Texture2D.whiteTexture);
                _parts[i] = Part(_flareRoot.transform, element.Item4 == Look.Circle ? _circleMesh : _glowMesh, _partMats[i]).transform;
                float size = element.Item3 * FlareDepth;
                // A streak keeps its size in length but is made StreakWidth thin.
                _parts[i].localScale = element.Item4 == Look.Streak ? new Vector3(size, StreakWidth * FlareDepth, 1f) : new Vector3(size, size, 1f);
            }
            if (_burstMat is null)
                _burstMat = Blended(BlendMode.One, BlendMode.One, 4102, Texture2D.whiteTexture);
            _burst = Part(_flareRoot.transform, _burstMesh, _burstMat).transform;
            _burst.localScale = new Vector3(BurstSize * FlareDepth, BurstSize * FlareDepth, 1f);
            // Starts hidden. UpdateFlare turns it on only when the flare is strong enough and in
            // front.
            _flareRoot.SetActive(false);
        }

        private static Color Grey(float v) => new Color(v, v, v, 1f);

        /// <summary>
        /// Builds the starburst at the sun's position as a graded glow disc plus 46 thin rays. A
        /// fixed seed gives the same burst on every run.
        /// </summary>
        private static Mesh BurstMesh()
        {
            List<(Vector3, Color)> rays = new List<(Vector3, Color)>();
            Random rng = new Random(4127);
            float R() => (float)rng.NextDouble();
            for (int ray = 0; ray < 46; ray++)
            {
                float angle = R() * 6.2832f;
                // R() × R() favours short rays. Lengths run from 0.22 to 1.
                float length = 0.22f + 0.78f * R() * R();
                float width = 0.006f + 0.012f * R();
                // Longer rays are dimmer, losing up to 40 % at full length.
                float light = (0.5f + 0.5f * R()) * (1f - length * 0.4f);
                float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
                Color core = new Color(1f * light, 0.62f * light, 0.22f * light, 1f);
                Color mid = new Color(core.r * 0.5f, core.g * 0.5f, core.b * 0.5f, 1f);
                float mx = cos * length * 0.3f, my = sin * length * 0.3f;
                Vector3 centre = new Vector3(0f, 0f, 0f);
                Vector3 middle = new Vector3(mx, my, 0f);
                Vector3 tip = new Vector3(cos * length, sin * length, 0f);
                Vector3 left = new Vector3(mx - sin * width, my + cos * width, 0f);
                Vector3 right = new Vector3(mx + sin * width, my - cos * width, 0f);
                // Each ray is four triangles of three loose vertices. The two inner triangles run
                // from the centre to the sides at 30 % of the length, and the two outer triangles
                // taper to the tip, with the edges black so the ray fades.
                rays.Add((centre, core)); rays.Add((left, Color.black)); rays.Add((middle, mid));
                rays.Add((centre, core)); rays.Add((middle, mid)); rays.Add((right, Color.black));
                rays.Add((middle, mid)); rays.Add((left, Color.black)); rays.Add((tip, Color.black));
                rays.Add((middle, mid)); rays.Add((tip, Color.black)); rays.Add((right, Color.black));
            }
            return Radial("Burst", rays,
                (0f, new Color(1f, 0.98f, 0.85f)),
                (0.06f, new Color(1f, 0.95f, 0.7f)),
                (0.1f, new Color(1f, 0.72f, 0.3f)),
                (0.16f, new Color(0.85f, 0.42f, 0.1f)),
                (0.3f, new Color(0.45f, 0.19f, 0.04f)),
                (0.55f, new Color(0.18f, 0.07f, 0.015f)),
                (0.8f, new Color(0.05f, 0.018f, 0.004f)),
                (1f, Color.black));
        }

        /// <summary>Rings of colour round a centre, plus any loose triangles given.</summary>
        private static Mesh Radial(string name, List<(Vector3, Color)> extra, params (float, Color)[] rings)
        {
            // Each ring is 32 vertices. Rings must be given from the centre outward, and the first
            // can have radius 0.
            const int segments = 32;
            List<Vector3> verts = new List<Vector3>();
            List<Color> cols = new List<Color>();
            List<int> tris = new List<int>();
            for (int r = 0; r < rings.Length; r++)
            {
                for (int i = 0; i < segments; i++)
                {
                    float a = i * MathF.PI * 2f / segments;
                    float radius = rings[r].Item1;
                    verts.Add(new Vector3(MathF.Cos(a) * radius, MathF.Sin(a) * radius, 0f));
                    cols.Add(rings[r].Item2);
                }
            }
            // Joins ring r to ring r + 1 with two triangles per segment. The modulo closes the
            // circle, so there is no seam vertex.
            for (int r = 0; r + 1 < rings.Length; r++)
            {
                for (int i = 0; i < segments; i++)
                {
                    int next = (i + 1) % segments;
                    int inner = r * segments + i;
                    int innerNext = r * segments + next;
                    int outer = inner + segments;
                    int outerNext = innerNext + segments;
                    tris.Add(inner); tris.Add(outerNext); tris.Add(innerNext);
                    tris.Add(inner); tris.Add(outer); tris.Add(outerNext);
                }
            }
            // Extra points become their own vertices, and every three in a row form a triangle, so
            // the list must hold a multiple of three.
            if (extra != null)
            {
                foreach ((Vector3 point, Color colour) in extra)
                {
                    tris.Add(verts.Count);
                    verts.Add(point);
                    cols.Add(colour);
                }
            }
            Mesh m = new Mesh();
            m.name = "QuestDayNight_" + name;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.vertices = verts.ToArray();
            m.colors = cols.ToArray();
            m.uv = new Vector2[verts.Count];
            m.triangles = tris.ToArray();
            // Unlike NewMesh, the bounds are taken from the actual vertices.
            m.RecalculateBounds();
            m.RecalculateNormals();
            return m;
        }

        // ------------------------------------------------------------------ the floor

        /// <summary>
        /// Keeps the safety floor the configured size and pushes the far clip out
        /// far enough to see it.
        /// </summary>
        private static void UpdateSandbox(Vector3 head)
        {
            float radius = Math.Min(Main.SandboxRadius.Value, MaxFloor);
            // A radius of 0 or less turns the floor off.
            if (radius <= 0)
            {
                if (_sandbox != null && _sandbox.activeSelf) _sandbox.SetActive(false);
                return;
            }
            // The floor waits for _sandboxAfter after a level load. If BuildSandbox finds no
            // ground below the head it returns false, and the build is tried again next frame.
            if (_sandbox == null && (Time.unscaledTime < _sandboxAfter || !BuildSandbox(head))) return;
            if (!_sandbox.activeSelf) _sandbox.SetActive(true);
            // The far clip only ever goes up, to 1.25 × the radius and at most MaxFar. A 400 m
            // floor asks for 500 m.
            float far = Math.Min(radius * 1.25f, MaxFar);
            if (_cam.farClipPlane < far) _cam.farClipPlane = far;
            // The floor is rescaled only when the setting changes.
            if (radius == _sandboxFor) return;
            _sandboxFor = radius;
            // The floor mesh is 1 m square, so scaling it by the diameter makes it exactly the
            // configured size.
            _sandboxFloor.localScale = new Vector3(radius * 2f, 1f, radius * 2f);
            // The collider is 20 m thick and centred 10 m down, so its top is level with the floor
            // and fast objects have depth to land in.
            _sandboxCollider.size = new Vector3(radius * 2f, 20f, radius * 2f);
            // The texture repeats once per TileMetres. A 30 m radius gives 60 / 3 = 20 tiles
            // across.
            _floorMat.SetTextureScale("_BaseMap", new Vector2(radius * 2f / TileMetres, radius * 2f / TileMetres));
        }

        /// <summary>
        /// Builds a flat floor with a thick collider a little below the lowest part of
        /// the map near the player, so anything that falls off the map lands on it.
        /// </summary>
        private static bool BuildSandbox(Vector3 head)
        {
            RigManager rig = Player.RigManager;
            float nearest = float.MaxValue, ground = 0f;
            int layer = 0;
            // Looks 100 m down. RaycastAll is unordered, so the nearest hit that is not part of
            // the player's rig is kept, along with its height and layer.
            foreach (RaycastHit hit in Physics.RaycastAll(head, Vector3.down, 100f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (hit.distance >= nearest || hit.collider == null) continue;
                if (rig != null && hit.collider.transform.IsChildOf(rig.transform)) continue;
                nearest = hit.distance;
                ground = hit.point.y;
                layer = hit.collider.gameObject.layer;
            }
            // No ground under the player, so the floor is not built.
            if (nearest == float.MaxValue) return false;
            // Sits 0.3 m under the lowest nearby map geometry.
            ground = LowestMapPoint(head, ground) - 0.3f;
            _sandbox = new GameObject("QuestDayNight_Sandbox");
            // Uses the ground's layer, so the floor collides with whatever the map floor collides
            // with.
            _sandbox.layer = layer;
            _sandbox.transform.position = new Vector3(head.x, ground, head.z);
            _sandboxCollider = _sandbox.AddComponent<BoxCollider>();
            _sandboxCollider.center = new Vector3(0f, -10f, 0f);
            if (_floorMesh is null) _floorMesh = FloorMesh();
            if (_tileTex == null) _tileTex = TileTexture();
            if (_floorMat == null)
            {
                // Turns the additive template from Blended into an opaque material: One/Zero
                // blending, the opaque queue 2000, depth writes on and the transparent surface
                // switched off.
                _floorMat = Blended(BlendMode.One, BlendMode.Zero, 2000, _tileTex);
                _floorMat.SetFloat("_ZWrite", 1f);
                _floorMat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                if (_floorMat.HasProperty("_Surface")) _floorMat.SetFloat("_Surface", 0f);
            }
            _sandboxFloor = Part(_sandbox.transform, _floorMesh, _floorMat).transform;
            return true;
        }

        /// <summary>The bottom of the lowest map geometry near the player, within reason.</summary>
        private static float LowestMapPoint(Vector3 head, float ground)
        {
            float lowest = ground;
            foreach (MeshRenderer renderer in Object.FindObjectsOfType<MeshRenderer>())
            {
                if (renderer == null || !renderer.enabled || renderer.name.StartsWith("QuestDayNight", StringComparison.Ordinal)) continue;
                Bounds bounds = renderer.bounds;
                // Ignores renderers more than 2000 m in half-diagonal.
                if (bounds.extents.sqrMagnitude > 4000000f) continue;
                float dx = bounds.center.x - head.x;
                float dz = bounds.center.z - head.z;
                // Only considers renderers centred within 400 m horizontally of the head.
                if (dx * dx + dz * dz > 160000f) continue;
                float bottom = bounds.min.y;
                // Ignores anything more than 150 m below the found ground, so a distant deep
                // object cannot drag the floor far down.
                if (bottom < lowest && bottom > ground - 150f) lowest = bottom;
            }
            return lowest;
        }

        private static Mesh FloorMesh()
        {
            Vector3[] v = { new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(-0.5f, 0, 0.5f) };
            Color32 w = new Color32(255, 255, 255, 255);
            // Flat 1 m square in the xz plane with full 0–1 UVs, which the material's texture
            // scale repeats.
            return NewMesh("Floor", v, new[] { w, w, w, w }, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) }, new[] { 0, 2, 1, 0, 3, 2 }, 4f);
        }

        /// <summary>A dim tile with a lighter edge, repeated across the floor.</summary>
        private static Texture2D TileTexture()
        {
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Distance in pixels to the nearest edge of the 128 × 128 tile.
                    int edge = Math.Min(Math.Min(x, 127 - x), Math.Min(y, 127 - y));
                    // Full strength on the outermost pixel, 0.8 on the next and 0 from the third
                    // inward, giving a thin lighter border.
                    float line = Math.Clamp(1.8f - edge, 0f, 1f);
                    // Byte encodes the linear values for the current colour space.
                    pixels[y * 128 + x] = new Color32(Byte(0.16f + 0.3f * line), Byte(0.18f + 0.28f * line), Byte(0.21f + 0.26f * line), 255);
                }
            }
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.anisoLevel = 8;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.SetPixels32(pixels);
            // Builds mipmaps and drops the CPU-side copy, so the pixels cannot be read back
            // afterwards.
            texture.Apply(true, true);
            return texture;
        }

        // ------------------------------------------------------------------ building

        internal static Material Blended(BlendMode src, BlendMode dst, int queue, Texture tex)
        {
            // Tries the URP particle unlit shaders first, then plain URP Unlit. It returns null if
            // none is found.
            Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit (Particles)")
                ?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
                ?? Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null) return null;
            Material material = new Material(shader);
            material.name = "QuestDayNight";
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            material.renderQueue = queue;
            // Blend factors are stored as floats holding the BlendMode values.
            material.SetFloat("_SrcBlend", (int)src);
            material.SetFloat("_DstBlend", (int)dst);
            // No depth writes, and culling is off, so both sides draw. The dome and caps are seen
            // from inside.
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            // Marks the material as transparent wherever the shader has that property.
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (tex != null) material.SetTexture("_BaseMap", tex);
            material.SetColor("_BaseColor", Color.white);
            return material;
        }

        private static bool Build()
        {
            // Once built, this returns at once. _root is kept across level loads, so a null root
            // means it was destroyed.
            if (_built && _root != null) return true;
            // The dome material goes first because it doubles as the check that the shader exists.
            _domeMat = Blended(BlendMode.One, BlendMode.Zero, 2501, Texture2D.whiteTexture);
            if (_domeMat == null)
            {
                _failed = true;
                Main.Log.Warning("The shader this needs isn't in this game build: day and night is off.");
                return false;
            }
            _root = new GameObject("QuestDayNight_Sky");
            // The sky survives level loads and is only re-placed by Tick each frame.
            Object.DontDestroyOnLoad(_root);
            _domeMesh = Dome();
            Part(_root.transform, _domeMesh, _domeMat);

            // Render queues run from dome (2501) through stars, moon, sun and beams, cirrus, shade
            // and scud, lit cloud, to curtains and haze (2508), so each layer blends over the ones
            // before.
            _starMat = Blended(BlendMode.One, BlendMode.One, 2502, Texture2D.whiteTexture);
            _starMesh = Stars();
            _starRenderer = Part(_root.transform, _starMesh, _starMat);
            _stars = _starRenderer.transform;

            _moonTex = MoonTexture();
            _moonMat = Blended(BlendMode.One, BlendMode.One, 2503, _moonTex);
            // Moon disc at full brightness out to 0.92 of its radius, fading to 0 at the edge,
            // with a textured face.
            _moonMesh = Round(true, (0f, 1f), (0.92f, 1f), (1f, 0f));
            _moon = Part(_root.transform, _moonMesh, _moonMat).transform;
            _moon.localScale = Vector3.one * 0.035f;

            _sunMat = Blended(BlendMode.One, BlendMode.One, 2504, Texture2D.whiteTexture);
            // Sun disc with a solid core to 0.03, a drop to 0.35 at 0.042 and a fade to 0 at 0.06,
            // then scaled by 0.6.
            _sunMesh = Round(false, (0f, 1f), (0.03f, 1f), (0.042f, 0.35f), (0.06f, 0f));
            _sun = Part(_root.transform, _sunMesh, _sunMat).transform;
            _sun.localScale = Vector3.one * 0.6f;

            _beamMat = Blended(BlendMode.One, BlendMode.One, 2504, Texture2D.whiteTexture);
            _beamMat2 = Blended(BlendMode.One, BlendMode.One, 2504, Texture2D.whiteTexture);
            _beams = Part(_root.transform, BeamMesh(911), _beamMat).transform;
            _beams2 = Part(_root.transform, BeamMesh(2203), _beamMat2).transform;
            // The beam objects start active, and this flag matches that so UpdateBeams' first
            // toggle is correct.
            _beamsOn = true;

            Storm.Attach(_root.transform);
            Engine.Start();

            // Only the raw noise is kept here. The deck texture's pixels are filled by BakeClouds
            // on the first UpdateClouds.
            _cloudNoise = Fbm(TexSize, 5519, 4, 6, 1);
            Texture2D cloudTex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true);
            cloudTex.wrapMode = TextureWrapMode.Repeat;
            cloudTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _cloudTex = cloudTex;

            _cirrusTex = CirrusTexture();
            _cirrusMat = Blended(BlendMode.One, BlendMode.One, 2505, _cirrusTex);
            // Cirrus uses a thinner tiling turned 35°. Its directions and fades are not kept.
            _cirrusMesh = CloudCap(0.45f, 35f, out float[] spareDirs, out float[] spareFades);
            _cirrus = Part(_root.transform, _cirrusMesh, _cirrusMat);
            _cirrus.transform.localScale = Vector3.one * 0.995f;

            _shadeMat = Blended(BlendMode.One, BlendMode.One, 2506, _cloudTex);
            // In Unity's BlendOp enum, 2 is ReverseSubtract, so this layer subtracts its colour
            // from the frame.
            if (_shadeMat.HasProperty("_BlendOp")) _shadeMat.SetFloat("_BlendOp", 2f);
            _shadeMesh = CloudCap(0.6f, 0f, out spareDirs, out spareFades);
            _shade = Part(_root.transform, _shadeMesh, _shadeMat);
            _shade.transform.localScale = Vector3.one * 0.993f;

            _litMat = Blended(BlendMode.One, BlendMode.One, 2507, _cloudTex);
            // Same cap as the shade layer. Only this cap's directions and fades are kept, for
            // Recolor.
            _litMesh = CloudCap(0.6f, 0f, out _capDirs, out _capFade);
            _litColors = new Color32[_capFade.Length];
            _lit = Part(_root.transform, _litMesh, _litMat);
            // The slightly different scales, 0.995 for cirrus and 0.993 for the deck, keep the
            // layers apart from each other and from the dome at 1.
            _lit.transform.localScale = Vector3.one * 0.993f;

            _scudMat = Blended(BlendMode.One, BlendMode.One, 2506, ScudTexture());
            if (_scudMat.HasProperty("_BlendOp")) _scudMat.SetFloat("_BlendOp", 2f);
            // The storm scud subtracts like the shade layer, tiles at 1.1 and is turned 60°.
            _scud = Part(_root.transform, CloudCap(1.1f, 60f, out spareDirs, out spareFades), _scudMat);
            _scud.transform.localScale = Vector3.one * 0.99f;
            _scud.enabled = false;
            _scudOn = false;

            // Curtains use ordinary alpha blending, so their alpha from UpdateCurtains sets how
            // much they cover.
            _curtainMat = Blended(BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha, 2508, CurtainTexture());
            _curtains = Part(_root.transform, Curtains(), _curtainMat);
            _curtains.enabled = false;
            _curtainsOn = false;

            _hazeRoot = new GameObject("QuestDayNight_Haze");
            Object.DontDestroyOnLoad(_hazeRoot);
            _hazeMat = Blended(BlendMode.One, BlendMode.One, 2508, Texture2D.whiteTexture);
            // The haze rings live under their own root, outside _root's scaling.
            _hazeMesh = HazeRings();
            Part(_hazeRoot.transform, _hazeMesh, _hazeMat);
            _built = true;
            return true;
        }

        /// <summary>
        /// Creates a child object with a mesh and material. Shadows are off both ways, so sky parts
        /// neither cast nor receive them.
        /// </summary>
        internal static Renderer Part(Transform parent, Mesh mesh, Material mat)
        {
            GameObject part = new GameObject("QuestDayNight_Part");
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>The two grade quads hung just in front of the head camera.</summary>
        private static bool BuildView()
        {
            Camera camera = HeadCamera();
            if (camera == null) return false;
            // DstColor × Src + SrcColor × Dst makes each quad multiply the frame by twice its
            // colour.
            if (_gradeA is null) _gradeA = Blended(BlendMode.DstColor, BlendMode.SrcColor, 4000, null);
            if (_gradeB is null) _gradeB = Blended(BlendMode.DstColor, BlendMode.SrcColor, 4001, null);
            if (_quad is null) _quad = Quad();
            _cam = camera;
            _view = new GameObject("QuestDayNight_View");
            _view.transform.SetParent(camera.transform, false);
            // Places the quads just past the near clip plane, at least 7 cm away.
            float distance = Mathf.Max(0.07f, camera.nearClipPlane * 1.5f);
            // Makes the quad span about 5.4 times its distance each side. At 7 cm that is 0.76 m
            // across, covering roughly 80° either way from the view line.
            float size = (distance * 5f + 0.03f) * 2f;
            _gradeARenderer = Part(_view.transform, _quad, _gradeA);
            _gradeBRenderer = Part(_view.transform, _quad, _gradeB);
            foreach (Renderer grade in new[] { _gradeARenderer, _gradeBRenderer })
            {
                grade.transform.localPosition = new Vector3(0f, 0f, distance);
                grade.transform.localScale = new Vector3(size, size, 1f);
            }
            // The second quad is needed only when a grade channel passes 2.
            _gradeBRenderer.enabled = false;
            BuildFlare();
            return true;
        }

        internal static Camera HeadCamera()
        {
            Camera fallback = null;
            RigManager rig = Player.RigManager;
            if (rig != null)
            {
                // Only active cameras under the rig are searched.
                foreach (Camera camera in rig.GetComponentsInChildren<Camera>(false))
                {
                    // Skips disabled cameras and those rendering into a texture.
                    if (camera == null || !camera.enabled || camera.targetTexture != null) continue;
                    // The first camera drawing to a headset eye is returned at once.
                    if (camera.stereoTargetEye != StereoTargetEyeMask.None) return camera;
                    if (fallback is null) fallback = camera;
                }
            }
            return Camera.main ?? fallback;
        }

        // ------------------------------------------------------------------ meshes and textures

        private static Mesh NewMesh(string name, Vector3[] v, Color32[] c, Vector2[] uv, int[] t, float boundsSize)
        {
            Mesh m = new Mesh();
            m.name = "QuestDayNight_" + name;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            m.vertices = v;
            m.colors32 = c;
            m.uv = uv;
            m.triangles = t;
            m.RecalculateNormals();
            // Fixed bounds centred on the origin, which scale with the parent. Size 4 covers a
            // unit sphere, and 500 covers the 200 m haze rings.
            m.bounds = new Bounds(Vector3.zero, Vector3.one * boundsSize);
            return m;
        }

        private static Mesh Quad()
        {
            Vector3[] v = { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
            Color32 w = new Color32(255, 255, 255, 255);
            return NewMesh("Quad", v, new[] { w, w, w, w }, new Vector2[4], new[] { 0, 2, 1, 0, 3, 2 }, 2f);
        }

        private static Mesh Dome()
        {
            int count = (DomeRings + 1) * (DomeSegments + 1);
            Vector3[] verts = new Vector3[count];
            _dirs = new float[count * 3];
            _colors = new Color32[count];
            List<int> tris = new List<int>();
            for (int ring = 0; ring <= DomeRings; ring++)
            {
                // Runs v from -1 at the bottom to 1 at the top. The 1.7 power packs rings near the
                // horizon, where colour changes fastest. Ring 9 gives v = 0.125 and a lean of
                // about 2.6°.
                float v = ring / (float)DomeRings * 2f - 1f;
                float lean = MathF.Sign(v) * MathF.Pow(MathF.Abs(v), 1.7f) * MathF.PI * 0.5f;
                for (int i = 0; i <= DomeSegments; i++)
                {
                    float a = i * MathF.PI * 2f / DomeSegments;
                    int index = ring * (DomeSegments + 1) + i;
                    float fx = MathF.Cos(lean) * MathF.Cos(a), fy = MathF.Sin(lean), fz = MathF.Cos(lean) * MathF.Sin(a);
                    verts[index] = new Vector3(fx, fy, fz);
                    _dirs[index * 3] = fx;
                    _dirs[index * 3 + 1] = fy;
                    _dirs[index * 3 + 2] = fz;
                    _colors[index].a = 255;
                    // The last column repeats the first to close the seam, and the top ring has
                    // nothing above it, so neither starts triangles.
                    if (ring == DomeRings || i == DomeSegments) continue;
                    int above = index + DomeSegments + 1;
                    tris.Add(index); tris.Add(above); tris.Add(index + 1);
                    tris.Add(index + 1); tris.Add(above); tris.Add(above + 1);
                }
            }
            return NewMesh("Dome", verts, _colors, new Vector2[verts.Length], tris.ToArray(), 4f);
        }

        /// <summary>
        /// A hemisphere for a cloud layer, with UVs projected flat so the texture
        /// tiles like a deck overhead, and fading out toward the horizon.
        /// </summary>
        private static Mesh CloudCap(float tiles, float turnDegrees, out float[] dirs, out float[] fades)
        {
            const int rings = 12, segments = 32;
            int count = (rings + 1) * (segments + 1);
            Vector3[] verts = new Vector3[count];
            Color32[] cols = new Color32[count];
            Vector2[] uvs = new Vector2[count];
            List<int> tris = new List<int>();
            dirs = new float[count * 3];
            fades = new float[count];
            float turn = MathF.Cos(turnDegrees * Mathf.Deg2Rad), fold = MathF.Sin(turnDegrees * Mathf.Deg2Rad);
            for (int ring = 0; ring <= rings; ring++)
            {
                // The cap only spans from the horizon to the zenith.
                float lift = ring / (float)rings * MathF.PI * 0.5f;
                for (int i = 0; i <= segments; i++)
                {
                    float around = i * MathF.PI * 2f / segments;
                    int index = ring * (segments + 1) + i;
                    float fx = MathF.Cos(lift) * MathF.Cos(around), fy = MathF.Sin(lift), fz = MathF.Cos(lift) * MathF.Sin(around);
                    verts[index] = new Vector3(fx, fy, fz);
                    dirs[index * 3] = fx;
                    dirs[index * 3 + 1] = fy;
                    dirs[index * 3 + 2] = fz;
                    // Projects onto a flat ceiling, so texture features shrink toward the horizon.
                    // The 0.18 keeps the projection finite at the horizon, where u reaches about
                    // 5.6 × tiles.
                    float height = fy + 0.18f;
                    float u = fx / height * tiles;
                    float v = fz / height * tiles;
                    // Rotates the UVs by turnDegrees, so layers sharing a texture do not line up.
                    uvs[index] = new Vector2(u * turn - v * fold, u * fold + v * turn);
                    // Fade is 0 at the horizon and reaches its peak near fy = 0.125, about 0.91.
                    // It then falls to 0.25 at the zenith.
                    float fade = Math.Clamp(fy * 8f, 0f, 1f) * (1f - fy * 0.75f);
                    fades[index] = fade;
                    byte shade = ToByte(fade);
                    cols[index] = new Color32(shade, shade, shade, 255);
                    if (ring == rings || i == segments) continue;
                    int above = index + segments + 1;
                    tris.Add(index); tris.Add(above); tris.Add(index + 1);
                    tris.Add(index + 1); tris.Add(above); tris.Add(above + 1);
                }
            }
            return NewMesh("Clouds", verts, cols, uvs, tris.ToArray(), 4f);
        }

        private static Mesh HazeRings()
        {
            (float distance, float height, float fade)[] rings =
            {
                (25f, 5f, 0.1f), (70f, 18f, 0.14f), (200f, 60f, 0.2f),
            };
            int count = rings.Length * (HazeSegments + 1) * 3;
            Vector3[] verts = new Vector3[count];
            Vector2[] uvs = new Vector2[count];
            List<int> tris = new List<int>();
            _hazeDirs = new float[count * 3];
            _hazeColors = new Color32[count];
            int index = 0;
            foreach (var ring in rings)
            {
                for (int i = 0; i <= HazeSegments; i++)
                {
                    float a = i * MathF.PI * 2f / HazeSegments;
                    float cos = MathF.Cos(a), sin = MathF.Sin(a);
                    for (int j = 0; j < 3; j++)
                    {
                        // Three rows per segment: 1.2 m below eye level, at eye level and at the
                        // ring's height.
                        float height = j == 0 ? -1.2f : j == 1 ? 0f : ring.height;
                        verts[index] = new Vector3(cos * ring.distance, height, sin * ring.distance);
                        _hazeDirs[index * 3] = cos;
                        _hazeDirs[index * 3 + 1] = sin;
                        // Only the middle row carries a fade, so the haze peaks there and goes to
                        // black above and below.
                        _hazeDirs[index * 3 + 2] = j == 1 ? ring.fade : 0f;
                        _hazeColors[index].a = 255;
                        // Joins rows j and j + 1 of this segment to the same rows of the next
                        // segment, three vertices on.
                        if (i < HazeSegments && j < 2)
                        {
                            tris.Add(index); tris.Add(index + 1); tris.Add(index + 3);
                            tris.Add(index + 1); tris.Add(index + 4); tris.Add(index + 3);
                        }
                        index++;
                    }
                }
            }
            return NewMesh("Haze", verts, _hazeColors, uvs, tris.ToArray(), 500f);
        }

        /// <summary>A flat disc of rings, each with its own brightness.</summary>
        private static Mesh Round(bool textured, params (float ring, float fade)[] rings)
        {
            const int segments = 28;
            int count = rings.Length * segments;
            Vector3[] verts = new Vector3[count];
            Color32[] cols = new Color32[count];
            Vector2[] uvs = new Vector2[count];
            List<int> tris = new List<int>();
            for (int r = 0; r < rings.Length; r++)
            {
                for (int i = 0; i < segments; i++)
                {
                    float a = i * MathF.PI * 2f / segments;
                    // A ring's radius comes from its entry, and the outermost ring should be the
                    // largest.
                    float cos = MathF.Cos(a) * rings[r].ring, sin = MathF.Sin(a) * rings[r].ring;
                    int index = r * segments + i;
                    verts[index] = new Vector3(cos, sin, 0f);
                    byte shade = ToByte(rings[r].fade);
                    cols[index] = new Color32(shade, shade, shade, 255);
                    // Maps radius 1 to the texture's edge, so the moon texture fills the disc.
                    uvs[index] = textured ? new Vector2(0.5f + cos * 0.5f, 0.5f + sin * 0.5f) : Vector2.zero;
                    // The outermost ring has no ring beyond it to join.
                    if (r + 1 == rings.Length) continue;
                    int next = r * segments + (i + 1) % segments;
                    tris.Add(index); tris.Add(index + segments); tris.Add(next);
                    tris.Add(next); tris.Add(index + segments); tris.Add(next + segments);
                }
            }
            return NewMesh("Disc", verts, cols, uvs, tris.ToArray(), 4f);
        }

        private static Mesh Stars()
        {
            Random rng = new Random(7741);
            float R() => (float)rng.NextDouble();
            Vector3[] verts = new Vector3[StarCount * 4];
            Color32[] cols = new Color32[StarCount * 4];
            int[] tris = new int[StarCount * 6];
            for (int s = 0; s < StarCount; s++)
            {
                // A uniform height in -1..1 with a uniform azimuth spreads stars evenly over the
                // sphere.
                float up = R() * 2f - 1f;
                float azimuth = R() * MathF.PI * 2f;
                float around = MathF.Sqrt(1f - up * up);
                float px = around * MathF.Cos(azimuth), py = up, pz = around * MathF.Sin(azimuth);
                float size = 0.0012f + 0.0026f * R() * R();
                // Two tangent vectors, one along the azimuth and one along the elevation, each as
                // long as the star, span a small quad facing the centre.
                float vxa = -MathF.Sin(azimuth) * size, vya = MathF.Cos(azimuth) * size;
                float vxu = -up * MathF.Cos(azimuth) * size, vyu = around * size, vzu = -up * MathF.Sin(azimuth) * size;
                // Stars sit at 0.95 of the radius, inside the dome.
                float cx = px * 0.95f, cy = py * 0.95f, cz = pz * 0.95f;
                int index = s * 4;
                verts[index] = new Vector3(cx - vxa - vxu, cy - vyu, cz - vya - vzu);
                verts[index + 1] = new Vector3(cx + vxa - vxu, cy - vyu, cz + vya - vzu);
                verts[index + 2] = new Vector3(cx + vxa + vxu, cy + vyu, cz + vya + vzu);
                verts[index + 3] = new Vector3(cx - vxa + vxu, cy + vyu, cz - vya + vzu);
                // Squaring the random value biases stars toward dim. Brightness runs from 0.25 to
                // 1, and tint moves the colour from bluish to reddish.
                float brightness = 0.25f + 0.75f * R() * R();
                float tint = R();
                Color32 color = new Color32(ToByte(brightness * (0.8f + 0.2f * tint)), ToByte(brightness * 0.9f), ToByte(brightness * (1f - 0.2f * tint)), 255);
                cols[index] = cols[index + 1] = cols[index + 2] = cols[index + 3] = color;
                int t = s * 6;
                tris[t] = index; tris[t + 1] = index + 2; tris[t + 2] = index + 1;
                tris[t + 3] = index; tris[t + 4] = index + 3; tris[t + 5] = index + 2;
            }
            return NewMesh("Stars", verts, cols, new Vector2[verts.Length], tris, 4f);
        }

        /// <summary>Tileable value noise summed over octaves, normalised to 0-1.</summary>
        internal static float[] Fbm(int size, int seed, int firstCells, int octaves, int stretch)
        {
            Random rng = new Random(seed);
            float[] layer = new float[size * size];
            float scale = 1f, total = 0f;
            int octave = 0, cells = firstCells;
            while (octave < octaves)
            {
                // The y axis has stretch times as many cells as x, so features are stretch times
                // longer along x. Cirrus uses 8.
                int across = cells * stretch;
                float[] corners = new float[cells * across];
                for (int i = 0; i < corners.Length; i++) corners[i] = (float)rng.NextDouble();
                for (int y = 0; y < size; y++)
                {
                    float ty = y / (float)size * across;
                    // Cell indices wrap with modulo in both axes, so the texture tiles without
                    // seams.
                    int ya = (int)ty, yb = (ya + 1) % across;
                    float fy = ty - ya;
                    // Smoothstep on the cell fraction hides the grid lines of plain bilinear
                    // noise.
                    fy = fy * fy * (3f - 2f * fy);
                    for (int x = 0; x < size; x++)
                    {
                        float tx = x / (float)size * cells;
                        int xa = (int)tx, xb = (xa + 1) % cells;
                        float fx = tx - xa;
                        fx = fx * fx * (3f - 2f * fx);
                        float top = corners[ya * cells + xa] + (corners[ya * cells + xb] - corners[ya * cells + xa]) * fx;
                        float bottom = corners[yb * cells + xa] + (corners[yb * cells + xb] - corners[yb * cells + xa]) * fx;
                        layer[y * size + x] += scale * (top + (bottom - top) * fy);
                    }
                }
                total += scale;
                octave++;
                // Each octave doubles the cells and halves the weight. Four octaves sum their
                // weights to 1.875, and the division below brings the result back to 0–1.
                cells *= 2;
                scale *= 0.5f;
            }
            for (int i = 0; i < layer.Length; i++) layer[i] /= total;
            return layer;
        }

        /// <summary>Bakes the cloud deck for this much cloud and this much storm.</summary>
        private static void BakeClouds(float amount, float storm = 0f)
        {
            _bakedAmount = amount;
            _bakedStorm = storm;
            // More cloud lowers the noise threshold. An amount of 0.1 gives 0.578 and full cloud
            // gives 0.38.
            float threshold = 0.6f - 0.22f * amount;
            Color32[] cloudColors = new Color32[TexSize * TexSize];
            for (int i = 0; i < cloudColors.Length; i++)
            {
                float cloud = _cloudNoise[i];
                // Noise ramps from clear to full cloud over 0.26 above the threshold, and is
                // smoothstepped and capped at 0.85.
                float soft = Math.Clamp((cloud - threshold) / 0.26f, 0f, 1f);
                float dim = soft * soft * (3f - 2f * soft) * 0.85f;
                float f = Math.Clamp((cloud - 0.3f) / 0.45f, 0f, 1f);
                // The storm deck is a heavier overcast, never below 0.5, rising to 1 across noise
                // 0.3–0.75.
                float high = 0.5f + 0.5f * f * f * (3f - 2f * f);
                // Storm blends from the fair-weather mask to that overcast.
                byte v = Byte(dim + (high - dim) * storm);
                cloudColors[i].r = v;
                cloudColors[i].g = v;
                cloudColors[i].b = v;
                cloudColors[i].a = 255;
            }
            _cloudTex.SetPixels32(cloudColors);
            // Keeps the texture readable, so later bakes can write to it again.
            _cloudTex.Apply(true);
        }

        /// <summary>Loose broken cloud for the low storm layer.</summary>
        private static Texture2D ScudTexture()
        {
            float[] noise = Fbm(TexSize, 3313, 6, 4, 2);
            Color32[] pixels = new Color32[TexSize * TexSize];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Only noise above 0.52 shows, reaching full at 0.66, which leaves loose patches.
                float scud = Math.Clamp((noise[i] - 0.52f) / 0.14f, 0f, 1f);
                byte v = Byte(scud * scud * 0.9f);
                pixels[i].r = v;
                pixels[i].g = v;
                pixels[i].b = v;
                pixels[i].a = 255;
            }
            Texture2D texture = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>A ring of rain curtains round the horizon, uneven in strength.</summary>
        private static Mesh Curtains()
        {
            // Elevations in radians for the curtain rows, with a strength for each row. The top
            // row's 0 makes the curtains fade out upward.
            float[] heights = { -0.06f, 0.02f, 0.17f, 0.34f };
            float[] strengths = { 0.6f, 1f, 0.75f, 0f };
            Random rng = new Random(3301);
            float phase0 = (float)rng.NextDouble() * 6.28f, phase1 = (float)rng.NextDouble() * 6.28f, phase2 = (float)rng.NextDouble() * 6.28f;
            int rows = 72;
            int n = (rows + 1) * heights.Length;
            Vector3[] verts = new Vector3[n];
            Color32[] cols = new Color32[n];
            Vector2[] uvs = new Vector2[n];
            List<int> tris = new List<int>();
            for (int i = 0; i <= rows; i++)
            {
                float t = i * 6.2832f / rows;
                // Three sines with random phases set the strength round the horizon. Their
                // whole-number frequencies of 3, 7 and 13 meet up again at 2π, so the ring has no
                // seam.
                float arm = 0.5f + 0.3f * MathF.Sin(t * 3f + phase0) + 0.2f * MathF.Sin(t * 7f + phase1) + 0.15f * MathF.Sin(t * 13f + phase2);
                arm = 0.25f + 0.75f * Engine.Smooth(0.3f, 0.8f, arm);
                for (int j = 0; j < heights.Length; j++)
                {
                    int index = i * heights.Length + j;
                    float l = heights[j];
                    // The curtain ring sits at radius 0.96.
                    float planar = MathF.Cos(l) * 0.96f;
                    verts[index].x = MathF.Cos(t) * planar;
                    verts[index].y = MathF.Sin(l) * 0.96f;
                    verts[index].z = MathF.Sin(t) * planar;
                    cols[index].rgba = Engine.White((int)(255f * strengths[j] * arm));
                    // The texture repeats 30 times round the ring, and v follows elevation.
                    uvs[index].x = i / (float)rows * 30f;
                    uvs[index].y = l * 8f;
                    if (i != rows && j != heights.Length - 1)
                    {
                        tris.Add(index); tris.Add(index + heights.Length); tris.Add(index + 1);
                        tris.Add(index + 1); tris.Add(index + heights.Length); tris.Add(index + heights.Length + 1);
                    }
                }
            }
            return NewMesh("Curtains", verts, cols, uvs, tris.ToArray(), 4f);
        }

        /// <summary>Vertical streaks for the rain curtains.</summary>
        private static Texture2D CurtainTexture()
        {
            Random rng = new Random(808);
            float[] feed = new float[64];
            for (int i = 0; i < feed.Length; i++) feed[i] = (float)rng.NextDouble();
            Color32[] pixels = new Color32[128 * 64];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Each column's level is smoothed with its neighbours, wrapping at 64, so the
                    // streaks tile sideways.
                    float arm = 0.25f * feed[(x + 63) % 64] + 0.5f * feed[x] + 0.25f * feed[(x + 1) % 64];
                    float level = 0.35f + 0.55f * arm * (0.75f + 0.25f * MathF.Sin(y * 0.2f + x));
                    pixels[y * 64 + x].rgba = Engine.White((int)(Math.Clamp(level, 0f, 1f) * 255f));
                }
            }
            return Rain.Texture(pixels, 64, 128, TextureWrapMode.Repeat);
        }

        /// <summary>Thin high streaks of cirrus.</summary>
        private static Texture2D CirrusTexture()
        {
            float[] cloud = Fbm(TexSize, 8821, 2, 5, 8);
            Color32[] pixels = new Color32[TexSize * TexSize];
            for (int i = 0; i < pixels.Length; i++)
            {
                // Cirrus shows where noise passes 0.5 and is capped at 0.45 brightness.
                float streak = Math.Clamp((cloud[i] - 0.5f) / 0.3f, 0f, 1f);
                byte v = Byte(streak * streak * 0.45f);
                pixels[i] = new Color32(v, v, v, 255);
            }
            Texture2D texture = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>A bright disc with shallow mottling.</summary>
        private static Texture2D MoonTexture()
        {
            float[] cloud = Fbm(96, 1303, 3, 4, 1);
            Color32[] pixels = new Color32[96 * 96];
            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    int i = y * 96 + x;
                    // Maps noise 0.38–0.6 onto brightness 0.45–1, giving gentle mottling.
                    float noise = Math.Clamp((cloud[i] - 0.38f) / 0.22f, 0f, 1f);
                    byte v = Byte(0.45f + 0.55f * noise);
                    pixels[i] = new Color32(v, v, v, 255);
                }
            }
            // No mipmaps, and clamped edges, so the disc's rim does not sample the opposite side.
            Texture2D texture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            return texture;
        }

        // ------------------------------------------------------------------ shared bits

        /// <summary>A linear brightness as a texture byte, through a cached table.</summary>
        private static byte Byte(float linear)
        {
            // The table is filled on the first call and never rebuilt.
            if (_bytes == null)
            {
                _bytes = new byte[256];
                // Each entry encodes i / 255 through Shade and rounds it to a byte.
                for (int i = 0; i < 256; i++) _bytes[i] = (byte)(255f * Shade(i / 255f) + 0.5f);
            }
            // The curve is fixed by the colour space seen on the first call.
            return _bytes[(int)(Math.Clamp(linear, 0f, 1f) * 255f + 0.5f)];
        }
    }
}
