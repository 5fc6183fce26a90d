// Stand-in for Il2CppInterop (Il2CppInterop.Runtime.InteropTypes.Arrays), used because there is no IL2CPP runtime
// here; it works over managed reflection: the array wraps a plain managed string[].

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Interop array of strings.</summary>
    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        /// <summary>Wraps the given array (shared, not copied).</summary>
        public Il2CppStringArray(string[] array) : base(array)
        {
        }
    }
}
