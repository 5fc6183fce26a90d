// Stand-in for Unity's UnityEngine.Object (UnityEngine.CoreModule): there is no Unity engine here.
// Objects get unique instance ids; a destroyed object compares equal to null, as Unity's
// overloaded == and bool do. The IL2CPP build derives it from Il2CppSystem.Object, as interop does.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
#if IL2CPP
using Il2CppInterop.Runtime.InteropTypes.Arrays;
#endif

[assembly: InternalsVisibleTo("UnityEngine.UI")]
[assembly: InternalsVisibleTo("UnityEngine.ImageConversionModule")]

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

#if IL2CPP
    public class Object : Il2CppSystem.Object
#else
    public class Object
#endif
    {
        private static int lastInstanceId;
        private readonly int instanceId = Interlocked.Increment(ref lastInstanceId);
        private string objectName = "";
        internal bool destroyed;

        public string name
        {
            get { return this is Component component ? component.gameObject.objectName : objectName; }
            set
            {
                if (this is Component component) component.gameObject.objectName = value;
                else objectName = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return instanceId;
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            if (IsNull(x) || IsNull(y)) return IsNull(x) && IsNull(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return !IsNull(exists);
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        /// <summary>Unity destroys at the end of the current frame; so does the stand-in's player loop.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) StandIn.Player.DestroyAtEndOfFrame(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject gameObject) gameObject.DestroyHierarchy();
            else if (obj is Component component) component.gameObject.RemoveComponent(component);
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? (target as Component)?.gameObject;
            if (gameObject == null) return;
            SceneManagement.SceneManager.MoveToDontDestroyOnLoad(gameObject.transform.root.gameObject);
        }

        /// <summary>Active components (or game objects) of the type in the loaded scenes; no assets.</summary>
        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject gameObject in SceneManagement.SceneManager.AllGameObjects(false))
            {
                if (type.IsInstanceOfType(gameObject)) found.Add(gameObject);
                foreach (Component component in gameObject.components)
                {
                    if (type.IsInstanceOfType(component) && (!(component is Behaviour behaviour) || behaviour.enabled)) found.Add(component);
                }
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Array.ConvertAll(FindObjectsOfType(typeof(T)), obj => (T)obj);
        }

#if IL2CPP
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type)
        {
            return new Il2CppReferenceArray<Object>(FindObjectsOfType(ManagedType(type)));
        }

        /// <summary>The managed type behind an interop type (the stand-in's interop types wrap managed ones).</summary>
        internal static Type ManagedType(Il2CppSystem.Type type)
        {
            return Type.GetType(type.AssemblyQualifiedName, true);
        }
#endif
    }
}
