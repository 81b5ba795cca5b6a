// Stand-in for the Unity engine: only the members that the plug-in, the example host and the tests
// call. Nothing is rendered; Engine.RunFrame does the player loop's part, and the GUI calls record
// what they would draw.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.live)
            {
                if (gameObject.activeInHierarchy)
                {
                    found.AddRange(gameObject.components.FindAll(c => c is T).ConvertAll(c => (T)(Object)c));
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Destruction happens at once here, and a component's OnDestroy runs during the call;
        /// Unity delays destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject && GameObject.live.Remove(gameObject))
            {
                gameObject.transform.SetParent(null);
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component && component.gameObject.components.Remove(component))
            {
                Engine.Call(component, "OnDestroy");
            }
            else if (obj is Texture2D texture)
            {
                texture.pixels = null;
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy && gameObject.components.Contains(this);
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parent;
        public int childCount => children.Count;

        public void SetParent(Transform next)
        {
            parent?.children.Remove(this);
            parent = next;
            next?.children.Add(this);
        }

        internal bool Active => gameObject.activeSelf && (parent == null || parent.Active);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public bool activeInHierarchy => transform.Active;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            live.Add(this);
        }

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            // Awake runs at once here, even on an inactive GameObject, whereas Unity waits until
            // the object becomes active.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)components.Find(c => c is T);
    }

    // The host's side of the player loop: one call runs one frame.
    public static class Engine
    {
        /// <summary>
        /// Each frame runs Update and then one OnGUI pass on the behaviours found at the frame's
        /// start. Start, OnEnable and LateUpdate never run, and OnGUI runs once a frame rather than
        /// once per GUI event as in Unity.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            Time.now += seconds;
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>(Object.FindObjectsOfType<MonoBehaviour>());
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.isActiveAndEnabled)
                {
                    Call(behaviour, "Update");
                }
            }
            GUI.drawn.Clear();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour.isActiveAndEnabled)
                {
                    Call(behaviour, "OnGUI");
                }
            }
            GUI.EndPass();
            Input.pressed.Clear();
        }

        internal static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }

    public enum KeyCode
    {
        F7,
        F8
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // The host presses a key for the next frame.
        public static void Press(KeyCode key) => pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public static class Time
    {
        internal static double now;
        /// <summary>
        /// Time moves only as frames are run, by the seconds each is given, not with the clock.
        /// </summary>
        public static float unscaledTime => (float)now;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter
    }

    public class Texture2D : Object
    {
        private readonly int width;
        internal Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public float fixedWidth;
        public float fixedHeight;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle toggle = new GUIStyle();
        public GUIStyle horizontalSlider = new GUIStyle();
        public GUIStyle horizontalSliderThumb = new GUIStyle();
        public GUIStyle window = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public sealed class GUILayoutOption
    {
    }

    // Each drawing call adds a line (kind and text or value) to GUI.drawn. The host queues a click,
    // a slider value or a window drag, and the next GUI pass answers it.
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();
        public static readonly List<string> drawn = new List<string>();
        private static string click;
        private static readonly Dictionary<int, float> slides = new Dictionary<int, float>();
        private static Vector2? drag;
        private static bool dragged;
        private static int sliders;

        public static void Click(string caption) => click = caption;

        public static void Slide(int n, float value) => slides[n] = value;

        public static void Drag(float dx, float dy) => drag = new Vector2 { x = dx, y = dy };

        internal static void EndPass()
        {
            click = null;
            slides.Clear();
            drag = null;
            sliders = 0;
        }

        internal static void Draw(string kind, object value) => drawn.Add(kind + " " + Convert.ToString(value, CultureInfo.InvariantCulture));

        /// <summary>
        /// A queued click is answered by the first button drawn with that caption in the pass and
        /// is then cleared, whereas Unity reacts to the mouse.
        /// </summary>
        internal static bool Pressed(string caption)
        {
            Draw("button", caption);
            bool pressed = caption == click;
            click = pressed ? null : click;
            return pressed;
        }

        internal static float Slider(float value, float left, float right)
        {
            value = slides.TryGetValue(++sliders, out float next) ? Mathf.Clamp(next, left, right) : value;
            Draw("slider", value);
            return value;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Draw("label", text);

        public static Rect Window(int id, Rect position, WindowFunction func, GUIContent content, GUIStyle style)
        {
            Draw("window", FormattableString.Invariant($"{position.x} {position.y} {position.width} {position.height}"));
            dragged = false;
            func(id);
            // The window moves only when its function called DragWindow and a drag is queued, and
            // then by the queued offset with no limit, not by mouse movement as in Unity.
            if (dragged && drag.HasValue)
            {
                position.x += drag.Value.x;
                position.y += drag.Value.y;
                drag = null;
            }
            return position;
        }

        public static void DragWindow(Rect position) => dragged = true;

        /// <summary>
        /// Does nothing, so positions inside are not offset by the group's origin as they are in
        /// Unity.
        /// </summary>
        public static void BeginGroup(Rect position)
        {
        }

        public static void EndGroup()
        {
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Pressed(text);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Draw("label", text);

        public static void Space(float pixels)
        {
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options) => GUI.Slider(value, leftValue, rightValue);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, Scene> activeSceneChanged;

        // The host changes the active scene; listeners get the old and the new one.
        public static void SetActiveScene(Scene next)
        {
            // Any scene value is taken here, loaded or not, whereas Unity's SetActiveScene fails
            // on a scene that is not loaded.
            Scene previous = active;
            active = next;
            activeSceneChanged?.Invoke(previous, next);
        }
    }
}
