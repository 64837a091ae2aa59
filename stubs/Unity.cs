// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.TextCore): only the members the plugin
// calls, with Unity's object lifecycle (Awake, Start, Update, coroutines, OnDestroy) run by Engine.Advance.
// It is not Unity: nothing is rendered, and transforms keep no hierarchy of positions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; }
        public static bool operator ==(Object a, Object b) => a is null || a.m_destroyed ? b is null || b.m_destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        // Copies the object's components with their field values and wakes the copy's components in order.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only the source's own components are copied, not its children, and the copy is
            // always active, so its components are woken even when the source was inactive. Unity
            // clones the whole hierarchy and keeps an inactive clone asleep.
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = new GameObject(source.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            var components = source.m_components.Where(c => c is not Transform).Select(c => c.Clone(copy)).ToList();
            copy.m_components.AddRange(components);
            components.ForEach(Engine.Wake);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }

        public static void Destroy(Object obj) => Engine.s_pending.Add(obj);
        public static T[] FindObjectsOfType<T>() => Engine.s_objects.Where(o => o.m_active && !o.m_destroyed).SelectMany(o => o.m_components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_active = true;
        public Transform transform { get; private set; }

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            Engine.s_objects.Add(this);
            AddComponent(typeof(Transform));
            foreach (var type in components) AddComponent(type);
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        /// <summary>
        /// Inactive children are included here, while Unity's GetComponentsInChildren skips them
        /// unless asked to include inactive ones.
        /// </summary>
        public T[] GetComponentsInChildren<T>() => m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // A RectTransform replaces the plain Transform, as in Unity.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            if (component is Transform t)
            {
                m_components.Remove(transform);
                transform = t;
            }
            m_components.Add(component);
            if (m_active) Engine.Wake(component);
            return component;
        }

        /// <summary>
        /// No OnEnable or OnDisable is sent here, and deactivating leaves coroutines queued; Frame
        /// then skips the object, so they resume on reactivation. In Unity, deactivating stops the
        /// object's coroutines.
        /// </summary>
        public void SetActive(bool value)
        {
            var wake = value && !m_active;
            m_active = value;
            if (wake) m_components.ToList().ForEach(Engine.Wake);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual Component Clone(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new();
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 forward => rotation.m_forward;
        public Vector3 right => new Vector3(forward.z, 0f, -forward.x).normalized;

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            parent?.m_children.Remove(this);
            parent = value;
            value?.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchoredPosition;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started;
        internal List<IEnumerator> m_routines = new();

        // Runs the routine to its first yield at once, the rest frame by frame.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) m_routines.Add(routine);
        }

        internal override Component Clone(GameObject owner)
        {
            var copy = (MonoBehaviour)base.Clone(owner);
            copy.m_awake = copy.m_started = false;
            copy.m_routines = new List<IEnumerator>();
            return copy;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float m_until;
        public WaitForSeconds(float seconds) => m_until = Time.time + seconds;
    }

    public class Light : Behaviour
    {
        public Color color;
        public float range, intensity;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance gets no Awake here, whereas Unity calls Awake on a ScriptableObject when it
        /// is created.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    // The engine's side: game time advanced in frames, and the scene's objects.
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new();
        internal static readonly List<Object> s_pending = new();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new();

        public static void Advance(float seconds, float frame = 0.1f)
        {
            for (var i = MathF.Round(seconds / frame); i > 0; i--) Frame(frame);
        }

        // Destroys every object at once, running OnDestroy, as a scene unload does.
        public static void Reset()
        {
            s_pending.AddRange(s_objects);
            Flush();
        }

        internal static void Wake(Component component)
        {
            if (component is not MonoBehaviour b || b.m_awake) return;
            b.m_awake = true;
            Send(b, "Awake");
        }

        private static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            var live = Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.m_awake && b.enabled).ToList();
            foreach (var b in live.Where(b => !b.m_started && !b.m_destroyed))
            {
                b.m_started = true;
                Send(b, "Start");
            }
            foreach (var b in live.Where(b => !b.m_destroyed))
            {
                Send(b, "Update");
                foreach (var r in b.m_routines.ToList())
                    if ((r.Current is not WaitForSeconds w || Time.time >= w.m_until) && !r.MoveNext()) b.m_routines.Remove(r);
            }
            Flush();
        }

        private static void Flush()
        {
            var pending = s_pending.ToList();
            s_pending.Clear();
            foreach (var obj in pending) Kill(obj);
        }

        private static void Kill(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            obj.m_destroyed = true;
            if (obj is GameObject go)
            {
                s_objects.Remove(go);
                go.transform.SetParent(null);
                go.transform.m_children.ToList().ForEach(c => Kill(c.gameObject));
                go.m_components.ForEach(Kill);
            }
            else if (obj is MonoBehaviour b && b.m_awake) Send(b, "OnDestroy");
        }

        // Calls the most derived method of that name, public or not, as Unity's messages do.
        private static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!s_messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[key] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    }

    // Holds only the facing direction: the plugin turns nothing but creatures it places.
    public struct Quaternion
    {
        internal Vector3 m_forward;
        public static Quaternion identity => new() { m_forward = Vector3.forward };
        public static Quaternion LookRotation(Vector3 forward) => new() { m_forward = forward.normalized };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) =>
            $"{Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255):X2}{Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255):X2}{Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255):X2}";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new();
        public static float value => (float)s_random.NextDouble();
        public static int Range(int min, int max) => min >= max ? min : s_random.Next(min, max);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in this process's memory, unlike Unity, which stores them on disk.
        /// Engine.Reset leaves them in place, so a language set by one test stays until it is set
        /// back.
        /// </summary>
        private static readonly Dictionary<string, string> s_values = new();
        public static string GetString(string key, string defaultValue) => s_values.GetValueOrDefault(key, defaultValue);
        public static void SetString(string key, string value) => s_values[key] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] m_pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) => Resize(width, height);
        internal void Resize(int w, int h) { width = w; height = h; m_pixels = new Color[w * h]; }
        public void SetPixels32(Color32[] colors) => m_pixels = colors.Select(c => (Color)c).ToArray();
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (var j = 0; j < blockHeight; j++)
                Array.Copy(colors, j * blockWidth, m_pixels, (y + j) * width + x, blockWidth);
        }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        // Samples the nearest texel; the placeholder art is blank.
        public Color GetPixelBilinear(float u, float v) =>
            m_pixels[Mathf.Clamp((int)(v * height), 0, height - 1) * width + Mathf.Clamp((int)(u * width), 0, width - 1)];
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        // Reads the size from the PNG header and leaves the pixels blank.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Any data of 24 bytes or more is accepted without checking that it is an image; Unity
            // returns false for data it cannot decode.
            if (data.Length < 24) return false;
            tex.Resize(BitConverter.ToInt32(data.Skip(16).Take(4).Reverse().ToArray()), BitConverter.ToInt32(data.Skip(20).Take(4).Reverse().ToArray()));
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect and pivot are ignored and only the texture is kept, unlike Unity, which builds
        /// the sprite from that part of the texture around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public class Shader : Object
    {
        /// <summary>
        /// A new shader comes back for any name, never null; Unity returns null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Texture mainTexture { get; set; }
        /// <summary>
        /// The shader is dropped here, where a Unity material keeps it as its shader.
        /// </summary>
        public Material(Shader shader) { }
    }
}

namespace UnityEngine.TextCore
{
    // Glyph placement only matters to a renderer, so nothing of it is kept.
    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance) { }
    }

    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height) { }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }
}
