// Stand-in for the Unity engine (UnityEngine): not the engine, only the few parts of it that the
// plug-in and the example host call. Objects, a transform tree, rect transforms laid out from
// anchors, behaviours with their Awake/Start/Update/LateUpdate/OnDestroy messages and coroutines,
// stepped by PlayerLoop.RunFrame, which the host calls once a frame. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type type) => m_Type0 = type;
    }

    public class Object
    {
        private string _name;
        internal bool destroyed;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public override string ToString() => name;

        // Destroy takes effect at the end of the frame, as in Unity.
        public static void Destroy(Object obj) { if (obj) PlayerLoop.PendingDestroy.Add(obj); }
        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.destroyed = true;
        }
        /// <summary>
        /// Empty: there are no scenes to load here, whereas Unity moves the target's root object
        /// into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            if (original is Component c) return (T)(Object)c.gameObject.Clone(parent).GetComponent(c.GetType());
            var copy = (Object)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            GameObject.All.Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Built with Activator alone, so the new object gets no Awake or OnEnable, which Unity's
        /// CreateInstance sends to a ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            All.Add(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) transform.HierarchyActiveChanged(!was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform rt) return rt;
                var rect = new RectTransform();
                rect.TakeOver(transform);
                Components[Components.IndexOf(transform)] = rect;
                transform = rect;
                return rect;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            Components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.Shutdown();
            Components.Remove(c);
            c.destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in Components.ToArray()) if (c is MonoBehaviour mb) mb.Shutdown();
            transform.SetParent(null);
            foreach (var c in Components) c.destroyed = true;
            destroyed = true;
            All.Remove(this);
        }

        // A deep copy of this object, its components and children. References between them point
        // into the copy, lists are copied, and events lose their runtime listeners, as in Unity.
        internal GameObject Clone(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(map, name + "(Clone)");
            foreach (var pair in map)
                if (pair.Value is Component c && pair.Value is not Transform) Remap(c, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var go in map.Values.OfType<GameObject>())
                if (go.activeInHierarchy) foreach (var mb in go.Components.OfType<MonoBehaviour>().ToArray()) mb.Wake();
            return copy;
        }

        private GameObject CopyTree(Dictionary<Object, Object> map, string copyName)
        {
            var copy = new GameObject(copyName, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { _activeSelf = _activeSelf, layer = layer, hideFlags = hideFlags };
            map[this] = copy;
            transform.CopyValuesTo(copy.transform);
            map[transform] = copy.transform;
            foreach (var c in Components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // and Remap then replaces only Object references, events and generic lists, so a
                // dictionary or set stays shared with the original; Unity's Instantiate carries
                // over only serialized fields and leaves the rest at their initial values.
                var cc = (Component)c.ShallowCopy();
                cc.Attach(copy);
                copy.Components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in transform.Children)
                child.gameObject.CopyTree(map, child.gameObject.name).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
                    else if (v is Events.UnityEventBase) f.SetValue(c, Activator.CreateInstance(v.GetType()));
                    else if (v is IList list && v.GetType().IsGenericType)
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var item in list) copy.Add(item is Object io && map.TryGetValue(io, out var im) ? im : item);
                        f.SetValue(c, copy);
                    }
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        internal virtual void Attach(GameObject go) => gameObject = go;
        internal object ShallowCopy() => MemberwiseClone();
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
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
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) mb.EnabledChanged(value);
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new();
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> Routines = new();

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                PlayerLoop.Behaviours.Add(this);
                Send("Awake");
            }
            if (enabled && !destroyed) Send("OnEnable");
        }
        internal void EnabledChanged(bool on)
        {
            if (!awoken) { if (on) Wake(); return; }
            Send(on ? "OnEnable" : "OnDisable");
            // Disabling a behaviour drops its coroutines here; in Unity a disabled behaviour's
            // coroutines keep running, and only deactivating or destroying its game object stops
            // them.
            if (!on) Routines.Clear();
        }
        internal void Shutdown()
        {
            if (!awoken) return;
            if (isActiveAndEnabled) Send("OnDisable");
            Send("OnDestroy");
            Routines.Clear();
            PlayerLoop.Behaviours.Remove(this);
        }
        internal void Send(string message)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine($"{GetType().Name}.{message}: {e.InnerException}"); }
                return;
            }
        }

        /// <summary>
        /// No check that the behaviour is active: Unity refuses to start a coroutine on an inactive
        /// game object and logs an error, while here the routine runs to its first yield and then
        /// waits until the behaviour is live again.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.Stack.Push(routine);
            Routines.Add(c);
            PlayerLoop.Advance(c); // runs to its first yield at once, as in Unity
            if (c.Stack.Count == 0) Routines.Remove(c);
            return c;
        }
    }

    // The engine's frame: the host calls RunFrame once per frame.
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Object> PendingDestroy = new();
        public static event Action FrameEnded;

        public static void RunFrame(float deltaTime)
        {
            // No time scale exists, so deltaTime always equals unscaledDeltaTime; in Unity,
            // Time.timeScale scales deltaTime and time but not the unscaled values.
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var mb in Live().Where(b => !b.started).ToArray()) { mb.started = true; mb.Send("Start"); }
            foreach (var mb in Live()) mb.Send("Update");
            foreach (var mb in Live())
                foreach (var c in mb.Routines.ToArray())
                {
                    Advance(c);
                    if (c.Stack.Count == 0) mb.Routines.Remove(c);
                }
            foreach (var mb in Live()) mb.Send("LateUpdate");
            foreach (var o in PendingDestroy.ToArray()) Object.DestroyImmediate(o);
            PendingDestroy.Clear();
            Canvas.ForceUpdateCanvases();
            FrameEnded?.Invoke();
        }

        private static MonoBehaviour[] Live() => Behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled).ToArray();

        internal static void Advance(Coroutine c)
        {
            while (c.Stack.Count > 0)
            {
                var top = c.Stack.Peek();
                if (!top.MoveNext()) { c.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator inner: c.Stack.Push(inner); continue;
                    // Any other yielded value, a Coroutine or a wait object among them, only
                    // pauses the routine until the next frame's pass; Unity waits for a yielded
                    // coroutine to finish and for a wait object's time or condition.
                    default: return;
                }
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        /// <summary>
        /// World position here is only the sum of local positions up the tree, with parent rotation
        /// and scale left out, whereas Unity's position applies each parent's full transform, so a
        /// rotated or scaled parent gives different values.
        /// </summary>
        public Vector3 position { get => _parent == null ? localPosition : _parent.position + localPosition; set => localPosition = _parent == null ? value : value - _parent.position; }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        /// <summary>
        /// worldPositionStays is ignored and local values are kept either way, whereas Unity, when
        /// it is true, changes the local position, rotation and scale so that the world values stay
        /// the same.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == _parent) return;
            bool was = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (was != gameObject.activeInHierarchy) HierarchyActiveChanged(!was);
        }

        internal void HierarchyActiveChanged(bool nowActive)
        {
            foreach (var c in gameObject.Components.OfType<MonoBehaviour>().ToArray())
                if (nowActive) c.Wake();
                else if (c.awoken && c.enabled) c.Send("OnDisable");
            foreach (var child in Children.ToArray())
                if (child.gameObject.activeSelf) child.HierarchyActiveChanged(nowActive);
        }

        /// <summary>
        /// A root object reports 0 and SetSiblingIndex leaves it in place, while Unity orders root
        /// objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        // A path of child names separated by '/', as in Unity.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in Children.ToArray())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        internal void TakeOver(Transform old)
        {
            base.Attach(old.gameObject);
            old.CopyValuesTo(this);
            _parent = old._parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            foreach (var c in old.Children) { c._parent = this; Children.Add(c); }
            old.destroyed = true;
        }

        internal virtual void CopyValuesTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // The rect in its own space: the parent's size across the anchors, plus sizeDelta.
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal override void CopyValuesTo(Transform other)
        {
            base.CopyValuesTo(other);
            if (other is not RectTransform r) return;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.sizeDelta = sizeDelta; r.anchoredPosition = anchoredPosition;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new(0, 0, 0, 0);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Euler(float x, float y, float z)
        {
            float cx = MathF.Cos(x * Mathf.Deg2Rad / 2), sx = MathF.Sin(x * Mathf.Deg2Rad / 2);
            float cy = MathF.Cos(y * Mathf.Deg2Rad / 2), sy = MathF.Sin(y * Mathf.Deg2Rad / 2);
            float cz = MathF.Cos(z * Mathf.Deg2Rad / 2), sz = MathF.Sin(z * Mathf.Deg2Rad / 2);
            return new(sx * cy * cz + cx * sy * sz, cx * sy * cz - sx * cy * sz, cx * cy * sz - sx * sy * cz, cx * cy * cz + sx * sy * sz);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public Vector2 size => new(width, height);
        public Vector2 position => new(x, y);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public float xMin { get => x; set { width += x - value; x = value; } }
        public float yMin { get => y; set { height += y - value; y = value; } }
        public float xMax { get => x + width; set => width = value - x; }
        public float yMax { get => y + height; set => height = value - y; }
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(float d, Color c) => c * d;
        public static Color operator *(Color a, Color b) => new(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator +(Color a, Color b) => new(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator /(Color c, float d) => new(c.r / d, c.g / d, c.b / d, c.a / d);
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object o) => o is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }

        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S == 0) return new(V, V, V);
            float h = (H - MathF.Floor(H)) * 6f;
            int i = (int)MathF.Floor(h);
            float f = h - i, p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
            return (i % 6) switch
            {
                0 => new(V, t, p),
                1 => new(q, V, p),
                2 => new(p, V, t),
                3 => new(p, q, V),
                4 => new(t, p, V),
                _ => new(V, p, q),
            };
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new(To(c.r), To(c.g), To(c.b), To(c.a));
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        private static byte To(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) { Color32 k = c; return $"{k.r:X2}{k.g:X2}{k.b:X2}"; }
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = Color.black;
            // Only '#' forms parse here; Unity's parser also accepts colour names such as red or
            // cyan without a '#'.
            if (string.IsNullOrEmpty(s) || s[0] != '#') return false;
            var hex = s.Substring(1);
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public const float Epsilon = float.Epsilon;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Atan(float f) => MathF.Atan(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Exp(float p) => MathF.Exp(p);
        public static float Log(float f) => MathF.Log(f);
        public static float Log(float f, float p) => MathF.Log(f, p);
        public static float Floor(float f) => MathF.Floor(f);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Round(float f) => MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        // As Unity's: a half rounds to the even number.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(params float[] v) => v.Min();
        public static float Max(params float[] v) => v.Max();
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        // As Unity defines it: the Hermite curve 3t² - 2t³ between from and to.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    // The host sets the screen's size.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    // Decodes PNG and JPEG files through the StbImageSharp package.
    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, so GetPixel keeps working, whereas Unity makes a texture
        /// loaded with it set unreadable and GetPixel on it throws.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                var pixels = new Color32[image.Width * image.Height];
                // Unity's rows run bottom to top.
                for (int y = 0; y < image.Height; y++)
                    for (int x = 0; x < image.Width; x++)
                    {
                        int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                        pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                    }
                tex.width = image.Width;
                tex.height = image.Height;
                tex.SetPixels32(pixels);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        /// <summary>
        /// pixelsPerUnit is dropped and pivot is kept as given, normalized, whereas Unity's
        /// Sprite.pivot reports the point in pixels within the rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new() { texture = texture, rect = rect, pivot = pivot };
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    /// <summary>
    /// Nothing sizes a canvas to the Screen here: its rect comes from its own anchors and sizeDelta
    /// like any RectTransform, whereas Unity drives the RectTransform of a screen-space root canvas
    /// to the screen's size.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        // Rebuilds the mesh of every graphic whose vertices were marked dirty.
        public static void ForceUpdateCanvases() => UI.Graphic.RebuildDirty();
    }
}

// Engine modules the plug-in only names in using lines.
namespace UnityEngine.Video
{
    public class VideoClip : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest { }
}
