// Stand-in for the Unity engine: its frame loop. The program that hosts the engine (the launcher, a
// test) calls Host.RunFrame once per frame; Host is not a Unity class.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Host
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static int FrameCount { get; private set; }

        /// <summary>
        /// One frame: Start before a behaviour's first Update, Update on every enabled behaviour,
        /// then one step of each running coroutine.
        /// </summary>
        public static void RunFrame()
        {
            FrameCount++;
            foreach (var behaviour in Objects.ToArray().SelectMany(o => o.Components.ToArray()).OfType<MonoBehaviour>())
            {
                if (behaviour.gameObject == null || !behaviour.enabled) continue;
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    Send(behaviour, "Start");
                }

                Send(behaviour, "Update");
            }

            foreach (var coroutine in Coroutines.ToArray())
                coroutine.Step();
            Coroutines.RemoveAll(c => c.IsDone);
        }

        /// <summary>
        /// Runs frames until the condition holds; false when the seconds run out first.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float seconds = 60)
        {
            var deadline = Time.realtimeSinceStartup + seconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup > deadline) return false;
                RunFrame();
                Thread.Sleep(1);
            }

            return true;
        }

        /// <summary>
        /// Destroys every object and stops every coroutine.
        /// </summary>
        public static void Reset()
        {
            foreach (var gameObject in Objects.ToArray())
                Destroy(gameObject);
            Coroutines.Clear();
        }

        internal static void Add(GameObject gameObject)
        {
            Objects.Add(gameObject);
        }

        internal static T Find<T>() where T : Object
        {
            return Objects.SelectMany(o => o.Components).OfType<T>().FirstOrDefault();
        }

        internal static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.Components.ToArray())
                    Destroy(component);
                Objects.Remove(gameObject);
            }
            else if (obj is Component component && component.gameObject != null)
            {
                Send(component, "OnDestroy");
                component.gameObject.Components.Remove(component);
                component.gameObject = null;
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            coroutine.Step();
            if (!coroutine.IsDone)
                Coroutines.Add(coroutine);
            return coroutine;
        }

        /// <summary>
        /// Calls the message method of the most derived class that declares one, as Unity does.
        /// </summary>
        internal static void Send(Component component, string message)
        {
            var type = component.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }
}
