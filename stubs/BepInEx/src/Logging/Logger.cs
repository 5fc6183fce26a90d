// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
using System;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    /// <summary>
    /// Makes log sources and writes their lines, formatted as BepInEx does ("[Info   :   BepInEx] text"),
    /// to standard output and, once the chainloader has started, to BepInEx/LogOutput.log.
    /// </summary>
    public static class Logger
    {
        // Lines come from several threads; one lock keeps each line whole and in order in both outputs.
        private static readonly object writeLock = new object();

        private static StreamWriter logFile;

        public static ManualLogSource CreateLogSource(string name)
        {
            return new ManualLogSource(name);
        }

        // Called by Chainloader.Start: the log file is created anew and may be read while the game runs.
        internal static void OpenLogFile(string path)
        {
            lock (writeLock)
            {
                logFile?.Dispose();
                var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                logFile = new StreamWriter(stream, new UTF8Encoding(false));
                logFile.AutoFlush = true;
            }
        }

        internal static void Write(LogLevel level, string sourceName, object data)
        {
            // The level is padded to 7 and the source right-aligned to 10, as in BepInEx's log lines.
            string line = $"[{level,-7}:{sourceName,10}] {data}";
            lock (writeLock)
            {
                Console.Out.WriteLine(line);
                logFile?.WriteLine(line);
            }
        }
    }
}
