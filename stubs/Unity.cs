// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): plain objects, components and
// transforms, and a frame loop that the host steps. Nothing is rendered. A RectTransform's pivot
// sits at its centre, and its anchored position is its local position.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        internal virtual bool Alive => !destroyed;
        static bool Exists(Object o) => !(o is null) && o.Alive;
        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => Exists(a) || Exists(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Exists(o);

        /// <summary>Copies the object's components onto a new object; a copy under an inactive parent is not woken.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Transform parent = null)
        {
            var copy = new GameObject(original.name);
            copy.transform.parent = parent;
            copy.transform.position = position;
            copy.SetActive(false);
            // Only the root's own components are copied, and only shallowly by MemberwiseClone;
            // Unity also clones the children and appends (Clone) to the copy's name.
            foreach (Component component in original.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)component.MemberwiseClone();
                if (clone is MonoBehaviour behaviour) behaviour.awoken = false;
                copy.Attach(clone);
            }
            copy.SetActive(original.activeSelf);
            return copy;
        }
        /// <summary>Destroys a GameObject with its children at once, calling OnDisable and OnDestroy.</summary>
        public static void Destroy(Object obj)
        {
            // A component passed in is ignored here, while Unity removes it; Unity also defers
            // every destruction to the end of the frame.
            if (!(obj is GameObject go) || go.destroyed) return;
            foreach (GameObject g in go.Tree().ToList())
            {
                foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>().ToList())
                {
                    if (g.live) Engine.Sleep(b);
                    if (b.awoken) Engine.Call(b, "OnDestroy");
                }
                g.destroyed = true; g.live = false; GameObject.All.Remove(g);
            }
            go.transform.parent = null;
        }
        public static T[] FindObjectsOfType<T>() => GameObject.All.Where(g => g.live).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool live = true;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name; All.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }
        internal void Attach(Component component) { component.gameObject = this; components.Add(component); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (live) Engine.Wake(component);
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));
        public void SetActive(bool value) { activeSelf = value; Refresh(); }
        /// <summary>Wakes or puts to sleep every object below whose activeInHierarchy has changed.</summary>
        internal void Refresh()
        {
            foreach (GameObject go in Tree().ToList())
            {
                bool now = go.activeInHierarchy;
                if (now == go.live) continue;
                go.live = now;
                foreach (Component c in go.components.ToList()) if (now) Engine.Wake(c); else Engine.Sleep(c);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Alive => gameObject.Alive;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;
        /// <summary>
        /// Setting enabled calls neither OnEnable nor OnDisable in this stub, unlike Unity, which
        /// calls them when the value changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Stand-in only: the host's frame loop, which Unity runs itself.</summary>
    public static class Engine
    {
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            // Start is never called in this stub, unlike Unity, which calls it once before a
            // behaviour's first Update.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (GameObject go in GameObject.All.ToList())
                    foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
                        if (go.live && b.enabled) Call(b, message);
        }
        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour b)) return;
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.enabled && b.gameObject.live) Call(b, "OnEnable");
        }
        internal static void Sleep(Component c) { if (c is MonoBehaviour b && b.awoken && b.enabled) Call(b, "OnDisable"); }
        internal static void Call(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(b, null); return; }
            }
        }
    }

    public static class Time { public static float deltaTime; }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Transform parent
        {
            get => parentTransform;
            // The local position is kept as it is, so the world position moves with the new
            // parent; Unity's parent setter keeps the world position instead.
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); gameObject.Refresh(); }
        }
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 TransformVector(Vector3 vector) => Vector3.Scale(lossyScale, vector);
        /// <summary>
        /// No rotation exists in this stub; Unity's TransformPoint also applies the transform's
        /// rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + TransformVector(point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 scale = lossyScale, local = point - position;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        /// <summary>
        /// Only direct children whose name matches exactly are found here; Unity's Find also
        /// follows a path such as a/b through the children.
        /// </summary>
        public Transform Find(string name) => children.Find(c => c.name == name);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            float w = sizeDelta.x / 2f, h = sizeDelta.y / 2f;
            corners[0] = TransformPoint(new Vector3(-w, -h, 0f)); corners[1] = TransformPoint(new Vector3(-w, h, 0f));
            corners[2] = TransformPoint(new Vector3(w, h, 0f)); corners[3] = TransformPoint(new Vector3(w, -h, 0f));
        }
    }

    public class Rigidbody : Component { public bool isKinematic, useGravity = true; }
    public class Light : Component { public Color color; public float intensity = 1f; }
    public static class RenderSettings { public static Color fogColor, ambientLight; public static float fogDensity; }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    public struct Bounds
    {
        public Vector3 min, max;
        public Bounds(Vector3 center, Vector3 size) { min = center - size * 0.5f; max = center + size * 0.5f; }
        public Vector3 center => (min + max) * 0.5f;
        public Vector3 size => max - min;
        public void Encapsulate(Vector3 point) { min = Vector3.Min(min, point); max = Vector3.Max(max, point); }
    }

    public static class Mathf { public static float Max(float a, float b) => Math.Max(a, b); }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class Dropdown : MonoBehaviour { }
}
