using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using MelonLoader;
using QuestDayNight.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The mod's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestDayNight.Tests;

/// <summary>
/// Each test starts the mod as the start does, with fresh preferences in a folder of its own, and
/// loads the start's level with the player at the origin. What the mod logs is kept in Log.
/// </summary>
public abstract class Game : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly string _home = Directory.CreateTempSubdirectory("questdaynight").FullName;
    protected readonly StringWriter Log = new();
    protected MelonMod Mod;

    protected Game()
    {
        Environment.CurrentDirectory = _home;
        Console.SetOut(Log);
        // What a previous test left easing toward its target starts from nothing.
        Sync.Release();
        Time.timeScale = 1f;
        Rain.Shown = 0f;
        Tornado.Shown = 0f;
        Sky.Stormy = 0f;
        Sky.Green = 0f;
        Mod = Host.Start();
        Level.Load();
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(_home, true);
    }

    protected void Run(float seconds, float frame = 0.05f) => Host.Run(Mod, (int)MathF.Round(seconds / frame), frame);

    protected static void Toggle(string name) => Host.Element<BoolElement>(name).Toggle();
    protected static void Set(string name, float value) => Host.Element<FloatElement>(name).SetValue(value);
    protected static void Press(string name) => Host.Element<FunctionElement>(name).Press();

    /// <summary>Active objects by name.</summary>
    protected static GameObject[] Active(string name) =>
        Object.FindObjectsOfType<Transform>().Where(t => t.name == name).Select(t => t.gameObject).ToArray();

    protected static GameObject One(string name) => Assert.Single(Active(name));

    /// <summary>The drawn renderers under an active object of this name.</summary>
    protected static Renderer[] Drawn(string root) =>
        Active(root).SelectMany(g => g.GetComponentsInChildren<Renderer>(false)).Where(r => r.enabled).ToArray();

    protected static Rigidbody Body(string name) => One(name).GetComponent<Rigidbody>()!;

    protected static Vector3 Head => BoneLib.Player.Head.position;

    protected static void MovePlayer(Vector3 feet) => BoneLib.Player.RigManager.transform.position = feet;

    protected static void LookAt(Vector3 direction) => BoneLib.Player.Head.rotation = Quaternion.LookRotation(direction);

    protected const int MaxDrops = 2600;

    protected static Mesh RainMesh() =>
        Drawn("QuestDayNight_Rain").Select(r => r.GetComponent<MeshFilter>()!.sharedMesh).Single(m => m.name == "QuestDayNight_Rain");

    /// <summary>Where each drawn drop's head is: the middle of its quad's first two vertices, where
    /// the quad has length and alpha.</summary>
    protected static List<Vector3> DropHeads()
    {
        Mesh mesh = RainMesh();
        var v = mesh.vertices;
        var c = mesh.colors32;
        return Enumerable.Range(0, MaxDrops).Where(i => !v[i * 4].Equals(v[i * 4 + 2]) && c[i * 4].a > 0)
            .Select(i => (v[i * 4] + v[i * 4 + 1]) * 0.5f).ToList();
    }

    /// <summary>The first grade quad's green: half the grade, sRGB-encoded.</summary>
    protected static float Grade() =>
        Drawn("QuestDayNight_View").First(r => r.sharedMaterial.renderQueue == 4000).sharedMaterial.GetColor("_BaseColor").g;

    protected int Warnings => Log.ToString().Split('\n').Count(l => l.Contains("[WARNING]"));
}
