// Stand-in for the Unity engine (the host program, not rebuilt): scene objects, components and the
// yield instructions, with only the members that the project's code, the launcher and the tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Objects register with Host as they are built, and adding a component runs its Awake at once.
    /// Host finds, destroys and steps the coroutines for them, and a coroutine's Step runs its
    /// enumerators until one yields something it must wait on.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            // Destroys at once, calling OnDestroy and detaching components now; Unity instead
            // defers destruction until the end of the current frame.
            Host.Destroy(obj);
        }

        /// <summary>
        /// Does nothing in this stub; Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return Host.Find<T>();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Host.Add(this);
            foreach (var type in components)
                AddComponent(type);
        }

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            Components.Add(component);
            Host.Send(component, "Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Host.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    /// <summary>
    /// Done after the frame it was made in, unless a subclass says otherwise.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        private readonly int _frame = Host.FrameCount;

        public virtual bool isDone => Host.FrameCount > _frame;
    }

    /// <summary>
    /// A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested) and what the top
    /// one waits on.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _routines = new Stack<IEnumerator>();
        private Func<bool> _waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routines.Push(routine);
        }

        /// <summary>
        /// Stand-in only: true once the routine has ended or its owner was destroyed.
        /// </summary>
        public bool IsDone { get; private set; }

        internal void Step()
        {
            while (!IsDone)
            {
                if (_owner.gameObject == null)
                {
                    IsDone = true;
                    return;
                }

                if (_waiting != null)
                {
                    if (!_waiting()) return;
                    _waiting = null;
                }

                var routine = _routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    IsDone = true;
                    return;
                }

                if (!moved)
                {
                    _routines.Pop();
                    IsDone = _routines.Count == 0;
                    continue;
                }

                switch (routine.Current)
                {
                    case AsyncOperation operation:
                        _waiting = () => operation.isDone;
                        return;
                    case WaitForSeconds wait:
                        // Counts real time, where Unity's WaitForSeconds counts scaled game time.
                        var until = Time.realtimeSinceStartup + wait.Seconds;
                        _waiting = () => Time.realtimeSinceStartup >= until;
                        return;
                    case Coroutine other:
                        _waiting = () => other.IsDone;
                        return;
                    case IEnumerator nested:
                        _routines.Push(nested);
                        continue;
                    default:
                        _waiting = () => true;
                        return;
                }
            }
        }
    }
}
