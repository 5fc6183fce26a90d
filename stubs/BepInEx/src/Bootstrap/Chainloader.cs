// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
#if IL2CPP
using BepInEx.Unity.IL2CPP;
#endif

namespace BepInEx.Bootstrap
{
    /// <summary>Finds the plug-ins under BepInEx/plugins and starts them, once per process.</summary>
    public static class Chainloader
    {
        private static readonly object startLock = new object();

        private static bool started;

        /// <summary>
        /// Sets Paths from the game's folder, creates the BepInEx folders, starts BepInEx/LogOutput.log anew,
        /// loads every *.dll under BepInEx/plugins (all subfolders, in sorted order) and starts every
        /// non-abstract class that carries [BepInPlugin] and derives from this build's plug-in base class.
        /// A plug-in that fails to start is logged as an error and the others still load.
        /// </summary>
        public static void Start(string gameRootPath)
        {
            if (string.IsNullOrWhiteSpace(gameRootPath))
            {
                throw new ArgumentException("The game root path must not be empty.", nameof(gameRootPath));
            }

            lock (startLock)
            {
                if (started)
                {
                    throw new InvalidOperationException("The chainloader has already been started; a game starts BepInEx once.");
                }

                started = true;
            }

            Paths.SetGameRoot(gameRootPath);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Logger.OpenLogFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));

            ManualLogSource log = Logger.CreateLogSource("BepInEx");
#if IL2CPP
            log.Log(LogLevel.Message, "BepInEx stand-in (BepInEx 6, IL2CPP): loading plug-ins from " + Paths.PluginPath);
#else
            log.Log(LogLevel.Message, "BepInEx stand-in (BepInEx 5, Mono): loading plug-ins from " + Paths.PluginPath);

            var manager = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
#endif

            var seen = new HashSet<Assembly>();
            int loaded = 0;
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly = LoadAssembly(file, log);
                if (assembly == null || !seen.Add(assembly))
                {
                    continue;
                }

                foreach (Type type in FindPluginTypes(assembly, file, log))
                {
                    BepInPlugin metadata = GetMetadata(type);
                    string title = "[" + metadata.Name + " " + metadata.Version + "]";
                    log.Log(LogLevel.Info, "Loading " + title);
                    try
                    {
#if IL2CPP
                        var plugin = (BasePlugin)Activator.CreateInstance(type);
                        plugin.Load();
#else
                        manager.AddComponent(type);
#endif
                        loaded++;
                    }
                    catch (Exception ex)
                    {
                        Exception cause = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                        log.Log(LogLevel.Error, "Error loading " + title + ": " + cause);
                    }
                }
            }

            log.Log(LogLevel.Message, "Chainloader startup complete; " + loaded + " plug-in(s) loaded.");
        }

        // Loads one dll. An assembly the process already has (BepInEx, 0Harmony, the engine copied next to a
        // plug-in) is reused rather than loaded a second time, as Mono's LoadFrom does.
        private static Assembly LoadAssembly(string file, ManualLogSource log)
        {
            try
            {
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                Assembly present = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
                if (present != null)
                {
                    return present;
                }

                if (IsPlatformAssembly(name.Name))
                {
                    return Assembly.Load(name);
                }

                return Assembly.LoadFrom(file);
            }
            catch (BadImageFormatException)
            {
                // A native library next to a plug-in; nothing to load.
                return null;
            }
            catch (Exception ex)
            {
                log.Log(LogLevel.Error, "Could not load " + file + ": " + ex.Message);
                return null;
            }
        }

        // True when the process was started with an assembly of this name (the host's own references).
        private static bool IsPlatformAssembly(string simpleName)
        {
            if (!(AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string list))
            {
                return false;
            }

            return list.Split(Path.PathSeparator)
                .Any(entry => string.Equals(Path.GetFileNameWithoutExtension(entry), simpleName, StringComparison.OrdinalIgnoreCase));
        }

        // The type's own [BepInPlugin], or null when it has none or its attributes cannot be read.
        private static BepInPlugin GetMetadata(Type type)
        {
            try
            {
                return type.GetCustomAttribute<BepInPlugin>(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static IEnumerable<Type> FindPluginTypes(Assembly assembly, string file, ManualLogSource log)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }
            catch (Exception ex)
            {
                log.Log(LogLevel.Error, "Could not read the types of " + file + ": " + ex.Message);
                return Array.Empty<Type>();
            }

#if IL2CPP
            Type baseType = typeof(BasePlugin);
#else
            Type baseType = typeof(BaseUnityPlugin);
#endif
            return types
                .Where(t => t.IsClass && !t.IsAbstract && baseType.IsAssignableFrom(t))
                .Where(t => GetMetadata(t) != null)
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
