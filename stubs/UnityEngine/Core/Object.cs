// Stand-in for the game engine (UnityEngine): Object with the engine's null rule, Instantiate, Find and Destroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// Only one or two required types can be given here, whereas Unity also has a constructor
        /// that takes three.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }

    public class Object
    {
        private static int lastInstanceId;
        internal static readonly List<Object> Live = new List<Object>();
        private int instanceId;
        private string objectName = "";
        internal bool destroyed;
        internal bool dying;

        public Object()
        {
            Register();
        }

        private void Register()
        {
            instanceId = Interlocked.Increment(ref lastInstanceId);
            lock (Live) Live.Add(this);
        }

        internal void Unregister()
        {
            destroyed = true;
            lock (Live) Live.Remove(this);
        }

        public string name
        {
            get => this is Component c && c.gameObject is GameObject g ? g.name : objectName;
            set { if (this is Component c && c.gameObject is GameObject g) g.name = value; else objectName = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => (other == null || other is Object) && this == (other as Object);

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.destroyed;
            bool yNull = y is null || y.destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj) => EngineLoop.MarkDestroy(obj, 0f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Destroy(Object obj, float t) => EngineLoop.MarkDestroy(obj, t);

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target) => SceneManager.MoveToDontDestroyOnLoad(target);

        public static Object Instantiate(Object original) => Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, false, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => (T)FindLive(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindLive(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindLive(type, false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindLive(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindLive(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindLive(type, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            IEnumerable<Object> found = FindLive(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
            if (sortMode == FindObjectsSortMode.InstanceID) found = found.OrderBy(o => o.instanceId);
            return found.Cast<T>().ToArray();
        }

        internal static List<Object> FindLive(Type type, bool includeInactive)
        {
            Object[] all;
            lock (Live) all = Live.ToArray();
            var found = new List<Object>();
            foreach (Object o in all)
            {
                if (o.destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (!includeInactive && !(go is null) && !go.activeInHierarchy) continue;
                found.Add(o);
            }
            return found;
        }

        private static Object Clone(Object original, Transform parent, bool worldPositionStays, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (original is null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null)
            {
                // An object with no GameObject is copied field by field, with every field shared,
                // serialized or not; Unity instead copies only its serialized data into the new
                // instance.
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy.destroyed = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            }
            root.name = source.name + "(Clone)";
            Transform src = source.transform, dst = root.transform;
            if (!(parent is null)) dst.SetParentRaw(parent);
            if (parent is null || worldPositionStays) dst.SetPositionAndRotation(src.position, src.rotation);
            if (setPose) dst.SetPositionAndRotation(position, rotation);
            root.activeSelfValue = source.activeSelf;
            EngineLoop.RefreshTree(root);
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { activeSelfValue = false, layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            map[source] = copy;
            if (source.transform is RectTransform) copy.AddComponent(typeof(RectTransform));
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component made = EngineLoop.CreateComponent(copy, c.GetType());
                if (c is Behaviour b) ((Behaviour)made).enabledValue = b.enabledValue;
                map[c] = made;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.activeSelfValue = child.gameObject.activeSelf;
                childCopy.transform.SetParentRaw(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            Assembly engine = typeof(Object).Assembly;
            for (Type t = source.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Transform) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsNotSerialized && !f.IsInitOnly;
                    // Fields copy by reference unless they hold engine objects or arrays, so a
                    // serializable class or a List ends up shared between the original and the
                    // clone; Unity deep-copies serialized values like these.
                    if (t.Assembly == engine || serialized) f.SetValue(target, CloneValue(f.GetValue(source), map));
                }
            }
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                if (!typeof(Object).IsAssignableFrom(array.GetType().GetElementType())) return copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CloneValue(copy.GetValue(i), map), i);
                return copy;
            }
            for (Type t = value?.GetType(); t != null; t = t.BaseType)
            {
                // A UnityEvent field on the clone comes out as a new, empty instance, whereas
                // Unity copies its serialized persistent listeners.
                if (t.Namespace == "UnityEngine.Events" && t.IsClass && value.GetType().GetConstructor(Type.EmptyTypes) != null) return Activator.CreateInstance(value.GetType());
            }
            return value;
        }
    }
}
