// Stand-in for Unity's UnityEngine.Object, ScriptableObject and Resources: identity, Unity's null,
// destruction at the end of the frame, Instantiate and the object searches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int _nextInstanceId;
        private int _instanceId = ++_nextInstanceId;
        private string _name = string.Empty;
        internal bool destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => _instanceId;

        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().Name})";

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) EngineLoop.PendingDestroys.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj)) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            if (this is ScriptableObject so) ScriptableObject.All.Remove(so);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);

        public static Object Instantiate(Object original) => Clone(original, null, false, default, default);

        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, default, default);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);

        private static Object Clone(Object original, Transform parent, bool place, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // This memberwise copy leaves arrays and other reference fields shared with the
                // original. Unity's Instantiate copies an asset's serialized fields instead.
                Object copy = (Object)original.MemberwiseClone();
                copy._instanceId = ++_nextInstanceId;
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject so) ScriptableObject.All.Add(so);
                return copy;
            }

            var map = new Dictionary<object, object>();
            GameObject clone = CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            if (place)
            {
                clone.transform.localPosition = position;
                clone.transform.localRotation = rotation;
            }
            else if (parent != null)
            {
                clone.transform.SetParentSilently(parent);
            }
            else
            {
                clone.transform.localPosition = srcGo.transform.position;
                clone.transform.localRotation = srcGo.transform.rotation;
            }

            foreach (var pair in map)
            {
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            }
            clone.WakeTree();
            return original is Component c ? (Object)map[c] : clone;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.activeSelf);
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component comp in src.components)
            {
                if (comp is Transform) continue;
                var copy = (Component)Activator.CreateInstance(comp.GetType(), true);
                go.Attach(copy);
                map[comp] = copy;
            }
            foreach (Transform child in src.transform)
            {
                CloneTree(child.gameObject, map).transform.SetParentSilently(go.transform);
            }
            return go;
        }

        private static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            bool script = src is MonoBehaviour;
            for (Type t = src.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (script && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (script && (t == typeof(MonoBehaviour) || t == typeof(Behaviour))) continue;
                    if (f.IsInitOnly && script) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : value;
            if (value is Array arr)
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(arr.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // A clone owns its state: its own dictionaries (blend-shape weights) and animation states.
            if (value is IDictionary dict && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var copy = (IDictionary)Activator.CreateInstance(value.GetType());
                foreach (DictionaryEntry entry in dict) copy.Add(Remap(entry.Key, map), Remap(entry.Value, map));
                return copy;
            }
            if (value is AnimationState state) return new AnimationState { name = state.name, time = state.time, speed = state.speed };
            return value;
        }

        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static Object[] FindObjectsOfType(Type type)
        {
            // Only components are searched, so FindObjectsOfType(typeof(GameObject)) finds nothing
            // here. Unity returns the active GameObjects.
            return GameObject.All.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components)
                .Where(c => type.IsInstanceOfType(c) && !c.destroyed)
                .ToArray<Object>();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> All = new List<ScriptableObject>();

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // The new instance gets no Awake or OnEnable call, unlike Unity's CreateInstance,
            // which runs both.
            T instance = (T)Activator.CreateInstance(typeof(T), true);
            All.Add(instance);
            return instance;
        }
    }

    public static class Resources
    {
        // Inactive objects, assets and ScriptableObjects too.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            IEnumerable<Object> all = GameObject.All.Concat(GameObject.Assets)
                .SelectMany(go => go.components.Cast<Object>().Prepend(go))
                .Concat(ScriptableObject.All);
            return all.OfType<T>().Where(o => !o.destroyed).ToArray();
        }
    }
}
