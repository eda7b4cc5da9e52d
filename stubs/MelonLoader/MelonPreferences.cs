// Stand-in for MelonLoader's preferences (the mod loader is not available here): categories and entries
// whose values are the defaults unless <UserData>/MelonPreferences.cfg (TOML: table = category id,
// key = entry id, enums by name) sets them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> Categories =
            new Dictionary<string, MelonPreferences_Category>();

        /// <summary>A known identifier gives the existing category.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            if (!Categories.TryGetValue(identifier, out MelonPreferences_Category category))
                Categories[identifier] = category = new MelonPreferences_Category(identifier);
            return category;
        }

        /// <summary>The file's value for category.entry as T, or false when the file does not set it (or is unreadable).</summary>
        internal static bool TryRead<T>(string category, string entry, out T value)
        {
            value = default;
            string path = Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (!File.Exists(path))
                return false;
            try
            {
                TomlDocument doc = TomlParser.ParseFile(path);
                if (!doc.ContainsKey(category) || !(doc.GetValue(category) is TomlTable table) || !table.ContainsKey(entry))
                    return false;
                TomlValue v = table.GetValue(entry);
                object raw = v switch
                {
                    TomlString s => s.Value,
                    TomlLong l => l.Value,
                    TomlDouble d => d.Value,
                    TomlBoolean b => b.Value,
                    _ => v.StringValue,
                };
                Type t = typeof(T);
                value = t.IsEnum
                    ? (T)Enum.Parse(t, Convert.ToString(raw, CultureInfo.InvariantCulture), true)
                    : (T)Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Write($"[MelonLoader] [Warning] {path}: {category}.{entry} is not usable, the default applies: {e.Message}");
                return false;
            }
        }
    }

    public class MelonPreferences_Category
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public string Identifier { get; }

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        /// <summary>The entry's value is the file's when MelonPreferences.cfg sets it, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name,
            string description)
        {
            if (!(_entries.TryGetValue(identifier, out object known) && known is MelonPreferences_Entry<T> entry))
                _entries[identifier] = entry = new MelonPreferences_Entry<T>();
            entry.Value = MelonPreferences.TryRead(Identifier, identifier, out T fromFile) ? fromFile : default_value;
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Preferences
{
    /// <summary>Checks values of an entry (nothing here uses one; the namespace must exist).</summary>
    public abstract class ValueValidator { }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        private static string _userData;

        /// <summary>Where MelonPreferences.cfg and other mods' files live; default &lt;current directory&gt;/UserData.</summary>
        public static string UserDataDirectory
        {
            get => _userData ?? Path.Combine(Directory.GetCurrentDirectory(), "UserData");
            set => _userData = value;
        }
    }
}
