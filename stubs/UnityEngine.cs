// Stand-in for the game engine (UnityEngine, UnityEngine.Networking, UnityEngine.AddressableAssets):
// objects and components, a frame loop that the start runs, GUI drawing that it can show, the
// server flag and the game's addressable assets. Only what the plugin and the start use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        // False for null and for a destroyed object.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        // A GameObject goes with its components and its children; a component goes alone.
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null, false);
                GameObject.all.Remove(go);
            }
            else if (obj is Component c)
            {
                (c as MonoBehaviour)?.Send("OnDestroy");
                c.gameObject.components.Remove(c);
            }
            // Destruction takes effect at once here; Unity waits until the end of the current
            // frame.
            obj.destroyed = true;
        }

        // The live ones on active GameObjects.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        internal bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only a flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        // Awake runs at once.
        public T AddComponent<T>() where T : Component
        {
            // Only Awake is sent here, while Unity also sends OnEnable to an enabled behaviour.
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// worldPositionStays is ignored, as no positions are kept.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        // Calls the named message method, private ones too, as the engine does.
        internal void Send(string message)
        {
            Type type = GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine($"[Exception] {type.Name}.{message}: {e.InnerException}"); }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Time
    {
        internal static int steps;
        /// <summary>
        /// Fixed at 0.02 here; in Unity it can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
        public static float fixedTime => steps * fixedDeltaTime;
    }

    /// <summary>The engine's loop, as the start runs it: each Step is one fixed frame.</summary>
    public static class FrameLoop
    {
        public static void Step()
        {
            Time.steps++;
            foreach (MonoBehaviour b in Live().Where(b => !b.started))
            {
                b.started = true;
                b.Send("Start");
            }
            // Update runs once after every FixedUpdate here; Unity runs the two at their own
            // separate rates.
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour b in Live()) if (b) b.Send(message);
            GUI.drawn.Clear();
            foreach (MonoBehaviour b in Live()) if (b) b.Send("OnGUI");
        }

        static List<MonoBehaviour> Live() => Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        /// <summary>
        /// Math.Clamp throws when min is greater than max, while Unity's Clamp does not throw.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public static Color white => new Color(1f, 1f, 1f);
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})");
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 here, whatever the real screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Texture : Object { }

    // Nothing renders here, so its pixels are not kept.
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public class Sprite : Object { }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
    }

    public static class GUI
    {
        /// <summary>What the last OnGUI pass drew, each with its colour.</summary>
        public static readonly List<(Rect rect, Color color)> drawn = new List<(Rect, Color)>();
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) { drawn.Add((position, color)); }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The game's assets by address; the game fills it before anything loads.</summary>
        public static readonly Dictionary<string, Object> catalog = new Dictionary<string, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            // A missing address gives a handle with a default Result here, while Addressables
            // reports a failed load.
            catalog.TryGetValue(key as string ?? string.Empty, out Object asset);
            return new AsyncOperationHandle<T>(asset is T t ? t : default);
        }
    }

    // Loading is done when the handle is made, so a Completed handler runs as it is added.
    public sealed class AsyncOperationHandle<T>
    {
        public T Result { get; }
        internal AsyncOperationHandle(T result) { Result = result; }
        public event Action<AsyncOperationHandle<T>> Completed { add { value(this); } remove { } }
    }
}
