// Stand-in for BepInEx's configuration entries (BepInEx 5 and 6), because BepInEx itself is not
// available here.
namespace BepInEx.Configuration
{
    /// <summary>One setting of a ConfigFile, made by ConfigFile.Bind.</summary>
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}
