// Stand-in for BepInEx.Configuration: a .cfg file of [Section] / Key = Value lines and the typed
// entries bound to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One config file. Values present in the file when it is opened are applied to entries as they
    /// are bound; every Bind and every Value change rewrites the file with all bound entries plus
    /// the values from the file that nothing has bound yet.
    /// </summary>
    public class ConfigFile
    {
        private readonly object _sync = new object();
        private readonly string _path;
        private readonly List<IBoundEntry> _entries = new List<IBoundEntry>();
        // Values read from the file that no entry has bound yet, in file order.
        private readonly List<(string Section, string Key, string Value)> _unbound = new List<(string, string, string)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (string.IsNullOrWhiteSpace(configPath))
                throw new ArgumentException("A config file path is required.", nameof(configPath));
            _path = Path.GetFullPath(configPath);

            if (File.Exists(_path))
                Read();
            if (saveOnInit)
                Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("A section is required.", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A key is required.", nameof(key));
            if (key.Contains('=') || key.Contains('\n') || section.Contains(']') || section.Contains('\n'))
                throw new ArgumentException($"Invalid config section or key: [{section}] {key}");
            section = section.Trim();
            key = key.Trim();
            if (!ConfigEntry<T>.IsSupportedType)
                throw new ArgumentException($"Config values of type {typeof(T)} are not supported.");

            lock (_sync)
            {
                foreach (var existing in _entries)
                {
                    if (existing.Section == section && existing.Key == key)
                    {
                        if (existing is ConfigEntry<T> same)
                            return same;
                        throw new InvalidOperationException($"[{section}] {key} is already bound with another type.");
                    }
                }

                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                int i = _unbound.FindIndex(u => u.Section == section && u.Key == key);
                if (i >= 0)
                {
                    if (ConfigEntry<T>.TryParse(_unbound[i].Value, out T fromFile))
                        entry.SetWithoutSaving(fromFile);
                    _unbound.RemoveAt(i);
                }
                _entries.Add(entry);
                Save();
                return entry;
            }
        }

        internal void Save()
        {
            lock (_sync)
            {
                var sections = new List<string>();
                foreach (var e in _entries)
                    if (!sections.Contains(e.Section)) sections.Add(e.Section);
                foreach (var u in _unbound)
                    if (!sections.Contains(u.Section)) sections.Add(u.Section);

                var sb = new StringBuilder();
                foreach (string section in sections)
                {
                    if (sb.Length > 0) sb.Append('\n');
                    sb.Append('[').Append(section).Append("]\n");
                    foreach (var e in _entries)
                    {
                        if (e.Section != section) continue;
                        sb.Append('\n');
                        if (!string.IsNullOrEmpty(e.Description))
                            foreach (string line in e.Description.Replace("\r\n", "\n").Split('\n'))
                                sb.Append("## ").Append(line).Append('\n');
                        sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                        sb.Append(e.Key).Append(" = ").Append(e.ValueText).Append('\n');
                    }
                    foreach (var u in _unbound)
                    {
                        if (u.Section != section) continue;
                        sb.Append('\n').Append(u.Key).Append(" = ").Append(u.Value).Append('\n');
                    }
                }

                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(_path, sb.ToString(), new UTF8Encoding(false));
            }
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                int i = _unbound.FindIndex(u => u.Section == section && u.Key == key);
                if (i >= 0)
                    _unbound[i] = (section, key, value); // the last occurrence wins
                else
                    _unbound.Add((section, key, value));
            }
        }
    }

    internal interface IBoundEntry
    {
        string Section { get; }
        string Key { get; }
        string Description { get; }
        string DefaultText { get; }
        string ValueText { get; }
    }

    /// <summary>A typed setting; setting Value rewrites the config file.</summary>
    public sealed class ConfigEntry<T> : IBoundEntry
    {
        private readonly ConfigFile _file;
        private readonly T _default;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _default = defaultValue;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        string IBoundEntry.Section => Section;
        string IBoundEntry.Key => Key;
        string IBoundEntry.Description => Description;
        string IBoundEntry.DefaultText => Format(_default);
        string IBoundEntry.ValueText => Format(_value);
        private string Section { get; }
        private string Key { get; }
        private string Description { get; }

        internal void SetWithoutSaving(T value) => _value = value;

        internal static bool IsSupportedType =>
            typeof(T) == typeof(string) || typeof(T).IsEnum ||
            (typeof(T).IsPrimitive && typeof(IConvertible).IsAssignableFrom(typeof(T))) ||
            typeof(T) == typeof(decimal);

        internal static string Format(T value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case Enum e: return e.ToString();
                case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString().Replace("\r", "").Replace("\n", " ");
            }
        }

        internal static bool TryParse(string text, out T result)
        {
            result = default;
            Type t = typeof(T);
            if (t == typeof(string))
            {
                result = (T)(object)text;
                return true;
            }
            if (t.IsEnum)
            {
                if (!Enum.TryParse(t, text, ignoreCase: true, out object parsed))
                    return false;
                // By name only: an undefined number is refused (flag combinations are allowed).
                if (!Enum.IsDefined(t, parsed) && !t.IsDefined(typeof(FlagsAttribute), false))
                    return false;
                result = (T)parsed;
                return true;
            }
            if (t == typeof(bool))
            {
                if (!bool.TryParse(text, out bool b)) return false;
                result = (T)(object)b;
                return true;
            }
            try
            {
                result = (T)Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                return false;
            }
        }
    }
}
