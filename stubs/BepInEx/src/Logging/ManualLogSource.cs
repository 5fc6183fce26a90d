// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
namespace BepInEx.Logging
{
    /// <summary>A named source of log lines; made by Logger.CreateLogSource.</summary>
    public class ManualLogSource
    {
        internal ManualLogSource(string sourceName)
        {
            SourceName = sourceName ?? string.Empty;
        }

        /// <summary>The name shown in every line of this source.</summary>
        public string SourceName { get; }

        /// <summary>Writes one line to standard output and to BepInEx/LogOutput.log.</summary>
        public void Log(LogLevel level, object data)
        {
            Logger.Write(level, SourceName, data);
        }
    }
}
