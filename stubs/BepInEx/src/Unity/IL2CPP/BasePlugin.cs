// Stand-in for BepInEx 6 (the IL2CPP game form), because BepInEx itself is not available here.
// Only the members the plug-in and its host use are kept.
#if IL2CPP
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>
    /// The base class of BepInEx 6 IL2CPP plug-ins: the chainloader creates it and calls Load(). It has a
    /// log source named after the plug-in and the config file BepInEx/config/&lt;GUID&gt;.cfg.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            Log = Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }

        public ConfigFile Config { get; }

        /// <summary>Called once by the chainloader, right after the plug-in is created.</summary>
        public abstract void Load();
    }
}
#endif
