using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuestDayNight.Tests;

/// <summary>Reads the radar's picture, counting rows from the top as the radar draws them.</summary>
internal static class Screen
{
    private const int W = 512, H = 320, Top = 24;

    private static Color32[] Pixels() =>
        ((Texture2D)Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "QuestDayNight_Radar")
            .sharedMaterial.GetTexture("_BaseMap")).GetPixels32();

    public static Color32 Pixel(int x, int y) => Pixels()[(H - 1 - y) * W + x];

    /// <summary>Whether every pixel the glyphs of this text light stands there, its red as given.</summary>
    public static unsafe bool Shows(string text, int x, int y, int scale, byte red)
    {
        var expected = new Color32[W * H];
        fixed (Color32* p = expected) Glyphs.Draw(p, W, H, x, y, scale, new Color32(1, 1, 1, 1), text);
        Color32[] actual = Pixels();
        return Enumerable.Range(0, W * H).All(i => expected[i].a == 0 || actual[i].r == red);
    }

    /// <summary>Pixels of the reflectivity half in a colour, not black, grey or white.</summary>
    public static int Coloured()
    {
        Color32[] pixels = Pixels();
        return Enumerable.Range(Top, 256).SelectMany(y => Enumerable.Range(0, 256).Select(x => pixels[(H - 1 - y) * W + x]))
            .Count(p => p.r != p.g || p.g != p.b);
    }
}
