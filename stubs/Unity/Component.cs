// Stand-in for Unity's Component, Behaviour and MonoBehaviour: messages found by name, as Unity
// does, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null) gameObject.name = value;
                else base.name = value;
            }
        }

        // Per-frame work of an engine component, run after every Update.
        internal virtual void EngineUpdate()
        {
        }

        internal override void DestroyNow()
        {
            // A Transform stays in place here without any message; Unity also keeps it but logs an
            // error saying a Transform component can't be destroyed.
            if (this is Transform) return;
            if (this is MonoBehaviour mb)
            {
                if (mb.awoken && mb.enabled && gameObject.activeInHierarchy) mb.Send("OnDisable");
                if (mb.awoken) mb.Send("OnDestroy");
            }
            destroyed = true;
            gameObject.components.Remove(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => gameObject.GetComponentInParent(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb.awoken && gameObject.activeInHierarchy) mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken;
        internal bool started;

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
            }
            if (enabled && !destroyed) Send("OnEnable");
        }

        internal void Send(string methodName, object arg = null)
        {
            MethodInfo m = FindMessage(GetType(), methodName);
            if (m == null) return;
            try
            {
                m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }

        private static MethodInfo FindMessage(Type type, string methodName)
        {
            if (MessageCache.TryGetValue((type, methodName), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == methodName && m.GetParameters().Length <= 1) found = m;
                }
            }
            MessageCache[(type, methodName)] = found;
            return found;
        }

        /// <summary>
        /// On an inactive object the first Step only marks the routine finished, so none of it runs
        /// and nothing is logged; Unity refuses to start it and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(co);
            co.Step();
            return co;
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Always done unless a subclass overrides it, so a routine that yields a plain
        /// AsyncOperation resumes on its next step; Unity's reports the state of the real
        /// operation.
        /// </summary>
        public virtual bool isDone => true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private Func<bool> _waitUntil;
        internal bool finished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        // Runs the routine up to its next yield once what it waits for is over. A routine whose
        // owner is gone or inactive stops, as in Unity.
        internal void Step()
        {
            if (_owner == null || !_owner.gameObject.activeInHierarchy)
            {
                finished = true;
                return;
            }
            if (_waitUntil != null && !_waitUntil()) return;
            _waitUntil = null;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    finished = true;
                    return;
                }
                if (!moved)
                {
                    _stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w)
                {
                    float until = Time.time + w.seconds;
                    _waitUntil = () => Time.time >= until;
                }
                else if (y is AsyncOperation op)
                {
                    _waitUntil = () => op.isDone;
                }
                else if (y is Coroutine other)
                {
                    _waitUntil = () => other.finished;
                }
                else
                {
                    int frame = Time.frameCount;
                    _waitUntil = () => Time.frameCount > frame;
                }
                return;
            }
            finished = true;
        }
    }
}
