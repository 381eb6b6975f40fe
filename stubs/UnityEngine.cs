// Stand-in for UnityEngine, the game engine's core (objects, components, transforms, frames, input, time).
// Not Unity: a plain object tree written from how src/ calls it, so the plug-in runs outside the game.
// Frames is this stand-in's own engine loop, which the host program steps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) Frames.QueueDestroy(obj);
        }

        /// <summary>Copies a GameObject and its children; the copy is reported as spawned at the end of the frame.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject can be copied, and any other Object throws an InvalidCastException
            // here. Unity instead copies a component's GameObject and returns the copied
            // component. The rotation argument is ignored.
            var copy = ((GameObject)(Object)original).CloneTree();
            copy.transform.position = position;
            Frames.Spawned.Add(copy);
            return (T)(Object)copy;
        }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed;
            bool bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() where T : class => owner.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            var all = owner.GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Unity will not start a coroutine on an inactive GameObject and returns a Coroutine. This
        /// stub starts it anyway and returns nothing.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Frames.Start(this, routine);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.owner = this;
            components.Add(transform);
            Frames.All.Add(this);
            foreach (var t in types)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            // Only activation is reported: OnEnable runs when the object becomes active in the
            // hierarchy. Unity would also call OnDisable when it is deactivated, but this stub
            // never does.
            activeSelf = value;
            if (!was && activeInHierarchy)
                foreach (var c in GetComponentsInChildren<Component>(false)) Frames.Call(c, "OnEnable");
        }

        public static GameObject Find(string name)
        {
            // The name must match as a whole, while Unity also accepts a path with slashes.
            foreach (var go in Frames.All) if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.owner = this;
            components.Add(c);
            if (activeInHierarchy)
            {
                Frames.Call(c, "Awake");
                Frames.Call(c, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components)
                if (!c.destroyed && c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            foreach (var c in go.components)
                if (!c.destroyed && c is T t) found.Add(t);
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        internal GameObject CloneTree()
        {
            var copy = new GameObject(name + "(Clone)", transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.transform.position = transform.position;
            foreach (var c in components)
            {
                if (c is Transform || c.destroyed) continue;
                // Components are copied field by field, and neither Awake nor OnEnable runs on
                // them. Their references to objects in the original tree still point at the
                // originals. Unity calls Awake on an active copy and remaps such references to the
                // copies.
                var cc = (Component)c.Clone();
                cc.owner = copy;
                copy.components.Add(cc);
            }
            foreach (var child in transform.children) child.gameObject.CloneTree().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    internal static class ObjectCloneExtension
    {
        private static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static object Clone(this Object o) => Memberwise.Invoke(o, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// A plain stored value that a parent's position does not move, unlike Unity's world
        /// position.
        /// </summary>
        public Vector3 position { get; set; }
        /// <summary>
        /// Always (0, 0, 1) whatever the rotation, unlike Unity.
        /// </summary>
        public Vector3 forward => new Vector3(0f, 0f, 1f);
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // worldPositionStays is ignored, and reparenting changes no position.
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    /// <summary>A rectangle placed by anchors, pivot and size within its parent's rectangle.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta = sizeDelta - d;
                anchoredPosition = anchoredPosition + new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta = sizeDelta + d;
                anchoredPosition = anchoredPosition + new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        public Rect rect
        {
            get
            {
                var p = parent as RectTransform;
                // Without a RectTransform parent, the parent size counts as zero, so a root rect
                // is just its sizeDelta. In Unity a root canvas takes the screen size.
                Vector2 ps = p != null ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                var fitter = gameObject.GetComponent<ContentSizeFitter>();
                var layout = gameObject.GetComponent<VerticalLayoutGroup>();
                // The fitter and the parent's layout are applied at each read, while Unity applies
                // them when it rebuilds the layout.
                if (fitter != null && layout != null && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                    h = layout.PreferredHeight();
                var parentLayout = p != null ? p.gameObject.GetComponent<VerticalLayoutGroup>() : null;
                if (parentLayout != null)
                {
                    if (parentLayout.childControlHeight) h = VerticalLayoutGroup.HeightOf(gameObject);
                    if (parentLayout.childControlWidth) w = ps.x - parentLayout.padding.left - parentLayout.padding.right;
                }
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public class Canvas : MonoBehaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }
    }

    public class CanvasRenderer : Component { }

    public class Sprite : Object
    {
        public Sprite(string name) { this.name = name; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).x * (a - b).x + (a - b).y * (a - b).y < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object o) => o is Vector2 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2;
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        // Approximate, as in the engine: closer than about 1e-5 counts as equal.
        public static bool operator ==(Vector3 a, Vector3 b) => Distance(a, b) < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Round(float v) => (float)Math.Round(v, MidpointRounding.ToEven);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1.1e-44f * 8f);
    }

    public static class Time
    {
        /// <summary>
        /// Counts from when the Time class is first initialized, not from the start of the program.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter = 271, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values that the host may set, while Unity's width and height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Keys and the wheel, as fed by the host: a pressed key is down for one frame, a held one until released.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Tapped = new HashSet<KeyCode>();

        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

        public static void Press(KeyCode key) { Hold(key); Tapped.Add(key); }
        public static void Hold(KeyCode key) { if (Held.Add(key)) Down.Add(key); }
        public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }
        public static void Scroll(float notches) => mouseScrollDelta = new Vector2(0f, notches);

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            foreach (var k in Tapped) Held.Remove(k);
            Tapped.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    /// <summary>
    /// This stand-in's engine loop: Update on every active behaviour, then coroutines, then the
    /// destroys queued during the frame, then the objects spawned in it are reported.
    /// </summary>
    public static class Frames
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static readonly List<GameObject> Spawned = new List<GameObject>();
        private static readonly List<Object> ToDestroy = new List<Object>();
        private static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> Routines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();

        /// <summary>Told of each object Instantiate made this frame, once the frame ends.</summary>
        public static Action<GameObject> OnSpawned;

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (var go in All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour && !c.destroyed) Call(c, "Update");
            }
            for (int i = 0; i < Routines.Count; i++)
            {
                var r = Routines[i];
                // Each routine advances one step per frame whatever it yielded, so a wait object
                // such as WaitForSeconds does not delay it as it would in Unity.
                if (r.Key.destroyed || !r.Key.gameObject.activeInHierarchy || !r.Value.MoveNext()) Routines.RemoveAt(i--);
            }
            Input.EndFrame();
            FlushDestroys();
            var spawned = Spawned.ToArray();
            Spawned.Clear();
            foreach (var go in spawned)
                if (go != null && OnSpawned != null) OnSpawned(go);
        }

        /// <summary>Ends the world: every object is destroyed, and each behaviour's OnDestroy runs.</summary>
        public static void DestroyAll()
        {
            foreach (var go in All.ToArray()) QueueDestroy(go);
            FlushDestroys();
        }

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine.MoveNext()) Routines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
        }

        internal static void QueueDestroy(Object o)
        {
            if (!ToDestroy.Contains(o)) ToDestroy.Add(o);
        }

        private static void FlushDestroys()
        {
            var list = ToDestroy.ToArray();
            ToDestroy.Clear();
            foreach (var o in list)
            {
                if (o.destroyed) continue;
                if (o is GameObject go)
                {
                    go.transform.SetParent(null, false);
                    Kill(go);
                }
                else if (o is Component c && !(c is Transform))
                {
                    c.destroyed = true;
                    c.owner.components.Remove(c);
                    Call(c, "OnDestroy");
                }
            }
        }

        private static void Kill(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) Kill(child.gameObject);
            go.destroyed = true;
            foreach (var c in go.components)
            {
                c.destroyed = true;
                // OnDisable is not called before OnDestroy, unlike Unity.
                if (c is MonoBehaviour) Call(c, "OnDestroy");
            }
            All.Remove(go);
        }

        /// <summary>Calls a message method (Awake, Update, OnEnable, OnDestroy) if the component declares one.</summary>
        internal static void Call(Component c, string message)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(c, null); }
                catch (TargetInvocationException e) { System.Console.WriteLine("[Error  :Engine] " + c.GetType().Name + "." + message + ": " + e.InnerException); }
                return;
            }
        }
    }
}
