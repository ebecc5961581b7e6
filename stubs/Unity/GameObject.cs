// Stand-in for Unity's GameObject: components, activation with its messages, and the searches
// through the hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        // Every live scene object; assets loaded from a bundle are kept apart.
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static readonly List<GameObject> Assets = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        internal bool isAsset;
        private bool _activeSelf = true;

        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            _activeSelf = active;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !isAsset && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) ActivationChanged(was);
        }

        // Sends Awake/OnEnable or OnDisable down the subtree whose activeInHierarchy flipped.
        internal void ActivationChanged(bool was)
        {
            if (was) SendDisable();
            else WakeTree();
        }

        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && !c.destroyed) mb.Wake();
            }
            foreach (Transform child in transform) child.gameObject.WakeTree();
        }

        private void SendDisable()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.enabled && mb.awoken) mb.Send("OnDisable");
            }
            foreach (Transform child in transform)
            {
                if (child.gameObject.activeSelf) child.gameObject.SendDisable();
            }
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, type == PrimitiveType.Quad ? new Vector3(1f, 1f, 0f) : Vector3.one) };
            go.AddComponent<MeshRenderer>();
            // The quad gets a unit BoxCollider, a cube one unit deep, although its mesh is flat;
            // Unity gives a Quad primitive a MeshCollider instead.
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>
        /// This skips disabled scripts but still reaches inactive objects, and stays silent when no
        /// method receives the message; Unity's SendMessage reaches disabled scripts, skips
        /// inactive objects and by default logs an error when there is no receiver.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.enabled && !mb.destroyed) mb.Send(methodName, value);
            }
        }

        internal override void DestroyNow()
        {
            if (activeInHierarchy) SendDisable();
            DestroyTree();
            transform.DetachFromParent();
        }

        private void DestroyTree()
        {
            foreach (Transform child in transform) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken) mb.Send("OnDestroy");
                c.destroyed = true;
            }
            destroyed = true;
            All.Remove(this);
            Assets.Remove(this);
        }

        private IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform)
            {
                foreach (GameObject go in child.gameObject.SelfAndDescendants(includeInactive)) yield return go;
            }
        }

        private IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
            }
        }

        private static IEnumerable<Component> Of(IEnumerable<GameObject> objects, Type type)
        {
            return objects.SelectMany(go => go.components).Where(c => !c.destroyed && type.IsInstanceOfType(c));
        }

        public Component GetComponent(Type type) => Of(new[] { this }, type).FirstOrDefault();
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>() => Of(new[] { this }, typeof(T)).Cast<T>().ToArray();

        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Of(SelfAndDescendants(includeInactive), type).FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Of(SelfAndDescendants(includeInactive), typeof(T)).Cast<T>().ToArray();

        public Component GetComponentInParent(Type type, bool includeInactive = false) => Of(SelfAndAncestors(includeInactive), type).FirstOrDefault();
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
    }
}
