// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
using System;

namespace BepInEx.Configuration
{
    /// <summary>One setting of a ConfigFile; made by ConfigFile.Bind.</summary>
    public class ConfigEntry<T> : IConfigEntry
    {
        private readonly ConfigFile file;

        private readonly string section;

        private readonly string key;

        private readonly string description;

        private readonly T defaultValue;

        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            this.section = section;
            this.key = key;
            this.description = description ?? string.Empty;
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        /// <summary>The setting's value; setting it saves the file, as BepInEx does by default.</summary>
        public T Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
                file.Save();
            }
        }

        string IConfigEntry.Section => section;

        string IConfigEntry.Key => key;

        Type IConfigEntry.SettingType => typeof(T);

        string IConfigEntry.Description => description;

        string IConfigEntry.SerializedValue => ConfigFile.Serialize(value);

        string IConfigEntry.SerializedDefault => ConfigFile.Serialize(defaultValue);

        // Loading from the file must not save it again.
        internal void SetFromFile(T loaded)
        {
            value = loaded;
        }
    }
}
