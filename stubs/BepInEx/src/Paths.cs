// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
using System.IO;

namespace BepInEx
{
    /// <summary>The folders of the game and of BepInEx; set when the chainloader starts.</summary>
    public static class Paths
    {
        /// <summary>The game's folder.</summary>
        public static string GameRootPath { get; private set; }

        /// <summary>&lt;game&gt;/BepInEx</summary>
        public static string BepInExRootPath { get; private set; }

        /// <summary>&lt;game&gt;/BepInEx/plugins</summary>
        public static string PluginPath { get; private set; }

        /// <summary>&lt;game&gt;/BepInEx/config</summary>
        public static string ConfigPath { get; private set; }

        // Called by Chainloader.Start.
        internal static void SetGameRoot(string gameRootPath)
        {
            GameRootPath = Path.GetFullPath(gameRootPath);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
        }
    }
}
