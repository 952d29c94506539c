// Stand-in for the Unity engine core (UnityEngine): objects, components, transforms, messages,
// time, input and the few asset types that src/ touches. Plain: only what the mod and the
// stand-in game call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed, destroying;
        public virtual string name { get; set; } = "";

        private static bool IsNull(Object value) { return value is null || value.destroyed; }
        public static implicit operator bool(Object value) { return !IsNull(value); }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Compares references only, so a destroyed object never equals null here. Unity's Equals
        /// treats a destroyed object as equal to null, as its == does.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        /// <summary>
        /// Only a GameObject can be cloned. Any other original reaches Clone as null and fails,
        /// while Unity also takes a component and returns that component's copy on the cloned
        /// object.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)(Object)Engine.Clone(original as GameObject, parent, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)(Object)Engine.Clone(original as GameObject, null, position, rotation); }
        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object value) { if (!IsNull(value)) { value.destroying = true; Engine.PendingDestroy.Add(value); } }
        public static void DestroyImmediate(Object value) { Engine.DestroyNow(value); }
        /// <summary>
        /// The sort mode is ignored and only components are found, in hierarchy order. Unity also
        /// finds GameObjects and sorts by instance id when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return Engine.AllObjects().SelectMany(x => x.components).OfType<T>().ToArray(); }
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer { get; set; }
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public GameObject gameObject { get { return this; } }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types) : this(name, types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            Engine.Roots.Add(this);
            foreach (var type in types.Where(x => x != typeof(RectTransform) && x != typeof(Transform))) AddComponent(type);
        }
        internal GameObject(string name, Transform transform) { this.name = name; transform.gameObject = this; components.Add(transform); }

        /// <summary>
        /// Activation runs only Awake on components not yet awake, and deactivation sends nothing.
        /// Unity also sends OnEnable and OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            if (value) Engine.Wake(this);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this; components.Add(component);
            if (activeInHierarchy) Engine.Wake(this);
            return component;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.Where(x => !x.destroyed).OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return components.Where(x => !x.destroyed).OfType<T>().ToArray(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Engine.Tree(this, includeInactive).SelectMany(x => x.components.Where(c => !c.destroyed)).OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }

        /// <summary>
        /// Every shape gets a MeshRenderer and a BoxCollider here. Unity also adds a MeshFilter
        /// with the shape's mesh and a collider that fits the shape, such as a SphereCollider for a
        /// sphere.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshRenderer>();
            primitive.AddComponent<BoxCollider>();
            return primitive;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        /// <summary>A component goes by its object's name.</summary>
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        /// <summary>Lets the engine wake one component before the others on its object.</summary>
        internal virtual int WakeOrder { get { return 0; } }
    }

    public class Behaviour : Component { public bool enabled { get; set; } = true; }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return parentTransform; } }
        public int childCount { get { return children.Count; } }
        /// <summary>
        /// World position and rotation here take no account of any parent's localScale, unlike
        /// Unity, where a scaled parent scales its children's offsets.
        /// </summary>
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.position + parentTransform.rotation * localPosition; }
            set { localPosition = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position); }
        }
        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }

        /// <summary>
        /// worldPositionStays is ignored and the local position and rotation are kept, so the world
        /// pose follows the new parent. Unity, given true, keeps the world pose and changes the
        /// local values instead.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (parentTransform != null) parentTransform.children.Remove(this); else Engine.Roots.Remove(gameObject);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this); else Engine.Roots.Add(gameObject);
            if (gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }
    }

    /// <summary>
    /// These values are stored each on its own here. In Unity, offsetMin, offsetMax, sizeDelta and
    /// anchoredPosition are derived from one another through the anchors and pivot.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    /// <summary>
    /// The stand-in engine's own state: the scene's root objects, the live behaviours, the
    /// destruction queue and the message calls.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<GameObject> Tree(GameObject root, bool includeInactive)
        {
            if (root.destroyed || (!includeInactive && !root.activeInHierarchy)) yield break;
            yield return root;
            foreach (var child in root.transform.children.ToList()) foreach (var item in Tree(child.gameObject, includeInactive)) yield return item;
        }
        /// <summary>Every live object that is active in the scene, in hierarchy order.</summary>
        public static IEnumerable<GameObject> AllObjects() { return Roots.ToList().SelectMany(x => Tree(x, false)); }

        /// <summary>Calls a Unity message by name, private methods too, when the type has one.</summary>
        internal static void Send(Component target, string message)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine(type.Name + "." + message + ": " + ex.InnerException); }
        }

        /// <summary>Awake for every component not yet awake, the object's own first, then its children.</summary>
        internal static void Wake(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (var behaviour in root.components.OfType<MonoBehaviour>().OrderBy(x => x.WakeOrder).ToList())
            {
                if (behaviour.awoken || behaviour.destroyed) continue;
                behaviour.awoken = true; live.Add(behaviour);
                Send(behaviour, "Awake");
            }
            foreach (var child in root.transform.children.ToList()) Wake(child.gameObject);
        }

        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = Copy(original, map);
            foreach (var component in map.Values.OfType<Component>())
                foreach (var field in Fields(component.GetType()).Where(x => typeof(Object).IsAssignableFrom(x.FieldType)))
                    if (field.GetValue(component) is Object target && map.TryGetValue(target, out var mapped)) field.SetValue(component, mapped);
            copy.name = original.name + "(Clone)";
            copy.transform.parentTransform = parent;
            if (parent != null) parent.children.Add(copy.transform); else Roots.Add(copy);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            Wake(copy);
            return copy;
        }

        private static GameObject Copy(GameObject original, Dictionary<Object, Object> map)
        {
            var transform = (Transform)Shallow(original.transform);
            var copy = new GameObject(original.name, transform) { layer = original.layer, active = original.active };
            map[original] = copy; map[original.transform] = transform;
            foreach (var component in original.components.Skip(1).Where(x => !x.destroyed))
            {
                var clone = (Component)Shallow(component);
                clone.gameObject = copy;
                if (clone is MonoBehaviour behaviour) { behaviour.awoken = false; behaviour.started = false; }
                copy.components.Add(clone); map[component] = clone;
            }
            foreach (var child in original.transform.children)
            {
                var childCopy = Copy(child.gameObject, map);
                childCopy.transform.parentTransform = transform; transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static Object Shallow(Object value)
        {
            var clone = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            if (clone is Transform transform) typeof(Transform).GetField("children", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(transform, new List<Transform>());
            return clone;
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) yield return field;
        }

        internal static void DestroyNow(Object value)
        {
            if (value is null || value.destroyed) return;
            if (value is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var component in gameObject.components.Skip(1).ToList()) DestroyNow(component);
                gameObject.destroyed = true;
                var parent = gameObject.transform.parentTransform;
                if (parent != null) parent.children.Remove(gameObject.transform); else Roots.Remove(gameObject);
                gameObject.transform.destroyed = true;
                return;
            }
            if (value is Transform) { DestroyNow(((Transform)value).gameObject); return; }
            var component2 = (Component)value;
            if (component2 is MonoBehaviour behaviour && behaviour.awoken) { Send(behaviour, "OnDestroy"); live.Remove(behaviour); }
            component2.destroyed = true;
            component2.gameObject.components.Remove(component2);
        }

        /// <summary>
        /// One frame: time moves on, Start and Update run on each live behaviour that is active and
        /// enabled, then what was destroyed during the frame goes and the pressed keys are released.
        /// </summary>
        public static void Frame(float deltaTime = 0.05f)
        {
            Time.Advance(deltaTime);
            // As in the engine, every new behaviour starts before any behaviour updates this frame.
            foreach (var behaviour in live.Where(x => !x.started).ToList())
                if (!behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) { behaviour.started = true; Send(behaviour, "Start"); }
            foreach (var behaviour in live.ToList())
                if (behaviour.started && !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, "Update");
            foreach (var value in PendingDestroy.ToList()) DestroyNow(value);
            PendingDestroy.Clear();
            Input.EndFrame();
        }

        /// <summary>Clears the scene, for a new boot of the stand-in game.</summary>
        public static void Reset()
        {
            foreach (var root in Roots.ToList()) DestroyNow(root);
            PendingDestroy.Clear(); live.Clear(); Roots.Clear();
        }

        /// <summary>True while the object or one of its parents waits for destruction at the end of the frame.</summary>
        public static bool IsDestroying(GameObject value)
        {
            for (var t = value.transform; t != null; t = t.parentTransform) if (t.gameObject.destroying || t.gameObject.destroyed) return true;
            return false;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { var m = magnitude; return m < 1e-6f ? zero : this / m; } }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public override string ToString() { return string.Format("({0:0.0}, {1:0.0}, {2:0.0})", x, y, z); }
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero { get { return new Vector4(); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z + w * w; } }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }
        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0; var s = (float)Math.Sin(half); axis = axis.normalized;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }
        /// <summary>Z, then X, then Y, as in Unity.</summary>
        public static Quaternion Euler(float x, float y, float z) { return Axis(Vector3.up, y) * Axis(new Vector3(1, 0, 0), x) * Axis(Vector3.forward, z); }
        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            from = from.normalized; to = to.normalized; var dot = Vector3.Dot(from, to);
            if (dot > 0.999999f) return identity;
            var axis = dot < -0.999999f ? (Math.Abs(from.x) < 0.9f ? Vector3.Cross(from, new Vector3(1, 0, 0)) : Vector3.Cross(from, Vector3.up)) : Vector3.Cross(from, to);
            return Axis(axis, (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, dot))) * 180.0 / Math.PI));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            return 2f * Vector3.Dot(u, v) * u + (q.w * q.w - Vector3.Dot(u, u)) * v + 2f * q.w * Vector3.Cross(u, v);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1); } }
        public static Color clear { get { return new Color(0, 0, 0, 0); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float a) { return Math.Abs(a); }
        public static float Sign(float a) { return a >= 0f ? 1f : -1f; }
    }

    /// <summary>Simulated time: every frame moves each clock on by the frame's length.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        /// <summary>
        /// realtimeSinceStartup moves only with simulated frames here, not with the wall clock as
        /// in Unity.
        /// </summary>
        internal static void Advance(float seconds) { deltaTime = seconds; time += seconds; unscaledTime += seconds; realtimeSinceStartup += seconds; frameCount++; }
    }

    public static class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run. Unity seeds its generator
        /// differently each run.
        /// </summary>
        private static readonly System.Random random = new System.Random(1234);
        public static float Range(float min, float max) { return min + (float)random.NextDouble() * (max - min); }
        public static int Range(int min, int max) { return max <= min ? min : random.Next(min, max); }
    }

    public enum KeyCode { None, Escape, Mouse0, Mouse1, Mouse2 }

    /// <summary>Keys and mouse buttons that the example and the tests press and release.</summary>
    public static class Input
    {
        private static readonly bool[] mouse = new bool[3];
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        /// <summary>
        /// An axis never set reads 0 here. Unity throws an ArgumentException for an axis that is
        /// not set up.
        /// </summary>
        public static float GetAxis(string axis) { return axes.TryGetValue(axis, out var value) ? value : 0f; }
        /// <summary>Moves an axis such as "Mouse X" for the next frame only.</summary>
        public static void SetAxis(string axis, float value) { axes[axis] = value; }
        public static bool GetMouseButton(int button) { return mouse[button]; }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        /// <summary>Down for the next frame only.</summary>
        public static void PressKey(KeyCode key) { down.Add(key); }
        public static void SetMouseButton(int button, bool pressed) { mouse[button] = pressed; }
        internal static void EndFrame() { down.Clear(); axes.Clear(); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        /// <summary>The stand-in loads no assets, so no font or sprite is found.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return new T[0]; }
    }

    public class Shader : Object
    {
        private static readonly Shader standard = new Shader { name = "Standard" };
        /// <summary>
        /// Only "Standard" is found. Any other name gives null, even ones Unity would find.
        /// </summary>
        public static Shader Find(string name) { return name == "Standard" ? standard : null; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }
    public enum TextureFormat { RGBA32 = 4 }
    public sealed class Texture2D : Texture
    {
        private byte[] data;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        /// <summary>
        /// The data is copied without checking its size against the width, height and format. Unity
        /// throws when too little data is given, and the format and mipChain arguments have no
        /// effect here.
        /// </summary>
        public void LoadRawTextureData(byte[] raw) { data = (byte[])raw.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) data = null; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector4 border { get { return Vector4.zero; } }
        /// <summary>
        /// The rect, pivot and pixelsPerUnit are ignored, and border is always zero.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) { return new Sprite { texture = texture, name = texture.name }; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Shader shader { get; set; }
        public Color color { get; set; }
        public Texture mainTexture { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; name = source.name; }
        /// <summary>The stand-in Standard shader has a colour and a glossiness.</summary>
        public bool HasProperty(string property) { return shader != null && (property == "_Color" || property == "_Glossiness"); }
        public void SetFloat(string property, float value) { floats[property] = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// A renderer holds at most one material here, while Unity allows several.
        /// </summary>
        public Material[] sharedMaterials { get { return sharedMaterial == null ? new Material[0] : new[] { sharedMaterial }; } }
    }
    public sealed class MeshRenderer : Renderer { }
    public class Collider : Component { }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        private event UnityAction listeners;
        public void AddListener(UnityAction call) { listeners += call; }
        public void Invoke() { listeners?.Invoke(); }
    }
    public class UnityEvent<T0>
    {
        private event UnityAction<T0> listeners;
        public void AddListener(UnityAction<T0> call) { listeners += call; }
        public void Invoke(T0 value) { listeners?.Invoke(value); }
    }
}
