/*
 * Runs the example as a console session: it starts the host, prints every strike reported through
 * Sync.Struck, loads the level, then reads one command per line until input ends or quit is typed.
 * The words after the command are kept two ways: as one string for element and file names, and as
 * numbers for coordinates, counts and Sync values. Commands go to the host's menu and frame loop,
 * the Sync API, the player's transforms, the level or the scene readers. Argument, format, index
 * and I/O errors are printed and the loop goes on; any other exception ends the program.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using QuestDayNight;
using QuestDayNight.Example;
using UnityEngine;

// The start: the loader's and the game's part. Reads commands, one a line; "help" lists them.
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
// Both new threads and the current one use the invariant culture, so numbers parse and print with
// a dot whatever the machine's locale.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
var mod = Host.Start();
Sync.Struck += (x, z, seed, own) => Console.WriteLine($"struck at x {x:0} z {z:0}, seed {seed}, {(own ? "own" : "another host's")}");
Level.Load();
Console.WriteLine("Level loaded; the player stands at the origin. Type help for the commands.");

string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Skips blank lines and lines whose first word starts with #.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    string rest = string.Join(' ', words.Skip(1));
    // A word that is not a number becomes NaN rather than failing, so "move a 1 2" puts x at NaN.
    // Too few words make numbers[i] throw IndexOutOfRangeException, which the catch below prints.
    float[] numbers = words.Skip(1).Select(w => float.TryParse(w, out float f) ? f : float.NaN).ToArray();
    try
    {
        switch (words[0].ToLowerInvariant())
        {
            case "help":
                Console.WriteLine("""
                    menu                      list the menu with its values
                    toggle NAME | press NAME | next NAME | up NAME | down NAME
                    set NAME VALUE            set a slider within its bounds
                    run N [SECONDS]           N frames, each SECONDS long (0.05)
                    timescale S               0 pauses the game
                    move X Y Z                put the player's feet there
                    look YAW PITCH            turn the head, in degrees
                    popup open|close          the pop-up menu
                    load                      load the level again
                    read | write V1 .. V12 | release | strike X Z SEED    the Sync API
                    scene                     the mod's part of the scene
                    radar FILE                the radar's picture, as PPM
                    quit
                    """);
                break;
            case "menu":
                // Lists only the root's own elements. Pages, functions and other kinds fall to the
                // last case and show their name in brackets, and a slider whose maximum is
                // float.MaxValue shows "any".
                foreach (Element e in Host.Menu.Elements)
                    Console.WriteLine(e switch
                    {
                        BoolElement b => $"  {b.ElementName}: {(b.Value ? "on" : "off")}",
                        FloatElement f => $"  {f.ElementName}: {f.Value:0.###} ({f.MinValue:0.###} to {(f.MaxValue == float.MaxValue ? "any" : f.MaxValue.ToString("0.###"))}, step {f.Increment:0.###})",
                        EnumElement n => $"  {n.ElementName}: {n.Value}",
                        _ => $"  [{e.ElementName}]",
                    });
                break;
            case "toggle": Host.Element<BoolElement>(rest).Toggle(); break;
            case "press": Host.Element<FunctionElement>(rest).Press(); break;
            case "next": Host.Element<EnumElement>(rest).Next(); break;
            case "up": Host.Element<FloatElement>(rest).Increase(); break;
            case "down": Host.Element<FloatElement>(rest).Decrease(); break;
            case "set":
                // The name is every word but the last, and the value is the last word: "set A B 2"
                // sets element "A B" to 2. A value that is not a number throws FormatException.
                Host.Element<FloatElement>(string.Join(' ', words.Skip(1).SkipLast(1))).SetValue(float.Parse(words[^1]));
                break;
            case "run":
                // The frame count is truncated from the float, so "run 2.9" runs 2 frames.
                // Afterwards the first value of Sync's state is printed as the hour.
                Host.Run(mod, (int)numbers[0], numbers.Length > 1 ? numbers[1] : 0.05f);
                var now = new float[Sync.Size];
                Sync.Read(now);
                Console.WriteLine($"  hour {now[0]:0.00}, {Time.unscaledTime:0.0} s since the start");
                break;
            case "timescale": Time.timeScale = numbers[0]; break;
            case "move": Player.RigManager.transform.position = new Vector3(numbers[0], numbers[1], numbers[2]); break;
            // Pitch is negated because a positive rotation about x tilts the view down, so "look
            // 90 30" turns the head 90° to the right and 30° up.
            case "look": Player.Head.localRotation = Quaternion.Euler(-numbers[1], numbers[0], 0); break;
            // Any word but "open", or none at all, closes the menu.
            case "popup": Player.UIRig.popUpMenu.m_IsActivated = rest == "open"; break;
            case "load": Level.Load(); break;
            case "read":
                var state = new float[Sync.Size];
                Sync.Read(state);
                Console.WriteLine("  " + string.Join(' ', state.Select(v => v.ToString("0.###"))));
                break;
            // Passes every number after the command, with NaN for words that are not numbers.
            case "write": Sync.Write(numbers); break;
            case "release": Sync.Release(); break;
            // The seed is truncated from the parsed float.
            case "strike": Sync.StrikeAt(numbers[0], numbers[1], (int)numbers[2]); break;
            case "scene": Scene.Print(); break;
            case "radar":
                Scene.Radar(rest);
                Console.WriteLine($"  wrote {rest}");
                break;
            // Returning from the top-level statements ends the program.
            case "quit": return;
            default: Console.WriteLine($"  unknown command {words[0]}; type help"); break;
        }
    }
    catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException or IOException)
    {
        Console.WriteLine($"  {e.Message}");
    }
}
