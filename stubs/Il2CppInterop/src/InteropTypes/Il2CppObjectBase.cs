// Stand-in for Il2CppInterop (Il2CppInterop.Runtime.InteropTypes), used because there is no IL2CPP runtime here;
// it works over managed reflection: an "IL2CPP object" is just the managed object itself.

using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every interop object (Il2CppSystem.Object and the interop arrays).</summary>
    public class Il2CppObjectBase
    {
        /// <summary>Like TryCast, but throws InvalidCastException when the cast fails.</summary>
        public T Cast<T>() where T : Il2CppObjectBase
        {
            T result = TryCast<T>();
            if (result == null)
            {
                throw new System.InvalidCastException($"Can't cast object of type {GetType().FullName} to type {typeof(T).FullName}");
            }
            return result;
        }

        /// <summary>
        /// This object when it is a T; for an interop array cast to Il2CppSystem.Array (or a base of it),
        /// an Il2CppSystem.Array view over the same elements; otherwise null.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            if (this is T same)
            {
                return same;
            }
            if (this is IManagedArray interopArray && typeof(T).IsAssignableFrom(typeof(Il2CppSystem.Array)))
            {
                return (T)(Il2CppObjectBase)new Il2CppSystem.Array(interopArray.ManagedArray);
            }
            return null;
        }
    }
}
