// Stand-in for Unity's GameObject, Component, Transform, Behaviour and MonoBehaviour
// (UnityEngine.CoreModule): there is no Unity engine here. AddComponent runs Awake and OnEnable,
// adds [RequireComponent] types first, and the player loop (StandIn.Player) runs Start, Update,
// LateUpdate, OnGUI and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
#if IL2CPP
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
#endif

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneManagement.SceneData sceneData;
        private bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.gameObject = this;
            components.Add(t);
            transform = t;
            SceneManagement.SceneManager.AddRoot(this);
        }

        public Transform transform { get; }

        public SceneManagement.Scene scene
        {
            get { return new SceneManagement.Scene(transform.root.gameObject.sceneData); }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
#if IL2CPP
            // An injected class must be registered with the IL2CPP runtime before it can be created.
            if (typeof(MonoBehaviour).IsAssignableFrom(componentType) && !componentType.Assembly.GetName().Name.StartsWith("UnityEngine") && !ClassInjector.IsTypeRegisteredInIl2Cpp(componentType) && !IsGameType(componentType))
            {
                throw new InvalidOperationException("Type " + componentType.FullName + " is not registered in IL2CPP");
            }
#endif
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            Behaviour.Send(component, "Awake");
            if (component is Behaviour behaviour && behaviour.enabled && activeInHierarchy) Behaviour.Send(component, "OnEnable");
            return component;
        }

#if IL2CPP
        /// <summary>The game's own classes (the game-side libraries) already exist in IL2CPP.</summary>
        private static bool IsGameType(Type type)
        {
            return type.Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>().Any(a => a.Key == "Il2CppGameAssembly");
        }
#endif

        internal void RemoveComponent(Component component)
        {
            if (!components.Remove(component)) return;
            if (component is Behaviour behaviour && behaviour.enabled && activeInHierarchy) Behaviour.Send(component, "OnDisable");
            Behaviour.Send(component, "OnDestroy");
            component.destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (Component component in components.ToArray())
            {
                if (!(component is Transform)) RemoveComponent(component);
            }
            transform.SetParent(null);
            SceneManagement.SceneManager.RemoveRoot(this);
            transform.destroyed = true;
            destroyed = true;
        }

        public Component GetComponent(Type type)
        {
            return components.FirstOrDefault(c => type.IsInstanceOfType(c));
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)GetComponent(typeof(T));
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            return transform.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public Component GetComponent(Type type)
        {
            return gameObject.GetComponent(type);
        }

        /// <summary>Unity looks the component up by its type's name.</summary>
        public Component GetComponent(string type)
        {
            return gameObject.components.FirstOrDefault(c => c.GetType().Name == type);
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }

        public Component[] GetComponents(Type type)
        {
            return gameObject.components.Where(c => type.IsInstanceOfType(c)).ToArray();
        }

        public T[] GetComponents<T>() where T : Component
        {
            return gameObject.components.OfType<T>().ToArray();
        }

        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                Component found = t.gameObject.GetComponent(type);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new List<T>();
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                found.AddRange(t.gameObject.components.OfType<T>());
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
            return found.ToArray();
        }

#if IL2CPP
        public Component GetComponent(Il2CppSystem.Type type)
        {
            return GetComponent(ManagedType(type));
        }

        public Il2CppReferenceArray<Component> GetComponents(Il2CppSystem.Type type)
        {
            return new Il2CppReferenceArray<Component>(GetComponents(ManagedType(type)));
        }

        public Component GetComponentInParent(Il2CppSystem.Type type)
        {
            return GetComponentInParent(ManagedType(type));
        }
#endif
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value); }
        }

        public Transform root
        {
            get { return parentTransform == null ? this : parentTransform.root; }
        }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform p)
        {
            if (ReferenceEquals(parentTransform, p)) return;
            if (!ReferenceEquals(parentTransform, null)) parentTransform.children.Remove(this);
            else SceneManagement.SceneManager.RemoveRoot(gameObject);
            parentTransform = p;
            if (!ReferenceEquals(p, null)) p.children.Add(this);
            else if (!gameObject.destroyed) SceneManagement.SceneManager.AddRoot(gameObject);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool started;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>Calls a Unity message (Awake, Start, OnGUI, ...) of any visibility, as Unity does.</summary>
        internal static void Send(Component component, string message)
        {
            MethodInfo method = null;
            for (Type type = component.GetType(); type != null && method == null; type = type.BaseType)
            {
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            if (method == null) return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator routine;
        internal readonly MonoBehaviour owner;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now; the player loop resumes it every frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (StandIn.Player.Step(coroutine)) StandIn.Player.coroutines.Add(coroutine);
            return coroutine;
        }
    }
}
