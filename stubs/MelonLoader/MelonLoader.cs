// Stand-in for MelonLoader, the mod loader: the mod base class with its logger, the MelonInfo
// attribute a loader finds a mod by, and preferences saved to and read from
// UserData/MelonPreferences.cfg under the working folder, through Tomlet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;

        /// <summary>Named after the mod's MelonInfo.</summary>
        public MelonLogger.Instance LoggerInstance =>
            _logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [WARNING] {text}");
        }
    }

    public static class MelonPreferences
    {
        internal static string File => Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        /// <summary>The whole saved file, or an empty document when there is none yet.</summary>
        internal static TomlDocument Load() =>
            System.IO.File.Exists(File) ? TomlParser.ParseFile(File) : TomlDocument.CreateEmpty();

        public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);
    }

    public sealed class MelonPreferences_Category
    {
        private readonly List<MelonPreferences_Entry> _entries = new();

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        /// <summary>Takes the saved value where the file holds one. The display name is for a
        /// preferences screen, which there is none of here.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            if (MelonPreferences.Load().TryGetValue(Identifier, out TomlValue table) && table is TomlTable saved
                && saved.TryGetValue(identifier, out TomlValue value))
            {
                try { entry.Value = TomletMain.To<T>(value); }
                catch (Exception) { }
            }
            _entries.Add(entry);
            return entry;
        }

        /// <summary>Writes this category into the file, keeping the others there.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            TomlDocument document = MelonPreferences.Load();
            var table = new TomlTable();
            foreach (MelonPreferences_Entry entry in _entries) table.PutValue(entry.Identifier, entry.Saved());
            document.Entries[Identifier] = table;
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.File));
            System.IO.File.WriteAllText(MelonPreferences.File, document.SerializedValue);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

        public string Identifier { get; }
        internal abstract TomlValue Saved();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;

        public T Value { get; set; }
        internal override TomlValue Saved() => TomletMain.ValueFrom(Value);
    }
}
