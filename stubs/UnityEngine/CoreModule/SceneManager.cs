// Stand-in for Unity's UnityEngine.SceneManagement (UnityEngine.CoreModule): there is no Unity
// engine here. Scenes hold root game objects; LoadScene replaces the loaded scenes at the start of
// the next frame with the scene the host registered under that name (StandIn.Player.AddScene),
// then raises sceneLoaded. DontDestroyOnLoad moves a root into its own scene.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0
    }

    internal sealed class SceneData
    {
        internal string name;
        internal bool isLoaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    public struct Scene
    {
        private readonly SceneData data;

        internal Scene(SceneData data)
        {
            this.data = data;
        }

        public string name
        {
            get { return data?.name; }
        }

        public bool isLoaded
        {
            get { return data != null && data.isLoaded; }
        }

        public GameObject[] GetRootGameObjects()
        {
            if (!isLoaded) throw new ArgumentException("The scene is not loaded.");
            return data.roots.ToArray();
        }
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> loaded = new List<SceneData> { new SceneData { name = "" } };
        private static readonly SceneData dontDestroyOnLoad = new SceneData { name = "DontDestroyOnLoad" };
        private static SceneData active = loaded[0];
        internal static string pendingLoad;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount
        {
            get { return loaded.Count; }
        }

        public static Scene GetActiveScene()
        {
            return new Scene(active);
        }

        public static Scene GetSceneAt(int index)
        {
            return new Scene(loaded[index]);
        }

        /// <summary>As in Unity, the scene is loaded at the start of the next frame.</summary>
        public static void LoadScene(string sceneName)
        {
            if (!StandIn.Player.scenes.ContainsKey(sceneName))
            {
                // Unity logs an error for a scene that is not in the build settings and loads
                // nothing, whereas this stub throws ArgumentException.
                throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            }
            pendingLoad = sceneName;
        }

        internal static void LoadPending()
        {
            string sceneName = pendingLoad;
            if (sceneName == null) return;
            pendingLoad = null;
            foreach (SceneData scene in loaded)
            {
                foreach (GameObject root in scene.roots.ToArray()) root.DestroyHierarchy();
                scene.isLoaded = false;
            }
            loaded.Clear();
            active = new SceneData { name = sceneName };
            loaded.Add(active);
            StandIn.Player.scenes[sceneName]();
            // Only sceneLoaded is raised here, whereas Unity also raises sceneUnloaded for the
            // replaced scenes and activeSceneChanged.
            sceneLoaded?.Invoke(new Scene(active), LoadSceneMode.Single);
        }

        internal static void AddRoot(GameObject gameObject)
        {
            gameObject.sceneData = gameObject.sceneData != null && gameObject.sceneData.isLoaded ? gameObject.sceneData : active;
            if (!gameObject.sceneData.roots.Contains(gameObject)) gameObject.sceneData.roots.Add(gameObject);
        }

        internal static void RemoveRoot(GameObject gameObject)
        {
            gameObject.sceneData?.roots.Remove(gameObject);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            RemoveRoot(root);
            root.sceneData = dontDestroyOnLoad;
            dontDestroyOnLoad.roots.Add(root);
        }

        /// <summary>Every game object of the loaded scenes and the DontDestroyOnLoad scene.</summary>
        internal static IEnumerable<GameObject> AllGameObjects(bool includeInactive)
        {
            Stack<Transform> stack = new Stack<Transform>();
            foreach (SceneData scene in loaded.Append(dontDestroyOnLoad).ToArray())
            {
                foreach (GameObject root in scene.roots.ToArray()) stack.Push(root.transform);
            }
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (!includeInactive && !t.gameObject.activeSelf) continue;
                yield return t.gameObject;
                foreach (Transform child in t.children.ToArray()) stack.Push(child);
            }
        }
    }
}
