// Stand-in for MelonLoader, the game's mod loader, which no registry serves: the mod base class,
// its logger, the MelonInfo attribute, the UserData folder, and MelonPreferences, which keeps
// UserData/MelonPreferences.cfg in TOML through Tomlet (a table per category, a key per entry).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    /// <summary>
    /// The mod base here has only three hooks and a logger; MelonLoader's MelonMod has many more
    /// callbacks, such as OnUpdate and OnSceneWasLoaded, which nothing here would call.
    /// </summary>
    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnDeinitializeMelon() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Version and author are dropped here; the loader's attribute keeps both as properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            /// <summary>
            /// Prints plain lines to the console only; the loader's logger also stamps each line
            /// with the time and writes it to its log file.
            /// </summary>
            public void Msg(string text) { Console.WriteLine("[" + _name + "] " + text); }
            public void Warning(string text) { Console.WriteLine("[" + _name + "] [Warning] " + text); }
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static TomlDocument _file = TomlDocument.CreateEmpty();

        private static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        /// <summary>The loader reads the file once, before any mod starts.</summary>
        internal static void Load()
        {
            Categories.Clear();
            _file = File.Exists(FilePath) ? new TomlParser().Parse(File.ReadAllText(FilePath)) : TomlDocument.CreateEmpty();
        }

        /// <summary>
        /// The display name is ignored here; the loader's category keeps it.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            MelonPreferences_Category category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category == null)
            {
                category = new MelonPreferences_Category(identifier);
                Categories.Add(category);
            }
            return category;
        }

        public static bool HasEntry(string category, string identifier)
        {
            return FindEntry(category, identifier) != null || FromFile(category, identifier) != null;
        }

        public static T GetEntryValue<T>(string category, string identifier)
        {
            MelonPreferences_Entry entry = FindEntry(category, identifier);
            return entry != null ? (T)entry.BoxedValue : Convert<T>(FromFile(category, identifier));
        }

        /// <summary>Writes every created entry; the file's other sections stay as they were.</summary>
        public static void Save()
        {
            foreach (MelonPreferences_Category category in Categories)
            {
                TomlTable table = _file.TryGetValue(category.Identifier, out TomlValue existing) && existing is TomlTable saved ? saved : new TomlTable();
                foreach (MelonPreferences_Entry entry in category.Entries)
                    table.Entries[entry.Identifier] = ToToml(entry.BoxedValue);
                _file.Entries[category.Identifier] = table;
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, Serialize(_file));
        }

        public static void RemoveCategoryFromFile(string filePath, string category)
        {
            bool ours = Path.GetFullPath(filePath) == Path.GetFullPath(FilePath);
            TomlDocument document = ours ? _file : new TomlParser().Parse(File.ReadAllText(filePath));
            document.Entries.Remove(category);
            File.WriteAllText(filePath, Serialize(document));
        }

        internal static T Convert<T>(TomlValue value)
        {
            object raw = value switch
            {
                TomlBoolean b => b.Value,
                TomlLong l => l.Value,
                TomlDouble d => d.Value,
                _ => value.StringValue
            };
            return (T)System.Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
        }

        private static MelonPreferences_Entry FindEntry(string category, string identifier)
        {
            return Categories.FirstOrDefault(c => c.Identifier == category)?.Entries.FirstOrDefault(e => e.Identifier == identifier);
        }

        internal static TomlValue FromFile(string category, string identifier)
        {
            return _file.TryGetValue(category, out TomlValue table) && table is TomlTable t && t.TryGetValue(identifier, out TomlValue value) ? value : null;
        }

        private static TomlValue ToToml(object value)
        {
            // A float goes through its shortest text, so 0.69f is written as 0.69.
            return value switch
            {
                bool b => TomlBoolean.ValueOf(b),
                int i => new TomlLong(i),
                float f => new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
                _ => new TomlString(value?.ToString() ?? "")
            };
        }

        private static string Serialize(TomlDocument document)
        {
            foreach (TomlValue value in document.Entries.Values)
                if (value is TomlTable table) table.ForceNoInline = true;
            return document.SerializedValue;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        /// <summary>The entry takes the value saved in the file when there is one, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            TomlValue saved = MelonPreferences.FromFile(Identifier, identifier);
            var entry = new MelonPreferences_Entry<T>(identifier, saved != null ? MelonPreferences.Convert<T>(saved) : default_value);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        public string Identifier { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) { Value = value; }

        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}

namespace MelonLoader.Utils
{
    /// <summary>
    /// The loader roots UserData at the game's folder whatever the working folder is; here it
    /// follows the working folder.
    /// </summary>
    public static class MelonEnvironment
    {
        /// <summary>UserData/ under the working folder, which is the game's folder.</summary>
        public static string UserDataDirectory => Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
