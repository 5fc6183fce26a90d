using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace Texture_Replacer
{
    /// <summary>
    /// The plug-in class that BepInEx 6 loads for IL2CPP games. Load hands it to
    /// Texture_Replacer.Init, and its log writes through the plug-in's log source.
    /// </summary>
    [BepInPlugin(Texture_Replacer.GUID, Texture_Replacer.MODNAME, Texture_Replacer.VERSION)]
    public class loader : BasePlugin
    {
        private static ManualLogSource logSource;
        private static ConfigEntry<bool> debug;

        public override void Load()
        {
            logSource = Log;
            debug = Config.Bind("General", "Debug", false, "Logs every step, not only the summary lines.");
            Texture_Replacer.Init(this);
        }

        /// <summary>
        /// Forced lines are always written; the others only while the Debug setting is on.
        /// </summary>
        public static void log(LogLevel level, string message, bool force = false)
        {
            if (force || (debug != null && debug.Value))
            {
                logSource?.Log(level, message);
            }
        }
    }
}
