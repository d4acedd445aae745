using System;

namespace QuestDayNight;

/// <summary>
/// What the weather is doing right now, whichever computer this is.
///
/// When another computer's host is driving, its numbers are what this is,
/// and the preferences back away until it stops.
/// </summary>
internal static class Now
{
    internal static float Hour => Sync.Live ? Sync.State[0] : Main.Hour.Value;

    /// <summary>
    /// How hard it is raining, 0 to 1.
    /// </summary>
    internal static float Rain => Sync.Live ? Sync.State[1]
        : Main.Rain.Value ? Math.Clamp(Main.RainAmount.Value, 0.1f, 1f) : 0;
    /// <summary>
    /// Flags travel as floats; anything above 0.5 counts as true.
    /// </summary>
    internal static bool Thunder => Sync.Live ? Sync.State[2] > 0.5f : Main.Thunder.Value;
    internal static float ThunderDistance => Sync.Live ? Sync.State[3] : Main.ThunderDistance.Value;
    internal static bool Tornado => Sync.Live ? Sync.State[4] > 0.5f : Main.TornadoOn.Value;
    /// <summary>
    /// Truncates, so 2.9 becomes 2. It is not clamped to 1..5.
    /// </summary>
    internal static int Rating => Sync.Live ? (int)Sync.State[5] : Main.TornadoRating.Value;
    internal static bool Clouds => Sync.Live ? Sync.State[9] > 0.5f : Main.Clouds.Value;
    internal static float CloudAmount => Sync.Live ? Sync.State[10] : Main.CloudAmount.Value;
}
