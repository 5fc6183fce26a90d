// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
using System;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in and names it: a unique GUID, a readable name and a version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // As in BepInEx, a version string that does not parse leaves Version null.
            this.Version = System.Version.TryParse(Version, out System.Version parsed) ? parsed : null;
        }

        public string GUID { get; protected set; }

        public string Name { get; protected set; }

        public Version Version { get; protected set; }
    }
}
