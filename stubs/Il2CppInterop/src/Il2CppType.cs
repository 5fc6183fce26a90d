// Stand-in for Il2CppInterop (Il2CppInterop.Runtime), used because there is no IL2CPP runtime here;
// it works over plain .NET managed reflection of ordinary managed objects.

namespace Il2CppInterop.Runtime
{
    /// <summary>Maps managed types to their Il2CppSystem.Type form.</summary>
    public static class Il2CppType
    {
        /// <summary>Wraps the managed type; null in, null out.</summary>
        public static Il2CppSystem.Type From(System.Type type)
        {
            return type == null ? null : new Il2CppSystem.Type(type);
        }
    }
}
