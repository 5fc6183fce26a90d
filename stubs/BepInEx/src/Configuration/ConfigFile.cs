// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file in BepInEx's .cfg format: "[Section]" headers, "## description" and "# Setting type"
    /// comments, and "Key = value" lines. Values of bool, int, float and string are supported.
    /// </summary>
    public class ConfigFile
    {
        private readonly object fileLock = new object();

        // Settings bound by the plug-in, by section and key.
        private readonly Dictionary<(string Section, string Key), IConfigEntry> entries = new Dictionary<(string, string), IConfigEntry>();

        // Values found in the file that nothing has bound yet; kept so saving does not drop them.
        private readonly Dictionary<(string Section, string Key), string> unboundValues = new Dictionary<(string, string), string>();

        // The plug-in that owns the file, named in the file's first lines; null for a file made directly.
        private readonly BepInPlugin owner;

        private readonly string path;

        public ConfigFile(string configPath, bool saveOnInit)
            : this(configPath, saveOnInit, null)
        {
        }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            if (string.IsNullOrWhiteSpace(configPath))
            {
                throw new ArgumentException("The config path must not be empty.", nameof(configPath));
            }

            path = Path.GetFullPath(configPath);
            this.owner = owner;
            Load();
            if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>
        /// Makes the setting [section] key. Its value comes from the file when the key is there; otherwise it
        /// is the default, and the file is written with the new entry, its description and its default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (string.IsNullOrWhiteSpace(section))
            {
                throw new ArgumentException("The section must not be empty.", nameof(section));
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("The key must not be empty.", nameof(key));
            }

            if (typeof(T) != typeof(bool) && typeof(T) != typeof(int) && typeof(T) != typeof(float) && typeof(T) != typeof(string))
            {
                throw new NotSupportedException("Config values of type " + typeof(T).Name + " are not supported by this stand-in (only Boolean, Int32, Single and String).");
            }

            section = section.Trim();
            key = key.Trim();
            lock (fileLock)
            {
                var id = (section, key);
                if (entries.TryGetValue(id, out IConfigEntry existing))
                {
                    if (existing is ConfigEntry<T> same)
                    {
                        return same;
                    }

                    throw new ArgumentException("The setting [" + section + "] " + key + " is already bound with type " + existing.SettingType.Name + ".");
                }

                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                if (unboundValues.TryGetValue(id, out string text))
                {
                    unboundValues.Remove(id);
                    if (TryParse(text, out T loaded))
                    {
                        entry.SetFromFile(loaded);
                    }
                }

                entries[id] = entry;
                Save();
                return entry;
            }
        }

        // Reads every "Key = value" line of the file; the values are applied when their keys are bound.
        private void Load()
        {
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            string section = string.Empty;
            foreach (string rawLine in System.IO.File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                unboundValues[(section, key)] = value;
            }
        }

        // Writes the whole file: bound settings with their comments, then values nothing has bound yet.
        internal void Save()
        {
            lock (fileLock)
            {
                var text = new StringBuilder();
                if (owner != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
                    text.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
                    text.Append('\n');
                }

                var sections = entries.Keys.Select(id => id.Section)
                    .Concat(unboundValues.Keys.Select(id => id.Section))
                    .Distinct()
                    .OrderBy(name => name, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.Append('[').Append(section).Append("]\n");
                    text.Append('\n');

                    foreach (IConfigEntry entry in entries.Values.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        if (!string.IsNullOrEmpty(entry.Description))
                        {
                            foreach (string descriptionLine in entry.Description.Replace("\r\n", "\n").Split('\n'))
                            {
                                text.Append("## ").Append(descriptionLine).Append('\n');
                            }
                        }

                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(entry.SerializedDefault).Append('\n');
                        text.Append(entry.Key).Append(" = ").Append(entry.SerializedValue).Append('\n');
                        text.Append('\n');
                    }

                    foreach (var unbound in unboundValues.Where(u => u.Key.Section == section).OrderBy(u => u.Key.Key, StringComparer.Ordinal))
                    {
                        text.Append(unbound.Key.Key).Append(" = ").Append(unbound.Value).Append('\n');
                        text.Append('\n');
                    }
                }

                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                System.IO.File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal static string Serialize<T>(T value)
        {
            switch (value)
            {
                case bool flag:
                    return flag ? "true" : "false";
                case int number:
                    return number.ToString(CultureInfo.InvariantCulture);
                case float number:
                    return number.ToString(CultureInfo.InvariantCulture);
                case string text:
                    return Escape(text);
                default:
                    return string.Empty;
            }
        }

        private static bool TryParse<T>(string text, out T value)
        {
            value = default;
            object parsed = null;
            if (typeof(T) == typeof(bool))
            {
                if (bool.TryParse(text, out bool flag))
                {
                    parsed = flag;
                }
            }
            else if (typeof(T) == typeof(int))
            {
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                {
                    parsed = number;
                }
            }
            else if (typeof(T) == typeof(float))
            {
                if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                {
                    parsed = number;
                }
            }
            else if (typeof(T) == typeof(string))
            {
                parsed = Unescape(text);
            }

            if (parsed == null)
            {
                return false;
            }

            value = (T)parsed;
            return true;
        }

        // Strings are written on one line, with backslashes, quotes and line breaks escaped.
        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    result.Append(c);
                    continue;
                }

                char next = text[++i];
                switch (next)
                {
                    case 'n':
                        result.Append('\n');
                        break;
                    case 'r':
                        result.Append('\r');
                        break;
                    case 't':
                        result.Append('\t');
                        break;
                    default:
                        result.Append(next);
                        break;
                }
            }

            return result.ToString();
        }
    }
}
