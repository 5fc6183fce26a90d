// Stand-in for Il2CppSystem (Il2Cppmscorlib), used because there is no IL2CPP runtime here;
// it works over managed reflection: an Il2CppSystem.Array is a view over a managed System.Array.

using Il2CppInterop.Runtime.Runtime;

namespace Il2CppSystem
{
    /// <summary>View over a managed array; elements are handed out in their Il2CppSystem.Object form.</summary>
    public class Array : Object
    {
        internal Array(System.Array managedArray)
        {
            System.ArgumentNullException.ThrowIfNull(managedArray);
            ManagedArray = managedArray;
        }

        internal System.Array ManagedArray { get; }

        public int Length => ManagedArray.Length;

        public Object GetValue(int index)
        {
            return Il2CppValue.Box(ManagedArray.GetValue(index));
        }
    }
}
