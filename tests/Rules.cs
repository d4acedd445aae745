/*
 * Runs xunit tests on the `Game` harness. Each test sets preferences with `Set`, `Toggle` or
 * `Press`, or sends a synced message through `Sync.Write`. It then advances time with `Run` or
 * with `Host.Run(Mod, frames, step)`. Finally it asserts on scene objects, on `Now`, or on pure
 * `Engine` helpers. Tests share the scene and static state, so a test that subscribes to an event
 * removes the handler in `finally`.
 */
using System;
using System.Linq;
using QuestDayNight.Example;
using UnityEngine;
using Xunit;

namespace QuestDayNight.Tests;

/// <summary>The rules the jobs rest on, each test catching a real fault in one of them.</summary>
public class Rules : Game
{
    [Fact]
    public void Clock_RunsOnPastMidnightIntoTheNewDay()
    {
        // If a 12-minute day spreads 24 hours over 720 s, then 45 s add 1.5 hours, and 23.5 + 1.5
        // wraps past 24 to 1.0.
        Set("Day Length (minutes)", 12f);
        Set("Time (hour)", 23.5f);
        Run(45f);
        Assert.Equal(1f, Main.Hour.Value, 2);
    }

    [Fact]
    public void Now_ReadsTheSyncedNumbersWhileLiveAndThePreferencesAfterReleaseOrSilence()
    {
        Toggle("Rain");
        Main.RainAmount.Value = 0.05f;
        // The rain preference was set to 0.05, yet the test expects 0.1 while no message is live.
        Assert.Equal(0.1f, Now.Rain);

        // With these values, 0.6 reads as thunder on and 0.4 as tornado off, and 2.9 truncates to
        // rating 2.
        Sync.Write(new[] { 3f, 0.4f, 0.6f, 200f, 0.4f, 2.9f, 0f, 0f, 0f, 0.2f, 0.3f });
        Assert.Equal((3f, 0.4f, true, 200f, false, 2, false, 0.3f),
            (Now.Hour, Now.Rain, Now.Thunder, Now.ThunderDistance, Now.Tornado, Now.Rating, Now.Clouds, Now.CloudAmount));
        // A one-value message changes only the hour, and the rain from the previous message stays.
        Sync.Write(new[] { 5f });
        Assert.Equal((5f, 0.4f), (Now.Hour, Now.Rain));
        // After 2.5 s with no new message the synced hour still holds. By 3.5 s `Now` has fallen
        // back to the preferences, so the silence limit lies between those two times.
        Run(2.5f);
        Assert.Equal(5f, Now.Hour);
        Run(1f);
        Assert.Equal((Main.Hour.Value, 0.1f), (Now.Hour, Now.Rain));

        Sync.Write(new[] { 5f });
        // `Release` drops the synced values at once, without waiting for silence.
        Sync.Release();
        Assert.Equal(Main.Hour.Value, Now.Hour);
    }

    [Fact]
    public void Thunder_RumblesWhenTheSoundArrivesDullerWithDistanceAndNeverLaterThan14Seconds()
    {
        // Any rumble of an earlier test has ended by now; the three rumbles are made while it is on.
        Run(9.5f);
        Toggle("Thunder");
        Run(0.2f);
        Toggle("Thunder");
        // Passing `true` also gathers inactive sources, so a source that has not started yet is
        // still in the list.
        var ears = One("QuestDayNight_Thunder").GetComponentsInChildren<AudioSource>(true);

        Storm.StrikeAt(Head.x + 300f, Head.z, 1, own: true);
        // Sixteen frames of 0.05 s make 0.8 s, and three more make 0.95 s. At roughly 343 m/s,
        // sound needs about 0.87 s to cover 300 m, so the rumble must start between the two
        // checks.
        Host.Run(Mod, 16, 0.05f);
        Assert.DoesNotContain(ears, e => e.isPlaying);
        Host.Run(Mod, 3, 0.05f);
        AudioSource near = Assert.Single(ears, e => e.isPlaying);
        Assert.Equal("QuestDayNight_Thunder0", near.clip.name);
        Assert.Equal(8893.9f, near.GetComponent<AudioLowPassFilter>()!.cutoffFrequency, 0);

        Storm.StrikeAt(Head.x + 6000f, Head.z, 2, own: true);
        // At that speed 6000 m would take about 17.5 s. The rumble is expected between 13.9 s and
        // 14.1 s instead, which is the 14-second cap.
        Run(13.9f);
        Assert.DoesNotContain(ears, e => e.isPlaying && e.clip.name == "QuestDayNight_Thunder2");
        Run(0.2f);
        AudioSource far = Assert.Single(ears, e => e.isPlaying && e.clip.name == "QuestDayNight_Thunder2");
        Assert.Equal(713.75f, far.GetComponent<AudioLowPassFilter>()!.cutoffFrequency, 0);
        Assert.True(far.volume < near.volume);
    }

