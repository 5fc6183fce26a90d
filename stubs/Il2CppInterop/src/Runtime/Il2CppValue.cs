// Stand-in for Il2CppInterop (Il2CppInterop.Runtime.Runtime), used because there is no IL2CPP runtime here;
// it works over managed reflection, converting plain managed values to and from their Il2CppSystem.Object form.

using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>Converts managed values to their Il2CppSystem.Object form and back.</summary>
    internal static class Il2CppValue
    {
        /// <summary>
        /// null stays null; an Il2CppSystem.Object is returned as is; an interop array or a managed array becomes an
        /// Il2CppSystem.Array view over its elements; anything else is not supported.
        /// </summary>
        internal static Il2CppSystem.Object Box(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case Il2CppSystem.Object obj:
                    return obj;
                case IManagedArray interopArray:
                    return new Il2CppSystem.Array(interopArray.ManagedArray);
                case System.Array array:
                    return new Il2CppSystem.Array(array);
                default:
                    throw new System.NotSupportedException(
                        $"Cannot convert a value of type {value.GetType().FullName} to Il2CppSystem.Object in this stand-in.");
            }
        }

        /// <summary>The managed object behind an Il2CppSystem.Object (an array view gives its backing array).</summary>
        internal static object Unbox(Il2CppSystem.Object value)
        {
            return value is Il2CppSystem.Array array ? array.ManagedArray : value;
        }
    }
}
