// Stand-in for BepInEx's configuration files (BepInEx 5 and 6), because BepInEx itself is not
// available here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>A settings file in BepInEx's .cfg form: [Section] headers and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
        }

        /// <summary>
        /// The value of [section] key in the file; a key not there yet is written with its description
        /// and default, and the default is used.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            string current = null;
            int sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2).Trim();
                else if (current == section && line.Contains('=') && !line.StartsWith("#") && line.Substring(0, line.IndexOf('=')).Trim() == key)
                {
                    string text = line.Substring(line.IndexOf('=') + 1).Trim();
                    return new ConfigEntry<T> { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) };
                }
                if (current == section) sectionEnd = i + 1;
            }
            string[] entry =
            {
                "## " + description,
                "# Setting type: " + typeof(T).Name,
                "# Default value: " + Serialize(defaultValue),
                key + " = " + Serialize(defaultValue),
                ""
            };
            if (sectionEnd < 0) lines.AddRange(new[] { "[" + section + "]", "" }.Concat(entry));
            else lines.InsertRange(sectionEnd, entry);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return new ConfigEntry<T> { Value = defaultValue };
        }

        private static string Serialize(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
