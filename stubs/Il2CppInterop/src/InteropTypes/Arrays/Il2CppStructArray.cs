// Stand-in for Il2CppInterop (Il2CppInterop.Runtime.InteropTypes.Arrays), used because there is no IL2CPP runtime
// here; it works over managed reflection: the array wraps a plain managed T[].

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Interop array of unmanaged values (e.g. byte).</summary>
    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        /// <summary>Wraps the given array (shared, not copied).</summary>
        public Il2CppStructArray(T[] array) : base(array)
        {
        }

        public static implicit operator Il2CppStructArray<T>(T[] array)
        {
            return array == null ? null : new Il2CppStructArray<T>(array);
        }
    }
}
