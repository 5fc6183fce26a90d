// Stand-in for Il2CppSystem (Il2Cppmscorlib), used because there is no IL2CPP runtime here;
// it works over managed reflection: an Il2CppSystem.Object is simply the managed object itself.

using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>Root of the Il2CppSystem objects; engine objects derive from it.</summary>
    public class Object : Il2CppObjectBase
    {
        public Object()
        {
        }

        /// <summary>The runtime type of this object (for an array view, that of the viewed managed array).</summary>
        public Type GetIl2CppType()
        {
            return Il2CppType.From(this is Array array ? array.ManagedArray.GetType() : GetType());
        }
    }
}
