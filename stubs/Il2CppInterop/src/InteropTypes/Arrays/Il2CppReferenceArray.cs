// Stand-in for Il2CppInterop (Il2CppInterop.Runtime.InteropTypes.Arrays), used because there is no IL2CPP runtime
// here; it works over managed reflection: the array wraps a plain managed T[].

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Interop array of interop objects.</summary>
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        /// <summary>Wraps the given array (shared, not copied).</summary>
        public Il2CppReferenceArray(T[] array) : base(array)
        {
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] array)
        {
            return array == null ? null : new Il2CppReferenceArray<T>(array);
        }
    }
}
