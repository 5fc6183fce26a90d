// Stand-in for BepInEx (BepInEx 5 for Mono games, BepInEx 6 for IL2CPP games), because BepInEx itself is
// not available here. Only the members the plug-in and its host use are kept.
using System;

namespace BepInEx.Logging
{
    /// <summary>The severity of a log line.</summary>
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = 63
    }
}
