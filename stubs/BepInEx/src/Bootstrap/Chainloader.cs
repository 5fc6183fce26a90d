// Stand-in for BepInEx's chainloader (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games),
// because BepInEx itself is not available here.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
#if IL2CPP
using BepInEx.Unity.IL2CPP;
using PluginBase = BepInEx.Unity.IL2CPP.BasePlugin;
#else
using PluginBase = BepInEx.BaseUnityPlugin;
#endif

namespace BepInEx.Bootstrap
{
    /// <summary>Loads the plug-ins in the game's BepInEx/plugins and starts them, as BepInEx does.</summary>
    public static class Chainloader
    {
        /// <summary>
        /// Sets Paths, starts BepInEx/LogOutput.log anew, then starts every class of every *.dll under
        /// BepInEx/plugins that carries [BepInPlugin] and derives from this build's plug-in base class:
        /// BepInEx 5 adds it to a manager object, BepInEx 6 creates it and calls Load().
        /// </summary>
        public static void Start(string gameRootPath)
        {
            Paths.SetGameRoot(gameRootPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Logger.OpenLogFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            ManualLogSource log = Logger.CreateLogSource("BepInEx");
#if !IL2CPP
            UnityEngine.GameObject manager = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
#endif
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes().Where(t => !t.IsAbstract && typeof(PluginBase).IsAssignableFrom(t)))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    log.Log(LogLevel.Info, "Loading [" + metadata.Name + " " + metadata.Version + "]");
                    try
                    {
#if IL2CPP
                        ((BasePlugin)Activator.CreateInstance(type)).Load();
#else
                        manager.AddComponent(type);
#endif
                    }
                    catch (Exception ex)
                    {
                        log.Log(LogLevel.Error, "Error loading [" + metadata.Name + "]: " + (ex.InnerException ?? ex));
                    }
                }
            }
            log.Log(LogLevel.Message, "Chainloader startup complete");
        }
    }
}
