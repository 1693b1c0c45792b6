// Stand-in for UnityEngine (the engine cannot be had here): objects, components, the transform
// hierarchy, Instantiate and Destroy, and a frame loop (Frames) that a host drives, calling
// Awake, OnEnable, Start, Update, OnApplicationQuit and OnDestroy like Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Frames.Clone(go, null, false, null);
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            Frames.CopyFields(original, copy, new Dictionary<Object, Object>());
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) => Frames.Clone(original, parent, worldPositionStays, null);
        /// <summary>
        /// The rotation argument is dropped; Unity applies it to the clone.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Frames.Clone(original, null, false, position);
        public static T[] FindObjectsOfType<T>() where T : Component => Frames.live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        /// <summary>
        /// Takes effect at once and sends no OnDisable, and a component gets OnDestroy even if it
        /// never woke; Unity sends OnDisable first, destroys at the end of the frame, and sends
        /// OnDestroy only to objects that were once active.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) { go.transform.SetParent(null, true); Frames.Remove(go); }
            else if (obj is Component c) { Frames.Send(c, "OnDestroy"); c.gameObject.components.Remove(c); }
            obj.destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent, unlike Unity's CreateInstance, which calls both on the new
        /// object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer;
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Frames.live.Add(this);
        }
        /// <summary>
        /// Deactivating sends no OnDisable to any component, unlike Unity; only a change to active
        /// sends Awake and OnEnable, through Frames.Activate.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) Frames.Activate(this);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this; components.Add(c);
            if (activeInHierarchy) Frames.Wake(c);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Frames.Tree(this).Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal bool awoken, started;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// Walks inactive parents too, while Unity's GetComponentInParent without includeInactive
        /// looks only on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default(T);
        }
    }

    /// <summary>
    /// Setting enabled sends neither OnEnable nor OnDisable, unlike Unity; it only decides whether
    /// Frames sends OnEnable, Start and Update.
    /// </summary>
    public class Behaviour : Component { public bool enabled { get; set; } = true; }
    public class MonoBehaviour : Behaviour { }
    public class Camera : Behaviour { }
    public class Animator : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        /// <summary>Held as a direction: the stand-in keeps no rotation.</summary>
        public Vector3 forward = new Vector3(0, 0, 1);
        public Vector3 position
        {
            // Adds the parent's position alone, so parent rotation and scale, which Unity applies,
            // have no effect here.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
        public void SetParent(Transform value, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            if (worldPositionStays) position = world;
        }
    }

    public static class Time
    {
        public static float time, deltaTime, unscaledTime, timeScale = 1f;
    }

    public enum KeyCode { None, F7 = 288 }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        /// <summary>Host side: the key counts as pressed during the next frame.</summary>
        public static void Press(KeyCode key) => down.Add(key);
        internal static void EndFrame() => down.Clear();
    }

    /// <summary>The engine's frame loop, driven by the host program.</summary>
    public static class Frames
    {
        internal static readonly List<GameObject> live = new List<GameObject>();

        public static void Step(float seconds)
        {
            Time.unscaledTime += seconds;
            Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime;
            var running = Running().ToList();
            foreach (var b in running) if (!b.started && b) { b.started = true; Send(b, "Start"); }
            foreach (var b in running) if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "Update");
            Input.EndFrame();
        }
        public static void Quit()
        {
            foreach (var b in Running().ToList()) Send(b, "OnApplicationQuit");
            foreach (var g in live.Where(g => g.transform.parent == null).ToList()) Object.Destroy(g);
        }
        static IEnumerable<MonoBehaviour> Running() => live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).Where(b => b.enabled);

        internal static IEnumerable<GameObject> Tree(GameObject root) => new[] { root }.Concat(root.transform.children.SelectMany(t => Tree(t.gameObject)));
        internal static void Activate(GameObject root)
        {
            foreach (var g in Tree(root).Where(g => g.activeInHierarchy).ToList())
                foreach (var c in g.components.ToList()) Wake(c);
        }
        internal static void Wake(Component c)
        {
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
        }
        internal static void Remove(GameObject root)
        {
            foreach (var g in Tree(root).ToList())
            {
                foreach (var c in g.components.ToList()) { if (c.awoken) Send(c, "OnDestroy"); c.destroyed = true; }
                g.destroyed = true; live.Remove(g);
            }
        }
        internal static void Send(Component c, string message)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { try { m.Invoke(c, null); } catch (TargetInvocationException e) { Console.WriteLine("[Error  :  Unity] " + e.InnerException); } return; }
            }
        }

        /// <summary>Copies a hierarchy with its components' public fields; references inside it are pointed at the copies.</summary>
        internal static GameObject Clone(GameObject original, Transform parent, bool worldPositionStays, Vector3? position)
        {
            var map = new Dictionary<Object, Object>();
            GameObject Copy(GameObject source, Transform to)
            {
                var go = new GameObject(source.name) { layer = source.layer };
                if (!source.activeSelf) go.SetActive(false);
                go.transform.SetParent(to, false);
                go.transform.localPosition = source.transform.localPosition; go.transform.forward = source.transform.forward;
                map[source] = go; map[source.transform] = go.transform;
                foreach (var c in source.components.Where(c => !(c is Transform)))
                {
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.gameObject = go; go.components.Add(copy); map[c] = copy;
                }
                foreach (var child in source.transform.children) Copy(child.gameObject, go.transform);
                return go;
            }
            var clone = Copy(original, null);
            clone.name = original.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform))) CopyFields(pair.Key, pair.Value, map);
            var world = original.transform.position;
            clone.transform.SetParent(parent, false);
            clone.transform.position = position ?? (worldPositionStays ? world : (parent == null ? world : parent.position + original.transform.localPosition));
            if (clone.activeInHierarchy) Activate(clone);
            return clone;
        }
        /// <summary>
        /// Copies every public instance field, NonSerialized ones included, and no private ones,
        /// whereas Unity's Instantiate copies just the serialized fields, private ones marked
        /// SerializeField among them; plain class values other than generic lists and events are
        /// shared here, where Unity would copy a serializable class.
        /// </summary>
        internal static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            object Map(object v)
            {
                if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
                if (v is Events.UnityEventBase e) return e.Copy(x => (Object)Map(x));
                if (v is IList list && v.GetType().IsGenericType)
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in list) copy.Add(Map(x));
                    return copy;
                }
                return v;
            }
            for (var t = from.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)) f.SetValue(to, Map(f.GetValue(from)));
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            if (from is Renderer r) ((Renderer)to).enabled = r.enabled;
        }
    }
}
