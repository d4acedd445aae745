using System;

namespace QuestDayNight;

/// <summary>
/// Weather someone else's host has, for when this mod is not the one driving it.
/// </summary>
public static class Sync
{
    /// <summary>The numbers one message has to carry.</summary>
    public const int Size = 12;   // hour, rain, thunder, how far, tornado,
                                  // rating, its ground position, its heading, clouds,
                                  // how much cloud, whether it is touching down

    internal static readonly float[] State = new float[Size];
    /// <summary>
    /// While true, Now reads State instead of the preferences.
    /// </summary>
    internal static bool Live;
    /// <summary>
    /// Unscaled time of the latest Write.
    /// </summary>
    internal static float At;

    public static event Action<float, float, int, bool>? Struck;

    /// <summary>
    /// into must hold at least Size floats. While Live, this sends back what was received.
    /// </summary>
    public static void Read(float[] into)
    {
        into[0] = Now.Hour;
        into[1] = Now.Rain;
        into[2] = Now.Thunder ? 1 : 0;
        into[3] = Now.ThunderDistance;
        into[4] = Now.Tornado ? 1 : 0;
        into[5] = Now.Rating;
        into[6] = Tornado.Position.X;
        into[7] = Tornado.Position.Z;
        // The heading as an angle in radians from +X toward +Z. For example, a heading of (0, 1)
        // gives π/2.
        into[8] = MathF.Atan2(Tornado.Heading.Z, Tornado.Heading.X);
        into[9] = Now.Clouds ? 1 : 0;
        into[10] = Now.CloudAmount;
        into[11] = Tornado.Down ? 1 : 0;
    }

    public static void Write(float[] from)
    {
        // Copies at most Size values. A shorter message leaves the remaining slots as the last
        // message had them, and extra values are ignored.
        Array.Copy(from, State, Math.Min(from.Length, Size));
        Live = true;
        At = UnityEngine.Time.unscaledTime;
    }

    /// <summary>
    /// State is kept, but the preferences take over again.
    /// </summary>
    public static void Release() => Live = false;

    /// <summary>
    /// Shows a strike somebody else's host has thrown, in its own place
    /// and its own voice, without sending it on again.
    /// </summary>
    public static void StrikeAt(float x, float z, int seed) =>
        Storm.StrikeAt(x, z, seed, false);

    internal static void OnStruck(float x, float z, int seed, bool own)
    {
        try
        {
            // A subscriber's exception is swallowed so it cannot break the strike. Subscribers
            // after the one that threw are not called.
            Struck?.Invoke(x, z, seed, own);
        }
        catch
        {
        }
    }
}
