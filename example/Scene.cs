/*
 * Reads back what the mod built and changed, for the console's scene and radar commands. Every
 * search goes through FindObjectsOfType, which sees only components on active objects. Print
 * reports the camera and fog, the disabled meshes, and the enabled renderers whose path contains
 * QuestDayNight, each with its colour and the triangle count from Drawn. It also reports the audio
 * sources and the bodies of the crates and the physics rig, naming each object by its hierarchy
 * path. Radar writes the radar panel's texture to a file.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace QuestDayNight.Example;

/// <summary>Reads the results back out of the scene: what the mod has built and what it changed.</summary>
public static class Scene
{
    public static void Print()
    {
        Camera camera = Player.Head.GetComponent<Camera>()!;
        Console.WriteLine($"  camera: far clip {camera.farClipPlane:0} m, clears to {camera.clearFlags}; fog {(RenderSettings.fog ? "on" : "off")}");
        // Lists disabled MeshRenderers, except those whose own name starts with QuestDayNight.
        var hidden = Object.FindObjectsOfType<MeshRenderer>().Where(r => !r.enabled && !r.name.StartsWith("QuestDayNight")).Select(r => r.name);
        Console.WriteLine($"  level sky meshes hidden: {string.Join(", ", hidden.DefaultIfEmpty("none"))}");
        // The test runs on the whole path, so children of a QuestDayNight object are listed too.
        foreach (Renderer r in Object.FindObjectsOfType<Renderer>().Where(r => r.enabled && Path(r.transform).Contains("QuestDayNight")))
        {
            Mesh? mesh = r is SkinnedMeshRenderer skin ? skin.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            Material? m = r.sharedMaterial;
            // A renderer with no material gives the all-zero default colour. Otherwise _BaseColor,
            // the Universal Render Pipeline's colour property, is preferred over _Color.
            Color c = m == null ? default : m.GetColor(m.HasProperty("_BaseColor") ? "_BaseColor" : "_Color");
            Console.WriteLine($"  {Path(r.transform)} ({mesh?.name}): colour {c}, {Drawn(mesh)} triangles drawn, at {r.bounds.center}");
        }
        foreach (AudioSource a in Object.FindObjectsOfType<AudioSource>())
        {
            var filter = a.GetComponent<AudioLowPassFilter>();
            Console.WriteLine($"  sound {Path(a.transform)}: {(a.isPlaying ? "playing" : "silent")}, volume {a.volume:0.00}" +
                (filter != null ? $", cut-off {filter.cutoffFrequency:0} Hz" : ""));
        }
        // Crates are found by name; the physics rig's bodies are taken with inactive ones
        // included.
        foreach (Rigidbody b in Object.FindObjectsOfType<Rigidbody>().Where(b => b.name.StartsWith("Crate"))
                     .Concat(Player.RigManager.physicsRig.GetComponentsInChildren<Rigidbody>(true)))
            Console.WriteLine($"  {b.name} at {b.transform.position}: velocity {b.velocity}");
    }

    /// <summary>Triangles with any area and, where the mesh has vertex colours, any alpha: a
    /// collapsed or clear quad draws nothing.</summary>
    public static int Drawn(Mesh? mesh)
    {
        if (mesh == null) return 0;
        var v = mesh.vertices;
        var c = mesh.colors32;
        var t = mesh.triangles;
        int drawn = 0;
        // The loop stops before an incomplete last triangle. The cross product's length is twice
        // the triangle's area, so a triangle counts once its area passes 5e-8: a unit right
        // triangle has cross length 1 and counts, while a quad collapsed to a line gives 0. A
        // triangle is dropped for alpha only when all three of its corners have alpha 0.
        for (int i = 0; i + 2 < t.Length; i += 3)
            if (Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).sqrMagnitude > 1e-14f
                && (c.Length == 0 || c[t[i]].a + c[t[i + 1]].a + c[t[i + 2]].a > 0)) drawn++;
        return drawn;
    }

    /// <summary>
    /// Builds the path root first, joined by slashes, e.g. "[RigManager (Blank)]/Head".
    /// </summary>
    public static string Path(Transform t) => t.parent is null ? t.name : Path(t.parent) + "/" + t.name;

    /// <summary>The radar's texture as a binary PPM, top row first.</summary>
    public static void Radar(string file)
    {
        // Throws ArgumentException when no active renderer has that name, and the console's loop
        // prints that error.
        MeshRenderer panel = Object.FindObjectsOfType<MeshRenderer>().FirstOrDefault(r => r.name == "QuestDayNight_Radar")
            ?? throw new ArgumentException("The radar screen is not showing.");
        var texture = (Texture2D)panel.sharedMaterial.GetTexture("_BaseMap");
        Color32[] pixels = texture.GetPixels32();
        using var output = File.Create(file);
        // The P6 header holds the magic word, then width and height, then the largest sample value
        // 255, each ending its line.
        byte[] header = System.Text.Encoding.ASCII.GetBytes($"P6\n{texture.width} {texture.height}\n255\n");
        output.Write(header);
        // Unity textures store the bottom row first and PPM wants the top row first, so rows are
        // walked from the last one down. Each pixel is written as three bytes and its alpha is
        // dropped.
        for (int y = texture.height - 1; y >= 0; y--)
            for (int x = 0; x < texture.width; x++)
            {
                Color32 p = pixels[y * texture.width + x];
                output.Write(new[] { p.r, p.g, p.b });
            }
    }
}
