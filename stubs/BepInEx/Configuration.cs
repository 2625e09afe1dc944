// Stand-in for BepInEx.Configuration: a .cfg file of [Section] / Key = Value lines and the typed
// entries bound to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One config file. A value in the file is taken by the entry bound to its key when it parses;
    /// every Bind and every Value change rewrites the file with all bound entries plus the file's
    /// values that nothing has bound yet.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly List<(string Section, string Key, string Value)> unbound = new List<(string, string, string)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#", StringComparison.Ordinal) && eq > 0)
                    unbound.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
        }

        /// <summary>
        /// Binding a key that is already bound adds a second entry in this stub, and both are
        /// written to the file, unlike BepInEx, which returns the existing entry for the same type
        /// and throws for a different one.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            int i = unbound.FindLastIndex(u => u.Section == section && u.Key == key);
            if (i >= 0)
            {
                entry.SetSerializedValue(unbound[i].Value);
                unbound.RemoveAll(u => u.Section == section && u.Key == key);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (string section in entries.Select(e => e.Section).Concat(unbound.Select(u => u.Section)).Distinct())
            {
                sb.Append(sb.Length > 0 ? "\n[" : "[").Append(section).Append("]\n");
                foreach (var e in entries.Where(e => e.Section == section))
                {
                    sb.Append("\n## ").Append(e.Description).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.ValueText).Append('\n');
                }
                foreach (var u in unbound.Where(u => u.Section == section))
                    sb.Append('\n').Append(u.Key).Append(" = ").Append(u.Value).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
    }

    /// <summary>A typed setting; setting Value rewrites the config file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            this.defaultValue = value = defaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                // In this stub, setting Value raises no SettingChanged event and rewrites the file
                // even when the value is unchanged, unlike BepInEx, which raises that event when
                // the value changes.
                this.value = value;
                file.Save();
            }
        }

        internal override string DefaultText => Format(defaultValue);
        internal override string ValueText => Format(value);

        private static string Format(T v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        /// <summary>Enums by name, the rest by their invariant text; a value that doesn't parse keeps the default.</summary>
        internal void SetSerializedValue(string text)
        {
            try
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
            }
        }
    }
}