    [Fact]
    public void Struck_ASubscriberThatThrowsDoesNotStopTheStrike()
    {
        // The handler takes four arguments and always throws. The test expects the bolt to appear
        // anyway and no warning to be counted.
        Action<float, float, int, bool> faulty = (_, _, _, _) => throw new InvalidOperationException("a faulty subscriber");
        Sync.Struck += faulty;
        try
        {
            Run(0.1f);
            Sync.StrikeAt(Head.x + 100f, Head.z, 3);
            Host.Run(Mod, 1, 0.02f);
            Assert.Single(Active("QuestDayNight_Bolt"));
            Assert.Equal(0, Warnings);
        }
        finally
        {
            // Removing the handler here keeps the throwing subscriber out of every later test,
            // even when an assertion fails.
            Sync.Struck -= faulty;
        }
    }

    [Fact]
    public void Rain_KeepsOffCoveredColumnsAtNegativeCoordinatesToo()
    {
        var shelter = new GameObject("Shelter");
        shelter.transform.position = new Vector3(-40f, 3.2f, -40f);
        // The roof spans x and z from -44 to -36 at a height of about 3.2. The checks below use
        // the inner square from -42 to -38, which leaves a 2 m margin from the edge.
        shelter.AddComponent<BoxCollider>().size = new Vector3(8f, 0.4f, 8f);
        MovePlayer(new Vector3(-36f, 0f, -30f));
        Set("Rain Amount", 1f);
        Toggle("Rain");
        Run(14f);

        var heads = DropHeads();
        Assert.True(heads.Count > 1000);
        Assert.DoesNotContain(heads, h => h.y < 3f && h.x > -42f && h.x < -38f && h.z > -42f && h.z < -38f);
        // Drops below 3 m exist outside the roof at x and z below -44, so an empty result can't
        // pass by having no low drops at all.
        Assert.Contains(heads, h => h.y < 3f && h.x < -44f && h.z < -44f);
    }

    /// <summary>A synced message: clear skies and a tornado of this rating at (x, z), heading +X.</summary>
    private static float[] Tornado(float x, float z, float rating) => new[] { 12f, 0f, 0f, 800f, 1f, rating, x, z, 0f, 1f, 0.5f, 1f };

    [Fact]
    public void Tornado_ClampsItsRatingAndFollowsTheSyncedPositionEasingWhenNearAndJumpingWhenFar()
    {
        // The rating of 9 is clamped to 5. The funnel then advances 0.4 m in the 0.05 s frame,
        // which is 8 m/s along +X.
        Sync.Write(Tornado(100f, 0f, 9f));
        Host.Run(Mod, 1, 0.05f);
        Assert.Equal(5, QuestDayNight.Tornado.Rating);
        Assert.Equal(100.4f, QuestDayNight.Tornado.Position.X, 2);

        // The rating of 0 is clamped to 1. The new position lies 19.6 m away, so the funnel eases
        // only partway toward it.
        Sync.Write(Tornado(120f, 0f, 0f));
        Host.Run(Mod, 1, 0.05f);
        Assert.Equal(1, QuestDayNight.Tornado.Rating);
        Assert.InRange(QuestDayNight.Tornado.Position.X, 101f, 110f);

        // The 300 m target is far, so the funnel jumps there, and the same frame then adds 0.25 m
        // of travel.
        Sync.Write(Tornado(300f, 0f, 1f));
        Host.Run(Mod, 1, 0.05f);
        Assert.Equal(300.25f, QuestDayNight.Tornado.Position.X, 2);
    }

