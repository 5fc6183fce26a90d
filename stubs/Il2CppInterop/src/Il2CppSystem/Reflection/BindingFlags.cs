// Stand-in for Il2CppSystem (Il2Cppmscorlib), used because there is no IL2CPP runtime here;
// it works over managed reflection, so the values match System.Reflection.BindingFlags.

namespace Il2CppSystem.Reflection
{
    [System.Flags]
    public enum BindingFlags
    {
        Default = 0,
        Instance = 4,
        Static = 8,
        Public = 16,
        NonPublic = 32,
    }
}
