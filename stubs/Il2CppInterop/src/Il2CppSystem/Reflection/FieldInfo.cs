// Stand-in for Il2CppSystem (Il2Cppmscorlib), used because there is no IL2CPP runtime here;
// it works over managed reflection: wraps a System.Reflection.FieldInfo.

using Il2CppInterop.Runtime.Runtime;

namespace Il2CppSystem.Reflection
{
    public class FieldInfo : Object
    {
        private readonly System.Reflection.FieldInfo field;

        internal FieldInfo(System.Reflection.FieldInfo field)
        {
            this.field = field;
        }

        /// <summary>Reads the field of obj (null for a static field), in its Il2CppSystem.Object form.</summary>
        public Object GetValue(Object obj)
        {
            return Il2CppValue.Box(field.GetValue(Il2CppValue.Unbox(obj)));
        }
    }
}