    [Fact]
    public void TornadoWind_FadesWithDistanceFromTheFunnelToNothingPastItsReach()
    {
        Rigidbody Crate(string name, float x)
        {
            var crate = new GameObject(name);
            crate.transform.position = new Vector3(x, 0.5f, 40f);
            crate.AddComponent<BoxCollider>();
            return crate.AddComponent<Rigidbody>();
        }
        // EF3 reaches 58 m, at full strength out to 35 m.
        Rigidbody near = Crate("Near", 10f), mid = Crate("Mid", 45f), far = Crate("Far", 70f);
        // The message is written before each of the 40 frames (2 s in all), so the synced funnel
        // stays at (0, 40). The crates sit 10 m, 45 m and 70 m from it.
        for (int frame = 0; frame < 40; frame++)
        {
            Sync.Write(Tornado(0f, 40f, 3f));
            Host.Run(Mod, 1, 0.05f);
        }
        Assert.True(near.velocity.magnitude > mid.velocity.magnitude * 2f);
        Assert.True(mid.velocity.magnitude > 0.1f);
        Assert.Equal(Vector3.zero, far.velocity);
    }

    [Fact]
    public void Radar_ShowsThe12HourClockCalmAsBlackAndAnEmergencyFromEF4()
    {
        // With time stopped by this toggle, the hour set next stays fixed for the clock readout.
        Toggle("Time Runs");
        Set("Time (hour)", 0f);
        Run(3f);
        Assert.True(Screen.Shows("KQDN  0.5 DEG  12:00 AM", 6, 5, 2, 235));
        Assert.Equal(0, Screen.Coloured());
        Set("Time (hour)", 14.75f);
        Run(3f);
        // Hour 14.75 shows as 2:45 PM, and hour 0 above shows as 12:00 AM.
        Assert.True(Screen.Shows("KQDN  0.5 DEG  2:45 PM", 6, 5, 2, 235));

        Toggle("Tornado");
        Host.Element<BoneLib.BoneMenu.EnumElement>("Tornado Rating").Next();
        Press("Tornado Toward Me");
        // The emergency blinks at 1 Hz; frames of 0.03 s put the sweeps' ends at every phase of it.
        bool emergency = false;
        for (int step = 0; step < 100; step++)
        {
            // Each step runs seven frames of 0.03 s, and 100 steps cover 21 s.
            Run(0.21f, 0.03f);
            emergency |= Screen.Shows("TORNADO EMERGENCY", 6, 286, 2, 255);
            Assert.False(Screen.Shows("TORNADO WARNING", 6, 286, 2, 255));
        }
        Assert.True(emergency);
    }

    [Fact]
    public void Grade_KeepsOnlyPartOfTheNightsDarknessIndoors()
    {
        Press("Midnight");
        Run(3f);
        float outdoors = Grade();
        MovePlayer(Level.UnderRoof);
        Run(3f);
        // Moving under the roof must brighten the grade by more than 0.2, so indoors keeps only
        // part of the night's darkness.
        Assert.True(Grade() > outdoors + 0.2f);
    }

    [Fact]
    public void BodyShadow_FitsAPlaneToEachSurfaceAndKeepsEachInItsSlotWhenAnotherGrows()
    {
        var step = new GameObject("Step");
        step.transform.position = new Vector3(-2f, 0.15f, 0f);
        // The box is centred at 0.15 with a height of 0.3, so its top is at 0.3. The shadow is
        // expected 1 cm above the ground (0.01) and 1 cm above the step (0.31).
        step.AddComponent<BoxCollider>().size = new Vector3(4f, 0.3f, 4f);
        Set("Time (hour)", 9f);
        Run(4f);
        var before = Surfaces();
        Assert.Equal(new[] { 0.01f, 0.31f }, before.Select(s => s.Height).OrderBy(h => h).ToArray(), new Close());

        MovePlayer(new Vector3(1.6f, 0f, 0f));
        Run(2f);
        var after = Surfaces();
        // The same roots in the same order show that each surface kept its slot after the player
        // moved.
        Assert.Equal(before.Select(s => s.Root), after.Select(s => s.Root));
        Assert.Equal(before.Select(s => s.Height), after.Select(s => s.Height), new Close());
    }

