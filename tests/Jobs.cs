/*
 * Exercises each of the mod's jobs by driving it through its menu elements, named by their labels,
 * and by stepping time, then checking the objects, meshes, materials, sounds and saved preferences
 * that result. Many checks read the mod's output from raw data: vertex colours of the dome,
 * per-quad vertices of the rain and beam meshes, and pixels of baked textures. Tests that touch
 * static state outside the mod undo it so later tests start the same, either in a finally block or
 * by resetting the value. Examples are the Struck handlers, the Sky's _announced flag and the
 * pop-up menu flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using QuestDayNight.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace QuestDayNight.Tests;

/// <summary>One test a job of the mod (the README lists them), run through the mod as the start joins it.</summary>
public class Jobs : Game
{
    /// <summary>
    /// Splash quads follow the MaxDrops drop quads in the rain mesh, four vertices each, so splash
    /// q starts at vertex q * 4 for q from MaxDrops to MaxDrops + 159.
    /// </summary>
    private const int MaxSplashes = 160;

    [Fact]
    public void Load_FindsTheModCreatesEveryPreferenceTakingSavedValuesAndBuildsTheMenu()
    {
        // The file is written before Start so the mod must take Hour and Rain from it; Rain Amount
        // is absent from the file, so the 0.7 checked below is its default.
        File.WriteAllText("UserData/MelonPreferences.cfg", "[QuestDayNight]\nHour = 7.5\nRain = true\n");
        Mod = Host.Start();

        Assert.IsType<Main>(Mod);
        Assert.Equal(7.5f, Main.Hour.Value);
        // The slider must show the loaded value, not only the preference.
        Assert.Equal(7.5f, Host.Element<FloatElement>("Time (hour)").Value);
        Assert.True(Host.Element<BoolElement>("Rain").Value);
        Assert.Equal(0.7f, Main.RainAmount.Value);
        // The whole label list is compared in order, so adding, renaming or moving any menu
        // element breaks this test.
        Assert.Equal(new[]
        {
            "Day And Night", "Time (hour)", "Sunrise", "Noon", "Golden Hour", "Sunset", "Midnight", "Time Runs",
            "Day Length (minutes)", "Clouds", "Cloud Amount", "Rain", "Rain Amount", "Thunder", "Thunder Distance (m)",
            "Lightning Strike Now", "Tornado", "Tornado Rating", "Tornado Can Lift You", "Tornado Toward Me",
            "Radar Screen", "Night Darkness", "Auto Daylight", "Sunbeams", "Sunbeam Strength", "Body Shadow",
            "Shadow Darkness", "Sandbox Radius (m)",
        }, Host.Menu.Elements.Select(e => e.ElementName));
        Main.Save();
        // The 28 labels above, less the seven moments and actions (Sunrise, Noon, Golden Hour,
        // Sunset, Midnight, Lightning Strike Now, Tornado Toward Me), leave 21 saved entries.
        Assert.Equal(21, File.ReadAllLines("UserData/MelonPreferences.cfg").Count(l => l.Contains(" = ")));
    }

    [Fact]
    public void DayAndNight_BuildsTheSkyHidesTheLevelsOwnAndGivesEverythingBackWhenOff()
    {
        // The flag is static and may already be set by an earlier test; clearing it lets the
        // single "Sky ready" line below be logged here.
        typeof(Sky).GetField("_announced", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        var levelSky = One("SkyDome").GetComponent<MeshRenderer>()!;
        var camera = Player.Head.GetComponent<Camera>()!;
        // After one second the level's own sky is still shown; the takeover is checked after the
        // next two seconds.
        Run(1f);
        Assert.True(levelSky.enabled);
        Run(2f);

        Assert.Single(Log.ToString().Split('\n'), l => l.Contains("Sky ready"));
        Assert.Equal(0, Warnings);
        var sky = Drawn("QuestDayNight_Sky").Select(r => r.GetComponent<MeshFilter>()!.sharedMesh.name).ToList();
        Assert.Contains("QuestDayNight_Dome", sky);
        Assert.Contains("QuestDayNight_Disc", sky);
        Assert.NotEmpty(Drawn("QuestDayNight_View"));
        Assert.False(levelSky.enabled);
        Assert.Equal(CameraClearFlags.SolidColor, camera.clearFlags);
        Assert.False(RenderSettings.fog);

        // Turning it off must restore the level's sky, its fog and the camera's skybox clear, and
        // leave none of the five parts active.
        Toggle("Day And Night");
        Run(0.1f);
        Assert.True(levelSky.enabled);
        Assert.True(RenderSettings.fog);
        Assert.Equal(CameraClearFlags.Skybox, camera.clearFlags);
        foreach (string part in new[] { "QuestDayNight_Sky", "QuestDayNight_View", "QuestDayNight_Radar", "QuestDayNight_Shafts", "QuestDayNight_Shadow" })
            Assert.Empty(Active(part));
        // Turning it back on must hide the level's sky again.
        Toggle("Day And Night");
        Run(0.1f);
        Assert.False(levelSky.enabled);
    }

    [Fact]
    public void Time_ButtonsAndSliderSetTheHourRecolourAtOnceAndItRunsUnlessPaused()
    {
        Run(1f);
        // 24 wraps round to 0.
        Set("Time (hour)", 24f);
        Assert.Equal(0f, Main.Hour.Value);
        Press("Noon");
        Run(0.5f);
        int noon = Zenith();
        Press("Midnight");
        // A single frame of 1 ms leaves almost no time to pass, so the darker zenith must come
        // from the Midnight press itself.
        Host.Run(Mod, 1, 0.001f);
        Assert.True(Zenith() < noon);
        // At least one sky renderer must carry a base map exactly 96 pixels wide.
        Assert.Contains(Drawn("QuestDayNight_Sky"), r => r.sharedMaterial.GetTexture("_BaseMap")?.width == 96);

        // With a 12-minute day, 24 hours pass in 720 s, one hour each 30 s. So 30 s after Sunrise
        // the hour is one past the Sunrise button's hour, 7.2 to two places.
        Set("Day Length (minutes)", 12f);
        Press("Sunrise");
        Run(30f);
        Assert.Equal(7.2f, Main.Hour.Value, 2);
        // With timeScale at 0 the clock must not move through the next 10 s.
        Time.timeScale = 0f;
        Run(10f);
        Assert.Equal(7.2f, Main.Hour.Value, 2);
    }

    /// <summary>The blue of the dome straight overhead.</summary>
    private static int Zenith()
    {
        Mesh dome = Drawn("QuestDayNight_Sky").Select(r => r.GetComponent<MeshFilter>()!.sharedMesh).First(m => m.name == "QuestDayNight_Dome");
        // This relies on the dome mesh keeping its overhead vertex last.
        return dome.colors32[dome.vertexCount - 1].b;
    }

    [Fact]
    public void Clouds_BakeTheDeckForTheAmountSlideItAndHideWhenOffUnlessRainOrStormForceThem()
    {
        Set("Cloud Amount", 0.2f);
        Run(0.5f);
        // The lit deck is picked by its render queue, 2507, so changing that queue breaks the
        // lookup.
        Renderer lit = Drawn("QuestDayNight_Sky").First(r => r.sharedMaterial.renderQueue == 2507);
        Material deck = lit.sharedMaterial;
        float thin = Cover(deck);
        Vector2 slid = deck.GetTextureOffset("_BaseMap");
        Set("Cloud Amount", 1f);
        Run(2f);
        // Full cover must raise the mean brightness of the baked deck by more than 0.1 over cover
        // 0.2.
        Assert.True(Cover(deck) > thin + 0.1f);
        // Two seconds later the texture offset must have moved, which shows the deck slides.
        Assert.NotEqual(slid.x, deck.GetTextureOffset("_BaseMap").x);

        // With clouds off the deck hides, but rain forces it back on.
        Toggle("Clouds");
        Run(0.1f);
        Assert.False(lit.enabled);
        Toggle("Rain");
        Run(0.1f);
        Assert.True(lit.enabled);

        // Thunder alone keeps the deck up through the storm, and its colours still follow the hour.
        Toggle("Rain");
        Toggle("Thunder");
        Press("Midnight");
        Run(0.5f);
        // The midnight colours are kept to compare with the noon mesh colours below.
        var night = lit.GetComponent<MeshFilter>()!.sharedMesh.colors32;
        Press("Noon");
        Run(0.5f);
        Assert.True(lit.enabled);
        Assert.NotEqual(night, lit.GetComponent<MeshFilter>()!.sharedMesh.colors32);
    }

    private static float Cover(Material deck) =>
        (float)((Texture2D)deck.GetTexture("_BaseMap")).GetPixels32().Average(p => p.r / 255.0);

    [Fact]
    public void Rain_FallsOnlyThroughOpenSkyOntoTheGroundSplashesNearTheEyesAndSoundsMuffledUnderARoof()
    {
        Set("Rain Amount", 1f);
        Toggle("Rain");
        Run(14f);

        // Over 1000 drops, none below the ground. None lower than 3 m inside the box x 6.5 to 9.5,
        // z -1.5 to 1.5, so drops must stop at whatever covers that box.
        var heads = DropHeads();
        Assert.True(heads.Count > 1000);
        Assert.All(heads, h => Assert.True(h.y > -0.01f));
        Assert.DoesNotContain(heads, h => h.y < 3f && h.x > 6.5f && h.x < 9.5f && h.z > -1.5f && h.z < 1.5f);
        Mesh drops = RainMesh();
        var v = drops.vertices;
        var c = drops.colors32;
        // A splash counts as shown when the first vertex colour of its quad has alpha above 0.
        var splashes = Enumerable.Range(MaxDrops, MaxSplashes).Where(q => c[q * 4].a > 0).Select(q => v[q * 4]).ToList();
        Assert.NotEmpty(splashes);
        // Shown splashes lie on the ground within 12.2 m horizontally of the origin.
        Assert.All(splashes, s => Assert.True(MathF.Abs(s.y) < 0.05f && MathF.Sqrt(s.x * s.x + s.z * s.z) < 12.2f));
        // The rain wall must follow the head to within 1 cm.
        Assert.True((Head - One("QuestDayNight_RainWall").transform.position).magnitude < 0.01f);
        Assert.Contains(Drawn("QuestDayNight_Sky"), r => r.GetComponent<MeshFilter>()!.sharedMesh.name == "QuestDayNight_Curtains");

        var sound = One("QuestDayNight_Rain").GetComponent<AudioSource>()!;
        var muffle = One("QuestDayNight_Rain").GetComponent<AudioLowPassFilter>()!;
        Assert.True(sound.isPlaying);
        Assert.Equal(2f, sound.clip.length);
        (float volume, float cutoff) open = (sound.volume, muffle.cutoffFrequency);
        // Under the roof, three seconds must bring the volume down by over 0.2 and the low-pass
        // cutoff down by over 10000 Hz from the open-air values kept above.
        MovePlayer(Level.UnderRoof);
        Run(3f);
        Assert.True(sound.volume < open.volume - 0.2f);
        Assert.True(muffle.cutoffFrequency < open.cutoff - 10000f);

        Toggle("Rain");
        // Five seconds after the rain stops, nothing of it is active and its sound has stopped.
        Run(5f);
        Assert.Empty(Active("QuestDayNight_Rain"));
        Assert.False(sound.isPlaying);
    }

    [Fact]
    public void Thunder_StrikesNowAndThenWithABoltAFlashAndARumbleDelayedByDistance()
    {
        var strikes = new List<(float X, float Z, bool Own)>();
        // The int argument is not needed here; only position and the own flag are kept.
        Action<float, float, int, bool> heard = (x, z, _, own) => strikes.Add((x, z, own));
        Sync.Struck += heard;
        try
        {
            // Long enough for any earlier rumble to have ended.
            Run(9f);
            Toggle("Thunder");
            Set("Thunder Distance (m)", 1000f);
            Run(0.5f);
            Press("Lightning Strike Now");
            var strike = Assert.Single(strikes);
            Assert.True(strike.Own);
            float distance = MathF.Sqrt(strike.X * strike.X + strike.Z * strike.Z);
            // With the distance slider at 1000, the forced strike must land between about 400 and
            // 1000 m horizontally from the origin.
            Assert.InRange(distance, 399f, 1001f);

            Host.Run(Mod, 1, 0.02f);
            Assert.Single(Active("QuestDayNight_Bolt"));
            Assert.Single(Active("QuestDayNight_StormGlow"));
            Assert.True(Storm.Light > 0f);
            var ears = One("QuestDayNight_Thunder").GetComponentsInChildren<AudioSource>(true);
            // The rumble waits for sound to travel at 343 m/s. For a strike 686 m away that is 2
            // s, or 100 frames of 0.02 s. One frame has run above, so 97 more stop short of
            // arrival, and the 6 after pass it.
            Host.Run(Mod, (int)(distance / 343f / 0.02f) - 3, 0.02f);
            Assert.DoesNotContain(ears, e => e.isPlaying);
            Host.Run(Mod, 6, 0.02f);
            Assert.Contains(ears, e => e.isPlaying);

            // Fifty seconds must bring at least two strikes of its own beyond the pressed one.
            Run(50f, 0.1f);
            Assert.True(strikes.Count >= 3);
        }
        finally
        {
            // Struck is static; the handler is removed so it cannot collect strikes in other
            // tests.
            Sync.Struck -= heard;
        }
    }

    [Fact]
    public void Tornado_ComesAtThePlayerAndSwingsTheLooseCratesButTheRigOnlyWhenAllowed()
    {
        Toggle("Tornado");
        // Toggled at the start, this leaves lifting off: the rig's bodies stay still until the
        // second toggle below.
        Toggle("Tornado Can Lift You");
        Run(0.1f);
        Press("Tornado Toward Me");
        // Tornado Toward Me puts the tornado 130 m from the head horizontally, to one decimal
        // place.
        Assert.Equal(130f, Horizontal(Tornado.Position - Engine.N(Head)), 1);
        Run(14f);

        Assert.True(Horizontal(Tornado.Position - Engine.N(Head)) < 60f);
        Mesh funnel = Drawn("QuestDayNight_Tornado").Select(r => r.GetComponent<MeshFilter>()!.sharedMesh).Single(m => m.name == "QuestDayNight_Funnel");
        // The foot is the mean of the funnel's first 28 vertices, so this relies on those forming
        // its bottom ring.
        var foot = funnel.vertices.Take(28).Aggregate(Vector3.zero, (s, p) => s + p) / 28f;
        Assert.True(Horizontal(Engine.N(foot) - Tornado.Position) < 1f);
        // The wall cloud's width is checked at 91.8 for the starting rating and at 195.8 after one
        // step of Tornado Rating.
        Assert.Equal(91.8f, One("QuestDayNight_WallCloud").transform.localScale.x, 1);
        Vector3 crate = Body("Crate 1").velocity;
        // A loose crate must be lifted and pushed sideways, while the kinematic crate keeps zero
        // velocity.
        Assert.True(crate.y > 1f && new Vector2(crate.x, crate.z) is var flat && flat.x * flat.x + flat.y * flat.y > 1f);
        Assert.Equal(Vector3.zero, Body("Crate 4 (kinematic)").velocity);
        var rig = Player.RigManager.physicsRig.GetComponentsInChildren<Rigidbody>(true);
        Assert.All(rig, b => Assert.Equal(Vector3.zero, b.velocity));
        Assert.True(One("QuestDayNight_Roar").GetComponent<AudioSource>()!.isPlaying);
        Assert.True(Sky.Green > 0.5f);

        // With lifting allowed, every body of the physics rig must now be moving.
        Toggle("Tornado Can Lift You");
        Run(0.5f);
        Assert.All(rig, b => Assert.NotEqual(Vector3.zero, b.velocity));
        Host.Element<EnumElement>("Tornado Rating").Next();
        Run(0.1f);
        Assert.Equal(195.8f, One("QuestDayNight_WallCloud").transform.localScale.x, 1);

        Toggle("Tornado");
        Run(5f);
        // Five seconds after the tornado is turned off, none of it is active.
        Assert.Empty(Active("QuestDayNight_Tornado"));
    }

    private static float Horizontal(System.Numerics.Vector3 v) => MathF.Sqrt(v.X * v.X + v.Z * v.Z);

    [Fact]
    public void RadarScreen_StandsAheadOfTheHeadAndSweepsTheWeatherAndTheTornado()
    {
        Run(2f);
        GameObject panel = One("QuestDayNight_Radar");
        // The panel sits at this offset from the head in world axes, to within 1 cm.
        Assert.True((Head + new Vector3(-0.24f, -0.3f, 0.5f) - panel.transform.position).magnitude < 0.01f);
        Assert.True(Screen.Shows("CLEAR", 6, 288, 2, 235));
        // The top-left pixel holds the screen's background colour.
        Assert.Equal(new Color32(28, 30, 36, 255).rgba, Screen.Pixel(0, 0).rgba);

        Toggle("Rain");
        Run(6f);
        Assert.True(Screen.Shows("RAIN IN THE AREA", 6, 288, 2, 235));
        // Rain must paint more than 5000 pixels of the screen.
        Assert.True(Screen.Coloured() > 5000);

        Toggle("Tornado");
        Press("Tornado Toward Me");
        Run(6f);
        Assert.True(Screen.Shows("EF3", 470, 5, 2, 255));
        Assert.True(Screen.Shows("TORNADO WARNING", 6, 286, 2, 255));
    }

    [Fact]
    public void NightDarknessAndAutoDaylight_DarkenTheNightBrightenADarkLevelByDayAndEaseForTheMenu()
    {
        Press("Midnight");
        Run(1f);
        float dark = Grade();
        Set("Night Darkness", 0f);
        Run(0.5f);
        Assert.True(Grade() > dark + 0.3f);
        Set("Night Darkness", 1f);
        Run(0.5f);
        // While the pop-up menu is open, the night must ease even at full darkness; the flag is
        // cleared after the check so later tests see the menu closed.
        Player.UIRig.popUpMenu.m_IsActivated = true;
        Run(0.5f);
        Assert.True(Grade() > dark + 0.3f);
        Player.UIRig.popUpMenu.m_IsActivated = false;

        Press("Noon");
        Run(5f);
        // At noon two view renderers are drawn, and one after Auto Daylight is toggled.
        Assert.Equal(2, Drawn("QuestDayNight_View").Length);
        Toggle("Auto Daylight");
        Run(5f);
        Assert.Single(Drawn("QuestDayNight_View"));
    }

    [Fact]
    public void Sunbeams_StandInTheLitCellsRoundThePlayerAndTheFlareShowsTowardALowSun()
    {
        // Beside the roof, with the noon sun high in the south.
        MovePlayer(new Vector3(4f, 0f, 0f));
        Run(6f);
        var cells = Beams();
        Assert.Contains(cells, c => c.x < 4f);
        Assert.All(cells, c => Assert.True(MathF.Abs(c.x - 4f) < 7.2f && MathF.Abs(c.z) < 7.2f));
        // Every beam cell stays within 7.2 m of the player on each axis, and none lies in the
        // roof's shade box.
        Assert.DoesNotContain(cells, c => c.x > 5.5f && c.x < 10.5f && c.z > -2.5f && c.z < 2f);

        MovePlayer(Vector3.zero);
        Press("Golden Hour");
        Set("Sunbeam Strength", 2f);
        // The view is turned almost along -x, low and toward the golden-hour sun, so the flare
        // shows. A wall put at x = -3 hides it, removing the wall brings it back, and turning to
        // +x hides it again.
        LookAt(new Vector3(-0.99f, 0.14f, 0.06f));
        Run(1f);
        GameObject flare = One("QuestDayNight_Flare");
        Material burst = flare.GetComponentsInChildren<MeshRenderer>(false).Select(r => r.sharedMaterial).Last();
        // With Sunbeam Strength at 2, the burst's red must lie between 1.5 and about 2.
        Assert.InRange(burst.GetColor("_BaseColor").r, 1.5f, 2.01f);
        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(-3f, 2f, 0f);
        wall.AddComponent<BoxCollider>().size = new Vector3(0.5f, 6f, 6f);
        Run(1f);
        Assert.Empty(Active("QuestDayNight_Flare"));
        Object.Destroy(wall);
        Run(1f);
        Assert.Single(Active("QuestDayNight_Flare"));
        LookAt(new Vector3(0.99f, 0f, 0f));
        Run(1f);
        Assert.Empty(Active("QuestDayNight_Flare"));

        // The helper ends with rain off again, so beams must come back by day.
        HeavyRainHides("QuestDayNight_Shafts");
        Assert.NotEmpty(Beams());
        Press("Midnight");
        Run(0.1f);
        Assert.Empty(Active("QuestDayNight_Shafts"));
        Press("Noon");
        Toggle("Sunbeams");
        Run(0.1f);
        Assert.Empty(Active("QuestDayNight_Shafts"));
    }

    /// <summary>Rain at amount 1 for 6 s hides the part; then 6 s with the rain off.</summary>
    private void HeavyRainHides(string part)
    {
        // Rain must be off on entry, since the helper flips it on and then off again.
        Set("Rain Amount", 1f);
        Toggle("Rain");
        Run(6f);
        Assert.Empty(Active(part));
        Toggle("Rain");
        Run(6f);
    }

    /// <summary>Where each drawn beam crosses head height: its cell's centre.</summary>
    private static List<Vector3> Beams()
    {
        Mesh mesh = Drawn("QuestDayNight_Shafts").Single().GetComponent<MeshFilter>()!.sharedMesh;
        var v = mesh.vertices;
        var cells = new List<Vector3>();
        // Each beam takes 12 vertices. Vertex 1 is read as its near end and vertex 4 gives its
        // downward direction; a point 4 m down from the near end is kept. Beams whose direction
        // has no length are skipped.
        for (int n = 0; n < v.Length / 12; n++)
        {
            Vector3 near = v[n * 12 + 1], down = v[n * 12 + 4] - near;
            if (down.sqrMagnitude > 1e-8f) cells.Add(near + down.normalized * 4f);
        }
        return cells;
    }

    [Fact]
    public void BodyShadow_CastsTheBodyAndItsItemsAwayFromTheSunButNotIndoorsInRainOrAtDusk()
    {
        Set("Time (hour)", 9f);
        Run(4f);
        var copies = Drawn("QuestDayNight_Shadow");
        // The shadow has one skinned copy of the body and two mesh copies of items named Part,
        // with alpha 0.55.
        var skin = Assert.Single(copies.OfType<SkinnedMeshRenderer>());
        Assert.Equal(2, copies.OfType<MeshRenderer>().Count(r => r.name == "Part"));
        Assert.Equal(0.55f, skin.sharedMaterial.GetColor("_Color").a, 2);
        // At 9 a.m. the shadow's root lies on the ground more than 0.5 m toward -x.
        Assert.True(skin.rootBone.position.x < -0.5f && MathF.Abs(skin.rootBone.position.y) < 0.05f);

        MovePlayer(Level.UnderRoof);
        Run(3f);
        Assert.Empty(Active("QuestDayNight_Shadow"));
        MovePlayer(Vector3.zero);
        Run(3f);
        Assert.NotEmpty(Active("QuestDayNight_Shadow"));
        HeavyRainHides("QuestDayNight_Shadow");
        Assert.NotEmpty(Active("QuestDayNight_Shadow"));
        // At 6 a.m. the shadow is gone.
        Set("Time (hour)", 6f);
        Run(0.5f);
        Assert.Empty(Active("QuestDayNight_Shadow"));
    }

    [Fact]
    public void SandboxRadius_LaysAThickFloorUnderTheLowestMapGeometrySizedByTheRadius()
    {
        Set("Sandbox Radius (m)", 1000f);
        Run(3f);
        GameObject floor = One("QuestDayNight_Sandbox");
        // The floor's top is placed at -1.3.
        Assert.Equal(-1.3f, floor.transform.position.y, 3);
        var box = floor.GetComponent<BoxCollider>()!;
        // Its box is twice the radius wide and 20 m thick, centred 10 m down so its top face is
        // the floor's height.
        Assert.Equal(new Vector3(2000f, 20f, 2000f), box.size);
        Assert.Equal(-10f, box.center.y);
        // The far clip plane is set to 1.25 times the radius, 1250 for 1000.
        Assert.Equal(1250f, Player.Head.GetComponent<Camera>()!.farClipPlane);
        // A ray down from 900 m out meets the top face 1.3 m below, within its 5 m reach.
        Assert.True(Physics.Raycast(new Vector3(900f, 0f, 0f), Vector3.down, 5f, -5, QueryTriggerInteraction.Ignore));

        Set("Sandbox Radius (m)", 0f);
        Run(0.1f);
        // A radius of 0 removes the floor.
        Assert.Empty(Active("QuestDayNight_Sandbox"));
    }

    [Fact]
    public void LevelChange_StartsTheRainTornadoSkySearchFloorAndShadowOver()
    {
        Toggle("Rain");
        Toggle("Tornado");
        Set("Sandbox Radius (m)", 50f);
        Run(14f);
        Press("Tornado Toward Me");
        Run(1f);

        Level.Load();
        // One frame after a level load the tornado is placed about 230 m away, the rain is cleared
        // to under 100 drops, and the floor and shadow are gone.
        Host.Run(Mod, 1, 0.05f);
        Assert.InRange(Horizontal(Tornado.Position - Engine.N(Head)), 229f, 231f);
        Assert.True(DropHeads().Count < 100);
        Assert.Empty(Active("QuestDayNight_Sandbox"));
        Assert.Empty(Active("QuestDayNight_Shadow"));
        // Within 2.75 s the level sky is hidden again and the floor is back, while the shadow
        // still stays away.
        Run(2.75f);
        Assert.False(One("SkyDome").GetComponent<MeshRenderer>()!.enabled);
        Assert.Single(Active("QuestDayNight_Sandbox"));
        Assert.Empty(Active("QuestDayNight_Shadow"));
    }

    [Fact]
    public void Sync_ReadWriteReleaseStrikeAtAndStruck()
    {
        var state = new float[Sync.Size];
        Sync.Read(state);
        // The first six values an untouched mod reports.
        Assert.Equal(new[] { 12f, 0f, 0f, 800f, 0f, 3f }, state.Take(6));

        var strikes = new List<bool>();
        Action<float, float, int, bool> heard = (_, _, _, own) => strikes.Add(own);
        Sync.Struck += heard;
        try
        {
            Toggle("Thunder");
            for (int second = 0; second < 15; second++)
            {
                // Writing each second holds the outside state; thunder is on, yet no strike of its
                // own happens while the state is written.
                Sync.Write(new[] { 20f, 0.8f, 1f, 600f, 1f, 4f, 100f, -50f, 0f, 1f, 0.9f, 1f });
                Run(1f);
            }
            Assert.Empty(strikes);
            Assert.Contains(Drawn("QuestDayNight_Sky"), r => r.GetComponent<MeshFilter>()!.sharedMesh.name == "QuestDayNight_Stars");
            Assert.True(DropHeads().Count > 1000);
            Sync.Read(state);
            Assert.Equal(new[] { 20f, 0.8f, 1f, 600f, 1f, 4f }, state.Take(6));
            Assert.Equal(4, Tornado.Rating);
            Assert.True(Tornado.Position.X > 100f && MathF.Abs(Tornado.Position.Z + 50f) < 1f);
            Assert.Equal(12f, Main.Hour.Value);
            // A requested strike reaches Struck marked as not the mod's own.
            Sync.StrikeAt(10f, 20f, 7);
            Assert.Equal(new[] { false }, strikes);

            // Six seconds without writes hand the state back to the mod's own. The hour again
            // matches Hour, the second value returns to 0, and the stars and rain are gone.
            Run(6f);
            Sync.Read(state);
            Assert.Equal(Main.Hour.Value, state[0]);
            Assert.Equal(0f, state[1]);
            Assert.DoesNotContain(Drawn("QuestDayNight_Sky"), r => r.GetComponent<MeshFilter>()!.sharedMesh.name == "QuestDayNight_Stars");
            Assert.Empty(Active("QuestDayNight_Rain"));
            // Release after a write returns at once to the mod's own hour.
            Sync.Write(new[] { 20f });
            Sync.Release();
            Sync.Read(state);
            Assert.Equal(Main.Hour.Value, state[0]);
        }
        finally
        {
            Sync.Struck -= heard;
        }
    }

    [Fact]
    public void Settings_AreSavedOnEachChangeAndReadBackAtTheNextStart()
    {
        Toggle("Rain");
        Set("Cloud Amount", 0.3f);
        Host.Element<EnumElement>("Tornado Rating").Next();
        // Each change is written to the file with no explicit Save.
        string saved = File.ReadAllText("UserData/MelonPreferences.cfg");
        Assert.Contains("Rain = true", saved);

        // A second start must read every changed value back, the rating one step on at EF4.
        Mod = Host.Start();
        Assert.True(Host.Element<BoolElement>("Rain").Value);
        Assert.Equal(0.3f, Host.Element<FloatElement>("Cloud Amount").Value);
        Assert.Equal(Main.Rating.EF4, Host.Element<EnumElement>("Tornado Rating").Value);
    }

    [Fact]
    public void AFaultInAFrame_IsLoggedAtMostOnceIn10SecondsAndTheFramesGoOn()
    {
        Run(2f);
        GameObject panel = One("QuestDayNight_Radar");
        // The radar's picture can no longer be written, so every frame fails at its upload.
        ((Texture2D)panel.GetComponent<MeshRenderer>()!.sharedMaterial.GetTexture("_BaseMap")).Apply(false, true);
        float hour = Main.Hour.Value;
        try
        {
            Run(15f);
            // Fifteen seconds of failing frames give only two warnings, the first at once and one
            // ten seconds later.
            Assert.Equal(2, Warnings);
            Assert.Contains("[WARNING] Day and night: ", Log.ToString());
            // The hour still advances, so frames keep running past the fault.
            Assert.True(Main.Hour.Value > hour + 0.2f);
        }
        finally
        {
            // A new screen is built for the tests after this one.
            Object.Destroy(panel);
        }
    }
}
