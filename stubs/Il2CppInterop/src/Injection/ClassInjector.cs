// Stand-in for Il2CppInterop (Il2CppInterop.Runtime.Injection), used because there is no IL2CPP runtime here;
// it works over plain .NET managed reflection: "registering" a type only records it in a set.

using System.Collections.Concurrent;

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Records which managed types have been registered with the (absent) IL2CPP runtime.</summary>
    public static class ClassInjector
    {
        private static readonly ConcurrentDictionary<System.Type, byte> Registered = new ConcurrentDictionary<System.Type, byte>();

        /// <summary>Registers T; registering the same type again is a no-op.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            Registered.TryAdd(typeof(T), 0);
        }

        /// <summary>True when exactly this type was registered (base types are not implied).</summary>
        public static bool IsTypeRegisteredInIl2Cpp(System.Type type)
        {
            return Registered.ContainsKey(type);
        }
    }
}