    /// <summary>The shown surfaces of the shadow and the height each is cast at.</summary>
    private static (GameObject Root, float Height)[] Surfaces() =>
        Active("Surface").Select(s => (s, s.GetComponentsInChildren<Transform>(true).First(t => t.name == "Outer").position.y)).ToArray();

    private sealed class Close : System.Collections.Generic.IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => MathF.Abs(a - b) < 0.02f;
        /// <summary>
        /// Every value hashes to 0, so equality rests only on the 0.02 tolerance in `Equals`.
        /// </summary>
        public int GetHashCode(float a) => 0;
    }

    [Fact]
    public void Sandbox_GoesUnderTheLowestGeometryNearbyFollowsTheRadiusAndOnlyRaisesTheFarClip()
    {
        void Geometry(string name, Vector3 at)
        {
            var g = new GameObject(name);
            g.transform.position = at;
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(4f, 2f, 4f)) };
            g.AddComponent<MeshRenderer>();
        }
        // The pit's mesh is 2 m tall around y = -4, so its bottom sits at -5. The floor is
        // expected 0.3 m lower, at -5.3. The two far meshes must not pull the floor down.
        Geometry("Pit", new Vector3(30f, -4f, 0f));
        Geometry("Far away", new Vector3(500f, -50f, 0f));
        Geometry("Far below", new Vector3(10f, -200f, 0f));
        Set("Sandbox Radius (m)", 2000f);
        Run(3f);
        GameObject floor = One("QuestDayNight_Sandbox");
        Assert.Equal(-5.3f, floor.transform.position.y, 3);
        Camera camera = BoneLib.Player.Head.GetComponent<Camera>()!;
        Assert.Equal(2500f, camera.farClipPlane);

        Set("Sandbox Radius (m)", 300f);
        Run(0.1f);
        // A radius of 300 gives a floor 600 m wide. A texture scale of 200 over those 600 m
        // repeats the tile every 3 m.
        Assert.Equal(new Vector3(600f, 20f, 600f), floor.GetComponent<BoxCollider>()!.size);
        Assert.Equal(200f, floor.GetComponentsInChildren<MeshRenderer>(false).Single().sharedMaterial.GetTextureScale("_BaseMap").x, 3);
        // The far clip stays at 2500 after the radius shrinks, so it is only ever raised.
        Assert.Equal(2500f, camera.farClipPlane);
    }

    [Fact]
    public void Engine_PacksColoursAsTheEngineReadsThemAndLooksAlongTheForwardGiven()
    {
        // `Lit` gives grey 100 with alpha 200. `Grey(100)` is opaque, since 0x64 is 100, and
        // `White(300)` is clamped to full white.
        var lit = new Color32 { rgba = Engine.Lit(100, 200) };
        Assert.Equal((100, 100, 100, 200), (lit.r, lit.g, lit.b, lit.a));
        Assert.Equal(unchecked((int)0xFF646464), Engine.Grey(100));
        Assert.Equal(unchecked((int)0xFFFFFFFF), Engine.White(300));

        // The forward vector need not be unit length, and a forward parallel to up must still give
        // a valid rotation.
        Quaternion back = Engine.Look(new System.Numerics.Vector3(0f, 0f, -2f), System.Numerics.Vector3.UnitY);
        Assert.True((back * Vector3.forward - new Vector3(0f, 0f, -1f)).magnitude < 1e-5f);
        Assert.True((back * Vector3.up - Vector3.up).magnitude < 1e-5f);
        Quaternion up = Engine.Look(System.Numerics.Vector3.UnitY, System.Numerics.Vector3.UnitY);
        Assert.True((up * Vector3.forward - Vector3.up).magnitude < 1e-5f);
        // A step of 0.25 from 0.9 would pass 1, so `Toward` stops at the target.
        Assert.Equal(1f, Engine.Toward(0.9f, 1f, 0.25f));
        // Here t is 2.5/10 = 0.25, and 3t² − 2t³ = 0.1875 − 0.03125 = 0.15625.
        Assert.Equal(0.15625f, Engine.Smooth(0f, 10f, 2.5f));
    }
}
