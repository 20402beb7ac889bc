// Stand-in for the Unity engine (UnityEngine and UnityEngine.Rendering), which no registry serves.
// It holds only the members that the mod and the stand-in game call: the math types, a scene of
// GameObjects with components and a parent chain of Transforms, cameras, rigid bodies, and the
// render pipeline's camera callbacks. Nothing is drawn; scale does not enter world poses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Objects here live in a plain managed scene: ids come from a counter, components get no
    /// lifecycle messages, and no physics step or drawing ever runs.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * Mathf.Clamp01(t); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float magnitude => MathF.Sqrt(x * x + y * y);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Unity's order: z degrees about the z axis, then x about the x axis, then y about the y axis.
        /// </summary>
        public static Quaternion Euler(Vector3 euler)
        {
            return Axis(0f, 1f, 0f, euler.y) * Axis(1f, 0f, 0f, euler.x) * Axis(0f, 0f, 1f, euler.z);
        }

        public static Quaternion Euler(float x, float y, float z) { return Euler(new Vector3(x, y, z)); }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad * 0.5f;
            float s = MathF.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f) { return Math.Abs(f); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Sqrt(float f) { return MathF.Sqrt(f); }
        public static float Pow(float f, float p) { return MathF.Pow(f, p); }
        public static float Exp(float f) { return MathF.Exp(f); }
        public static float Asin(float f) { return MathF.Asin(f); }
        public static float Round(float f) { return MathF.Round(f); }
        public static int RoundToInt(float f) { return (int)MathF.Round(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>
        /// Returns values below max only; Unity's float Range may also return max itself.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)Source.NextDouble() * (max - min); }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>The game calls this once a frame.</summary>
        internal static void Advance(float deltaTime)
        {
            unscaledDeltaTime = deltaTime;
            unscaledTime += deltaTime;
        }

        internal static void Reset() { unscaledTime = 0f; unscaledDeltaTime = 0f; }
    }

    public enum RuntimePlatform { WindowsPlayer, Android }

    public static class Application
    {
        public static RuntimePlatform platform { get; internal set; } = RuntimePlatform.WindowsPlayer;
    }

    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = ++_lastInstanceId;
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() { return _instanceId; }

        /// <summary>Unity destroys at the end of the frame; here it is at once.</summary>
        public static void Destroy(Object obj) { if (obj != null) obj.OnDestroy(); }

        internal virtual void OnDestroy() { destroyed = true; }

        /// <summary>Il2CppInterop's checked cast, on the base of the Unity objects.</summary>
        public T TryCast<T>() where T : class { return this as T; }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o && this == o; }
        public override int GetHashCode() { return _instanceId; }
    }

    public enum PrimitiveType { Quad }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class { return _components.OfType<T>().FirstOrDefault(); }

        public T GetComponentInChildren<T>() where T : class
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>A quad has a renderer and a collider, as the engine's primitive does.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<Renderer>();
            primitive.AddComponent<Collider>();
            return primitive;
        }

        internal void RemoveComponent(Component component) { _components.Remove(component); }

        internal override void OnDestroy()
        {
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.OnDestroy();
            foreach (Component component in _components.ToArray())
                component.destroyed = true;
            _components.Clear();
            transform.SetParent(null, true);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }

        internal override void OnDestroy()
        {
            gameObject.RemoveComponent(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity also requires the object to be active in the hierarchy; there is no active state
        /// here.
        /// </summary>
        public bool isActiveAndEnabled => enabled && gameObject != null;
    }

    /// <summary>
    /// Unity sends messages such as Awake and Update to these; nothing here ever calls them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            rotation = worldRotation;
            position = worldPosition;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays)
                SetPositionAndRotation(worldPosition, worldRotation);
        }

        /// <summary>True for the transform itself and for each of its ancestors.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform current = this; current != null; current = current.parent)
                if (current == ancestor) return true;
            return false;
        }
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Cameras = new List<Camera>();

        public Camera() { Cameras.Add(this); }

        /// <summary>
        /// Settable here so the game can mark its headset; in Unity this property is read-only.
        /// </summary>
        public bool stereoEnabled { get; set; }

        public static Camera[] allCameras => Cameras.Where(camera => camera != null && camera.isActiveAndEnabled).ToArray();

        /// <summary>
        /// Unity's main is the first enabled camera tagged MainCamera; with no tags here it is the
        /// first active camera.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault();

        internal static void Reset() { Cameras.Clear(); }
    }

    public enum ForceMode { Impulse }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }

        /// <summary>An impulse changes the velocity by force / mass.</summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            // Only the impulse mode exists here and it changes velocity at once; in Unity the body
            // takes the change on the next physics step, and here no step ever moves the body.
            if (mode == ForceMode.Impulse)
                velocity += force / mass;
        }
    }

    public sealed class Collider : Component
    {
    }

    public sealed class Renderer : Component
    {
        /// <summary>
        /// A plain property: Unity's material getter hands back a per-renderer copy of the shared
        /// material, and a new primitive there starts with a default material, where here it is
        /// null.
        /// </summary>
        public Material material { get; set; }
    }

    public sealed class Shader : Object
    {
        // Each built-in shader, and whether it tints by the material color. "Unlit/Transparent"
        // has no color property: it draws its texture as it is.
        private static readonly Dictionary<string, bool> BuiltIn = new Dictionary<string, bool>
        {
            ["Unlit/Transparent"] = false, ["Sprites/Default"] = true, ["UI/Default"] = true
        };

        /// <summary>
        /// Only the three names in the table are found; Unity returns the same loaded shader object
        /// on each call, where here each call makes a new one.
        /// </summary>
        public static Shader Find(string name) { return BuiltIn.ContainsKey(name) ? new Shader { name = name } : null; }

        internal bool tinted => BuiltIn[name];
    }

    public sealed class Material : Object
    {
        private readonly Shader _shader;

        public Material(Shader shader) { name = shader.name; _shader = shader; }

        public Texture2D mainTexture { get; set; }
        public int renderQueue { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f);

        /// <summary>The alpha the texture is drawn with: the color's only where the shader tints.</summary>
        internal float drawnAlpha => _shader.tinted ? color.a : 1f;
    }

    public enum TextureFormat { RGBA32 }

    public sealed class Texture2D : Object
    {
        private readonly Color[] _pixels;

        /// <summary>
        /// Format and mip chain are ignored here; Unity honours both when it allocates the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color) { _pixels[y * width + x] = color; }

        /// <summary>Uploads the pixels to the GPU in the engine; there is none here.</summary>
        public void Apply() { }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Il2CppSystem.Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// <summary>The game renders each camera between the begin and end callbacks.</summary>
        internal static void RenderCamera(Camera camera, Action render)
        {
            // A default, empty context is passed; Unity passes the context it renders with.
            beginCameraRendering?.Invoke(default, camera);
            render();
            endCameraRendering?.Invoke(default, camera);
        }

        internal static void Reset()
        {
            beginCameraRendering = null;
            endCameraRendering = null;
        }
    }
}
