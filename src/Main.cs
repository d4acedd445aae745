/*
 * Sets up the weather mod: it registers saved preferences, builds a BoneMenu page whose controls
 * edit them, and drives the sky every frame. OnInitializeMelon creates every preference entry and
 * hooks level loads to Sky.OnLevelLoaded. OnLateInitializeMelon then reads those entries as the
 * starting values of its menu controls. Each control writes its entry and saves the file, and the
 * hour and rain controls also call Sky.Refresh. OnLateUpdate calls Sky.Tick inside a guard, so a
 * failing frame logs at most one warning every ten seconds instead of stopping the mod.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(QuestDayNight.Main), "Quest Day Night", QuestDayNight.Main.Version, "")]

namespace QuestDayNight;

public class Main : MelonMod
{
    /// <summary>
    /// Also fed to the assembly's MelonInfo attribute above, so it has to stay a compile-time
    /// constant.
    /// </summary>
    internal const string Version = "2.1.0";

    /// <summary>
    /// Numbering starts at 1, so EF1 to EF5 convert to the integers 1 to 5 that TornadoRating
    /// stores.
    /// </summary>
    public enum Rating { EF1 = 1, EF2, EF3, EF4, EF5 }

    /// <summary>
    /// Null until OnInitializeMelon assigns it, so nothing may log before then.
    /// </summary>
    internal static MelonLogger.Instance Log = null!;

    private static MelonPreferences_Category? _prefs;
    /// <summary>
    /// These entries stay null until OnInitializeMelon creates them. Now reads them whenever Sync
    /// is not live, and the menu reads them for its initial values.
    /// </summary>
    internal static MelonPreferences_Entry<bool> On = null!, TimeRuns = null!, Clouds = null!;
    internal static MelonPreferences_Entry<bool> AutoDaylight = null!, Flare = null!, Shadows = null!;
    internal static MelonPreferences_Entry<bool> Rain = null!, Thunder = null!;
    internal static MelonPreferences_Entry<bool> TornadoOn = null!, TornadoLifts = null!, RadarOn = null!;
    internal static MelonPreferences_Entry<float> Hour = null!, DayMinutes = null!, CloudAmount = null!;
    internal static MelonPreferences_Entry<float> NightDarkness = null!, FlareStrength = null!, SandboxRadius = null!;
    internal static MelonPreferences_Entry<float> ShadowDarkness = null!, RainAmount = null!, ThunderDistance = null!;
    internal static MelonPreferences_Entry<int> TornadoRating = null!;
    /// <summary>
    /// The unscaled time before which further errors from Sky.Tick are dropped unlogged.
    /// </summary>
    private static float _nextError;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        // Entries are saved under this category and these identifiers, so renaming one leaves its
        // earlier saved value behind.
        _prefs = MelonPreferences.CreateCategory("QuestDayNight");
        On = _prefs.CreateEntry("On", true, "Day and night on");
        Hour = _prefs.CreateEntry("Hour", 12f, "The time of day (0-24)");
        TimeRuns = _prefs.CreateEntry("TimeRuns", true, "Time passes by itself");
        DayMinutes = _prefs.CreateEntry("DayMinutes", 24f, "Real minutes in a whole day");
        Clouds = _prefs.CreateEntry("Clouds", true, "Clouds");
        CloudAmount = _prefs.CreateEntry("CloudAmount", 0.5f, "How cloudy (0-1)");
        NightDarkness = _prefs.CreateEntry("NightDarkness", 1f, "How dark night is (0-1)");
        AutoDaylight = _prefs.CreateEntry("AutoDaylight", true, "Brighten dark maps in the daytime");
        Flare = _prefs.CreateEntry("LensFlare", true, "Sunbeams fanning out from the sun across the sky");
        FlareStrength = _prefs.CreateEntry("FlareStrength", 1f, "How strong the sunbeams are");
        SandboxRadius = _prefs.CreateEntry("SandboxRadius", 0f, "How far out a flat floor reaches around you, in metres (0 = none)");
        Shadows = _prefs.CreateEntry("Shadows", true, "Your body and weapons cast a shadow from the sun");
        ShadowDarkness = _prefs.CreateEntry("ShadowDarkness", 0.55f, "How dark your shadow is (0-1)");
        Rain = _prefs.CreateEntry("Rain", false, "Rain: streaks and splashes round you (not under a roof), its sound, a grey sky");
        RainAmount = _prefs.CreateEntry("RainAmount", 0.7f, "How hard it rains (0.1-1)");
        Thunder = _prefs.CreateEntry("Thunder", false, "Thunderstorms: lightning in the sky and thunder now and then");
        ThunderDistance = _prefs.CreateEntry("ThunderDistance", 800f, "How far away lightning strikes, in metres (50 = right on top of you)");
        TornadoOn = _prefs.CreateEntry("Tornado", false, "A tornado on the map: dark green storm sky, its wind and roar");
        // Saved as a plain int with no bounds of its own, so a hand-edited file can hold any
        // number. The menu clamps it only for display.
        TornadoRating = _prefs.CreateEntry("TornadoRating", 3, "Its strength on the Enhanced Fujita scale (1-5)");
        TornadoLifts = _prefs.CreateEntry("TornadoLiftsYou", true, "Its wind can push and lift you too");
        RadarOn = _prefs.CreateEntry("RadarScreen", true, "The weather radar screen at your lower left");

        // A new map is a new sky.
        Hooking.OnLevelLoaded += _ => Sky.OnLevelLoaded();
    }

    public override void OnLateInitializeMelon()
    {
        // MelonLoader runs this after every OnInitializeMelon, so all entries read below already
        // exist.
        var page = Page.Root.CreatePage("Quest Day Night", new Color(1f, 0.75f, 0.3f));

        page.CreateBool("Day And Night", Color.white, On.Value, v => { On.Value = v; Save(); });
        // Goes through SetHour, so the value wraps into range and the sky updates at once instead
        // of only being stored.
        page.CreateFloat("Time (hour)", Color.white, Hour.Value, 0.5f, 0f, 24f, v =>
        {
            SetHour(v);
        });
        page.CreateFunction("Sunrise", new Color(1f, 0.7f, 0.4f), () => SetHour(6.2f));
        page.CreateFunction("Noon", new Color(1f, 1f, 0.7f), () => SetHour(12f));
        page.CreateFunction("Golden Hour", new Color(1f, 0.85f, 0.55f), () => SetHour(17.4f));
        page.CreateFunction("Sunset", new Color(1f, 0.5f, 0.3f), () => SetHour(17.8f));
        page.CreateFunction("Midnight", new Color(0.5f, 0.6f, 1f), () => SetHour(0f));
        page.CreateBool("Time Runs", Color.white, TimeRuns.Value, v => { TimeRuns.Value = v; Save(); });
        page.CreateFloat("Day Length (minutes)", Color.white, DayMinutes.Value, 2f, 2f, 120f, v =>
        {
            DayMinutes.Value = v;
            Save();
        });
        page.CreateBool("Clouds", Color.white, Clouds.Value, v => { Clouds.Value = v; Save(); });
        page.CreateFloat("Cloud Amount", Color.white, CloudAmount.Value, 0.1f, 0.1f, 1f, v =>
        {
            CloudAmount.Value = v;
            Save();
        });
        var storm = new Color(0.6f, 0.75f, 1f);
        // Unlike most toggles here, this one also calls Sky.Refresh so the change shows
        // immediately.
        page.CreateBool("Rain", storm, Rain.Value, v => { Rain.Value = v; Save(); Sky.Refresh(); });
        page.CreateFloat("Rain Amount", storm, RainAmount.Value, 0.1f, 0.1f, 1f, v =>
        {
            RainAmount.Value = v;
            Save();
        });
        var flash = new Color(0.75f, 0.7f, 1f);
        page.CreateBool("Thunder", flash, Thunder.Value, v => { Thunder.Value = v; Save(); });
        page.CreateFloat("Thunder Distance (m)", flash, ThunderDistance.Value, 50f, 50f, 5000f,
            v =>
            {
                ThunderDistance.Value = v;
                Save();
            });
        // Storm.Strike is passed as the callback itself and runs each time the button is pressed.
        page.CreateFunction("Lightning Strike Now", new Color(0.85f, 0.85f, 1f), Storm.Strike);

        var tornado = new Color(0.55f, 0.85f, 0.6f);
        page.CreateBool("Tornado", tornado, TornadoOn.Value, v => { TornadoOn.Value = v; Save(); });
        page.CreateEnum("Tornado Rating", tornado,
            (Rating)Math.Clamp(TornadoRating.Value, 1, 5), v => { TornadoRating.Value = Convert.ToInt32(v); Save(); });
        page.CreateBool("Tornado Can Lift You", tornado, TornadoLifts.Value,
            v => { TornadoLifts.Value = v; Save(); });
        page.CreateFunction("Tornado Toward Me", new Color(1f, 0.55f, 0.45f), Tornado.Toward);
        page.CreateBool("Radar Screen", tornado, RadarOn.Value, v => { RadarOn.Value = v; Save(); });

        page.CreateFloat("Night Darkness", Color.white, NightDarkness.Value, 0.1f, 0f, 1f, v =>
        {
            NightDarkness.Value = v;
            Save();
        });
        page.CreateBool("Auto Daylight", Color.white, AutoDaylight.Value,
            v => { AutoDaylight.Value = v; Save(); });
        page.CreateBool("Sunbeams", Color.white, Flare.Value, v => { Flare.Value = v; Save(); });
        page.CreateFloat("Sunbeam Strength", Color.white, FlareStrength.Value, 0.25f, 0.25f, 3f, v =>
        {
            FlareStrength.Value = v;
            Save();
        });
        page.CreateBool("Body Shadow", Color.white, Shadows.Value,
            v => { Shadows.Value = v; Save(); });
        page.CreateFloat("Shadow Darkness", Color.white, ShadowDarkness.Value, 0.05f, 0.05f, 1f, v =>
        {
            ShadowDarkness.Value = v;
            Save();
        });
        // Upper limit is float.MaxValue, so in effect only the lower bound of 0 applies.
        page.CreateFloat("Sandbox Radius (m)", Color.white, SandboxRadius.Value, 10f, 0f, float.MaxValue,
            v =>
            {
                SandboxRadius.Value = v;
                Save();
            });
    }

    /// <summary>
    /// Wraps any hour into the range 0 to under 24, saves it, and refreshes the sky. For example,
    /// 24 from the slider's top becomes 0, 25.5 becomes 1.5, and -1 becomes 23.
    /// </summary>
    private static void SetHour(float hour)
    {
        Hour.Value = Mathf.Repeat(hour, 24f);
        Save();
        Sky.Refresh();
    }

    /// <summary>
    /// Does nothing while _prefs is still null, that is, before OnInitializeMelon.
    /// </summary>
    internal static void Save() => _prefs?.SaveToFile(false);

    public override void OnLateUpdate()
    {
        try
        {
            Sky.Tick();
        }
        catch (Exception error)
        {
            // Example: an error at time 3 is logged and sets the limit to 13. Later errors are
            // swallowed silently until 13, and the next frame still calls Sky.Tick.
            if (Time.unscaledTime < _nextError) return;
            _nextError = Time.unscaledTime + 10f;
            Log.Warning($"Day and night: {error.Message}");
        }
    }
}
