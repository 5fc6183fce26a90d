// Stand-in for Il2CppSystem (Il2Cppmscorlib), used because there is no IL2CPP runtime here;
// it works over managed reflection: an Il2CppSystem.Type wraps a System.Type.

using Il2CppSystem.Reflection;

namespace Il2CppSystem
{
    /// <summary>Wrapper over a managed System.Type.</summary>
    public class Type : Object
    {
        internal Type(System.Type managedType)
        {
            ManagedType = managedType;
        }

        internal System.Type ManagedType { get; }

        /// <summary>That of the managed type, so System.Type.GetType(AssemblyQualifiedName) maps back.</summary>
        public string AssemblyQualifiedName => ManagedType.AssemblyQualifiedName;

        public FieldInfo GetField(string name, BindingFlags flags)
        {
            System.Reflection.FieldInfo field = ManagedType.GetField(name, ToManaged(flags));
            return field == null ? null : new FieldInfo(field);
        }

        public PropertyInfo GetProperty(string name, BindingFlags flags)
        {
            System.Reflection.PropertyInfo property = ManagedType.GetProperty(name, ToManaged(flags));
            return property == null ? null : new PropertyInfo(property);
        }

        public MethodInfo GetMethod(string name, BindingFlags flags)
        {
            System.Reflection.MethodInfo method = ManagedType.GetMethod(name, ToManaged(flags));
            return method == null ? null : new MethodInfo(method);
        }

        // The enum uses the same numeric values as System.Reflection.BindingFlags.
        private static System.Reflection.BindingFlags ToManaged(BindingFlags flags)
        {
            return (System.Reflection.BindingFlags)(int)flags;
        }
    }
}
