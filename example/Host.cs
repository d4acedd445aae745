using System;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace QuestDayNight.Example;

/// <summary>The loader's part: finds the mod, starts it and calls it once a frame.</summary>
public static class Host
{
    /// <summary>Finds the mod by the MelonInfo on its assembly, creates it and initialises it.</summary>
    public static MelonMod Start()
    {
        Assembly assembly = Assembly.Load("QuestDayNight");
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
            ?? throw new InvalidOperationException("The mod's assembly has no MelonInfo.");
        Console.WriteLine($"Loader: {info.Name} {info.Version}");
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.OnInitializeMelon();
        mod.OnLateInitializeMelon();
        return mod;
    }

    /// <summary>Frames of the given real length; the game's clock follows Time.timeScale.</summary>
    public static void Run(MelonMod mod, int frames, float seconds)
    {
        for (int i = 0; i < frames; i++)
        {
            Time.Advance(seconds);
            mod.OnLateUpdate();
        }
    }

    /// <summary>The mod's page; the latest, where the mod was started again.</summary>
    public static Page Menu => Page.Root.Elements.OfType<Page>().Last(p => p.ElementName == "Quest Day Night");

    public static T Element<T>(string name) where T : Element =>
        Menu.Elements.OfType<T>().FirstOrDefault(e => string.Equals(e.ElementName, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"No {typeof(T).Name} \"{name}\" on the menu.");
}
