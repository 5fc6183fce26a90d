// Host-side entry of the engine stand-in, in place of Unity's native player loop (there is no
// Unity engine here). Only a host (the example game, the tests) calls it: it registers the scenes
// that SceneManager.LoadScene can load, queues key presses and runs one frame at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Player
    {
        internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Queue<Event> keyEvents = new Queue<Event>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<string> buttons = new List<string>();

        /// <summary>Registers a scene: build creates its game objects when it is loaded.</summary>
        public static void AddScene(string name, Action build)
        {
            scenes[name] = build;
        }

        /// <summary>A key press: OnGUI sees a KeyDown and then a KeyUp event in the next frame.</summary>
        public static void QueueKey(KeyCode key, bool alt = false, bool shift = false, bool control = false)
        {
            keyEvents.Enqueue(new Event { type = EventType.KeyDown, keyCode = key, alt = alt, shift = shift, control = control });
            keyEvents.Enqueue(new Event { type = EventType.KeyUp, keyCode = key, alt = alt, shift = shift, control = control });
        }

        /// <summary>The labels that GUI.Button drew in the last frame (it draws nothing here).</summary>
        public static IReadOnlyList<string> ButtonLabels
        {
            get { return buttons.ToArray(); }
        }

        public static void RunFrame()
        {
            Time.frameCount++;
            SceneManager.LoadPending();
            foreach (MonoBehaviour behaviour in ActiveBehaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Behaviour.Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in ActiveBehaviours()) Behaviour.Send(behaviour, "Update");
            // yield return null resumes after Update, as in Unity.
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutine.owner.destroyed || !Step(coroutine)) coroutines.Remove(coroutine);
            }
            foreach (MonoBehaviour behaviour in ActiveBehaviours()) Behaviour.Send(behaviour, "LateUpdate");
            Canvas.SendWillRenderCanvases();
            buttons.Clear();
            while (keyEvents.Count > 0) SendOnGUI(keyEvents.Dequeue());
            buttons.Clear();
            SendOnGUI(new Event { type = EventType.Repaint });
            foreach (Object obj in destroyQueue.ToArray()) Object.DestroyImmediate(obj);
            destroyQueue.Clear();
        }

        private static void SendOnGUI(Event e)
        {
            Event.current = e;
            foreach (MonoBehaviour behaviour in ActiveBehaviours()) Behaviour.Send(behaviour, "OnGUI");
        }

        private static MonoBehaviour[] ActiveBehaviours()
        {
            return SceneManager.AllGameObjects(false).SelectMany(g => g.components.OfType<MonoBehaviour>())
                .Where(b => b.enabled && !b.destroyed).ToArray();
        }

        internal static bool Step(Coroutine coroutine)
        {
            try
            {
                return coroutine.routine.MoveNext();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return false;
            }
        }

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            destroyQueue.Add(obj);
        }

        internal static void ButtonDrawn(string text)
        {
            buttons.Add(text);
        }
    }
}
