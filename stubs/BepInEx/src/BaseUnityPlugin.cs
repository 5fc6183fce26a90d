// Stand-in for BepInEx 5 (the Mono game form), because BepInEx itself is not available here.
// Only the members the plug-in and its host use are kept.
#if !IL2CPP
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// The base class of BepInEx 5 plug-ins: a MonoBehaviour that the chainloader adds to its manager object,
    /// with a log source named after the plug-in and the config file BepInEx/config/&lt;GUID&gt;.cfg.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
#endif
