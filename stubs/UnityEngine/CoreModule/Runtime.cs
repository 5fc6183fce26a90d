// Stand-in for Unity's Application, Time, Screen, GUI, Event, KeyCode, Canvas, Resources,
// Animation, Animator and AssetBundle (UnityEngine.CoreModule and its sibling modules): there is
// no Unity engine here. GUI.Button draws nothing; it hands its label to the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Application
    {
        public static string unityVersion
        {
            get { return "2021.3.16f1"; }
        }

        public static string loadedLevelName
        {
            get { return SceneManagement.SceneManager.GetActiveScene().name; }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width
        {
            get { return 1280; }
        }
    }

    public enum KeyCode
    {
        None = 0,
        F11 = 292,
        F12 = 293
    }

    public enum EventType
    {
        KeyDown = 4,
        KeyUp = 5,
        Repaint = 7,
        Layout = 8
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public bool alt { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
    }

    public static class GUI
    {
        public static bool Button(Rect position, string text)
        {
            StandIn.Player.ButtonDrawn(text);
            return false;
        }
    }

    /// <summary>The UI stand-in rebuilds dirty graphics when the player loop raises this.</summary>
    public sealed class Canvas
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        internal static void SendWillRenderCanvases()
        {
            willRenderCanvases?.Invoke();
        }
    }

    public static class Resources
    {
        /// <summary>Unlike FindObjectsOfType, this also finds inactive and hidden objects.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in SceneManagement.SceneManager.AllGameObjects(true))
            {
                if (gameObject is T t) found.Add(t);
                found.AddRange(gameObject.components.OfType<T>());
            }
            return found.ToArray();
        }
    }

    public class Animation : Behaviour
    {
    }

    public class Animator : Behaviour
    {
    }

    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        public Object LoadAsset(string name)
        {
            return assets.FirstOrDefault(a => a.name == name);
        }

        public Object[] LoadAllAssets()
        {
            return assets.ToArray();
        }
    }

    public class AssetBundleRequest
    {
    }
}
