// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
using System;

namespace BepInEx.Configuration
{
    // What ConfigFile needs of every setting to write it, whatever the setting's type.
    internal interface IConfigEntry
    {
        string Section { get; }

        string Key { get; }

        Type SettingType { get; }

        string Description { get; }

        string SerializedValue { get; }

        string SerializedDefault { get; }
    }
}
