// Replacement for BepInEx's ConfigFile: binds settings from a .cfg file (sections, Key = value) and saves them back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private sealed class Bound
        {
            public object Entry;
            public Type Type;
            public string Description;
            public string DefaultText;
            public Func<string> ValueText;
        }

        private readonly object m_lock = new object();
        private readonly string m_path;
        // Sections and keys in first-seen order; raw values read from the file; entries bound since.
        private readonly List<string> m_sections = new List<string>();
        private readonly Dictionary<string, List<string>> m_keys = new Dictionary<string, List<string>>();
        private readonly Dictionary<(string, string), string> m_raw = new Dictionary<(string, string), string>();
        private readonly Dictionary<(string, string), Bound> m_bound = new Dictionary<(string, string), Bound>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            if (File.Exists(m_path))
            {
                string section = "";
                foreach (string line in File.ReadAllLines(m_path))
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("#")) continue;
                    if (t.StartsWith("[") && t.EndsWith("]")) { section = t.Substring(1, t.Length - 2).Trim(); continue; }
                    int eq = t.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = t.Substring(0, eq).Trim();
                    Note(section, key);
                    m_raw[(section, key)] = t.Substring(eq + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (m_lock)
            {
                if (m_bound.TryGetValue((section, key), out Bound old)) return (ConfigEntry<T>)old.Entry;
                T value = defaultValue;
                if (m_raw.TryGetValue((section, key), out string raw) && TryParse(typeof(T), raw, out object parsed))
                    value = (T)parsed;
                // Setting the returned entry's Value writes nothing until the next Bind or Save,
                // whereas BepInEx saves the file on each change by default.
                var entry = new ConfigEntry<T>(value);
                Note(section, key);
                m_bound[(section, key)] = new Bound
                {
                    Entry = entry,
                    Type = typeof(T),
                    Description = description,
                    DefaultText = Format(defaultValue),
                    ValueText = () => Format(entry.Value),
                };
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (m_lock)
            {
                var sb = new StringBuilder();
                foreach (string section in m_sections)
                {
                    sb.Append('[').Append(section).AppendLine("]").AppendLine();
                    foreach (string key in m_keys[section])
                    {
                        if (m_bound.TryGetValue((section, key), out Bound b))
                        {
                            if (!string.IsNullOrEmpty(b.Description))
                                foreach (string d in b.Description.Split('\n')) sb.Append("## ").AppendLine(d.TrimEnd('\r'));
                            sb.Append("# Setting type: ").AppendLine(b.Type.Name);
                            sb.Append("# Default value: ").AppendLine(b.DefaultText);
                            sb.Append(key).Append(" = ").AppendLine(b.ValueText());
                        }
                        else
                        {
                            sb.Append(key).Append(" = ").AppendLine(m_raw[(section, key)]);
                        }
                        sb.AppendLine();
                    }
                }
                string dir = Path.GetDirectoryName(Path.GetFullPath(m_path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(m_path, sb.ToString());
            }
        }

        private void Note(string section, string key)
        {
            if (!m_keys.TryGetValue(section, out List<string> keys))
            {
                m_sections.Add(section);
                m_keys[section] = keys = new List<string>();
            }
            if (!keys.Contains(key)) keys.Add(key);
        }

        /// <summary>
        /// Only string, bool, int and float are read back from the file. For any other type the
        /// stored text is ignored and the default is kept, whereas BepInEx converts more types and
        /// refuses to bind one it has no converter for.
        /// </summary>
        private static bool TryParse(Type type, string raw, out object value)
        {
            var inv = CultureInfo.InvariantCulture;
            value = null;
            if (type == typeof(string)) value = raw;
            else if (type == typeof(bool) && bool.TryParse(raw, out bool b)) value = b;
            else if (type == typeof(int) && int.TryParse(raw, NumberStyles.Integer, inv, out int i)) value = i;
            else if (type == typeof(float) && float.TryParse(raw, NumberStyles.Float, inv, out float f)) value = f;
            return value != null;
        }

        private static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }
    }
}
