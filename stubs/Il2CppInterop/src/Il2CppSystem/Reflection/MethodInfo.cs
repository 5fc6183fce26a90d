// Stand-in for Il2CppSystem (Il2Cppmscorlib), used because there is no IL2CPP runtime here;
// it works over managed reflection: wraps a System.Reflection.MethodInfo.

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppSystem.Reflection
{
    public class MethodInfo : Object
    {
        private readonly System.Reflection.MethodInfo method;

        internal MethodInfo(System.Reflection.MethodInfo method)
        {
            this.method = method;
        }

        /// <summary>
        /// Calls the method on obj (null for a static method); null parameters means no arguments.
        /// The result comes back in its Il2CppSystem.Object form (null for void); exceptions are not wrapped.
        /// </summary>
        public Object Invoke(Object obj, Il2CppReferenceArray<Object> parameters)
        {
            object[] arguments = null;
            if (parameters != null)
            {
                arguments = new object[parameters.Length];
                for (int i = 0; i < arguments.Length; i++)
                {
                    arguments[i] = Il2CppValue.Unbox(parameters[i]);
                }
            }
            object result = method.Invoke(Il2CppValue.Unbox(obj), System.Reflection.BindingFlags.DoNotWrapExceptions, null, arguments, null);
            return Il2CppValue.Box(result);
        }
    }
}
