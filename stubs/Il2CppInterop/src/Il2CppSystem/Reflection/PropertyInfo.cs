// Stand-in for Il2CppSystem (Il2Cppmscorlib), used because there is no IL2CPP runtime here;
// it works over managed reflection: wraps a System.Reflection.PropertyInfo.

using Il2CppInterop.Runtime.Runtime;

namespace Il2CppSystem.Reflection
{
    public class PropertyInfo : Object
    {
        private readonly System.Reflection.PropertyInfo property;

        internal PropertyInfo(System.Reflection.PropertyInfo property)
        {
            this.property = property;
        }

        /// <summary>Reads the property of obj (null for a static property), in its Il2CppSystem.Object form.</summary>
        public Object GetValue(Object obj)
        {
            object value = property.GetValue(Il2CppValue.Unbox(obj), System.Reflection.BindingFlags.DoNotWrapExceptions, null, null, null);
            return Il2CppValue.Box(value);
        }
    }
}
