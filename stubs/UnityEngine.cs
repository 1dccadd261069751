// Stand-in for the Unity engine (UnityEngine), not the engine itself: only the members that the
// plugin, the example host and the tests call. Nothing is rendered; the host runs each frame with
// EngineHost.RunFrame, and IMGUI keeps what it draws as text in GUI.drawn.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        /// <summary>
        /// Returns objects in the order they were created, which the example host's drop listing
        /// relies on. Unity promises no order and by default skips inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object item in live)
            {
                if (item is T)
                    found.Add((T)item);
            }
            return found.ToArray();
        }

        /// <summary>
        /// Destroys at once, calling OnDestroy before Destroy returns. Unity waits until the end of
        /// the current frame, so there the object still answers as live until then.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target != null)
                target.Remove();
        }

        /// <summary>
        /// A destroyed object compares equal to null, as the engine's objects do.
        /// </summary>
        public static bool operator ==(Object left, Object right)
        {
            bool leftGone = (object)left == null || left.destroyed;
            bool rightGone = (object)right == null || right.destroyed;
            if (leftGone || rightGone)
                return leftGone && rightGone;
            return (object)left == (object)right;
        }

        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        public override bool Equals(object other)
        {
            return base.Equals(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal virtual void Remove()
        {
            destroyed = true;
            live.Remove(this);
        }

        internal static void RemoveAll()
        {
            foreach (Object item in live.ToArray())
                Destroy(item);
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Creates the component and calls its Awake at once; Start waits for the next frame.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
                behaviour.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T && component != null)
                    return (T)component;
            }
            return null;
        }

        internal override void Remove()
        {
            foreach (Component component in components)
                Destroy(component);
            base.Remove();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>
        /// Calls the message method by name, private ones too, as the engine does. An exception is
        /// logged and the frame goes on.
        /// </summary>
        internal void Send(string message)
        {
            if (this == null)
                return;

            MethodInfo method = GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                if (method != null)
                    method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Engine] " + ex.InnerException);
            }
        }

        internal override void Remove()
        {
            Send("OnDestroy");
            base.Remove();
        }
    }

    /// <summary>
    /// What the loader and the game do with the engine: run frames and clear the scene.
    /// </summary>
    public static class EngineHost
    {
        /// <summary>
        /// Start once before a behaviour's first Update, then Update, LateUpdate and OnGUI on every
        /// live behaviour; keys pressed for this frame are released and one second passes.
        /// </summary>
        public static void RunFrame()
        {
            MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.started && behaviour != null)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
            }

            SendAll(behaviours, "Update");
            SendAll(behaviours, "LateUpdate");
            GUI.BeginFrame();
            SendAll(behaviours, "OnGUI");
            GUI.EndFrame();
            Input.Release();
            Time.unscaledTime += 1f;
        }

        /// <summary>
        /// Destroys every object and puts time, input, screen, cursor and authority back as at start.
        /// </summary>
        public static void Reset()
        {
            Object.RemoveAll();
            Input.Release();
            GUI.BeginFrame();
            GUI.EndFrame();
            Time.unscaledTime = 0f;
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Networking.NetworkServer.active = false;
        }

        private static void SendAll(MonoBehaviour[] behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
                behaviour.Send(message);
        }
    }

    public enum KeyCode
    {
        /// <summary>
        /// These keys are numbered from zero in this order. Unity's KeyCode has many more keys with
        /// other numbers (Escape is 27), so only the names match between the two.
        /// </summary>
        None, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return pressed.Contains(key);
        }

        /// <summary>
        /// Holds the key down for the next frame only.
        /// </summary>
        public static void Press(KeyCode key)
        {
            pressed.Add(key);
        }

        internal static void Release()
        {
            pressed.Clear();
        }
    }

    public enum CursorLockMode
    {
        None, Locked, Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static float Min(float a, float b)
        {
            return Math.Min(a, b);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color green { get { return new Color(0f, 1f, 0f); } }
        public static Color yellow { get { return new Color(1f, 0.92f, 0.016f); } }
        public static Color red { get { return new Color(1f, 0f, 0f); } }

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp(t, 0f, 1f);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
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

        public static Vector2 zero { get { return new Vector2(); } }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
    }

    public class Texture
    {
    }

    public class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D();
    }

    public enum FontStyle
    {
        Normal, Bold
    }

    public enum TextAnchor
    {
        MiddleLeft, MiddleCenter
    }

    public enum EventType
    {
        Layout, Repaint
    }

    /// <summary>
    /// OnGUI runs once a frame, as its repaint.
    /// </summary>
    public class Event
    {
        public static readonly Event current = new Event();
        /// <summary>
        /// The type stays Repaint here. Unity calls OnGUI several times a frame, with Layout first
        /// and then Repaint and input events, so code that checks the type meets more cases there.
        /// </summary>
        public EventType type = EventType.Repaint;
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle box = new GUIStyle();
    }

    /// <summary>
    /// Sizes are not laid out, so an option holds nothing.
    /// </summary>
    public class GUILayoutOption
    {
    }

    /// <summary>
    /// IMGUI without pixels: each label, button and toggle is kept as a line of text, one line per
    /// horizontal group. A button or toggle answers a click on its text, given to GUI.click before
    /// the frame, only while GUI.enabled.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static bool enabled = true;
        public static int depth;

        /// <summary>
        /// Text that the host clicks in the next frame; clickFound tells whether that frame showed it.
        /// </summary>
        public static string click;
        public static bool clickFound;
        /// <summary>
        /// What the last frame drew.
        /// </summary>
        public static string drawn = "";

        private static readonly List<string> lines = new List<string>();
        private static readonly StringBuilder row = new StringBuilder();
        private static int horizontal;

        public static Rect Window(int id, Rect rect, WindowFunction function, string title)
        {
            Add("== " + title + " (" + rect.width + " x " + rect.height + ") ==");
            function(id);
            return rect;
        }

        /// <summary>
        /// Draws nothing, unlike Unity. DragWindow below never moves the window either, so Window
        /// always returns the rect it was given, where Unity returns the moved rect after a drag.
        /// </summary>
        public static void DrawTexture(Rect rect, Texture texture)
        {
        }

        public static void DragWindow(Rect rect)
        {
        }

        internal static void Add(string text)
        {
            if (horizontal == 0)
            {
                lines.Add(text);
                return;
            }
            if (row.Length > 0)
                row.Append("  ");
            row.Append(text);
        }

        internal static bool Clicked(string text)
        {
            if (text != click)
                return false;
            clickFound = true;
            if (!enabled)
                return false;
            click = null;
            return true;
        }

        internal static void BeginHorizontal()
        {
            horizontal++;
        }

        internal static void EndHorizontal()
        {
            horizontal--;
            if (horizontal > 0)
                return;
            lines.Add(row.ToString());
            row.Clear();
        }

        internal static void BeginFrame()
        {
            lines.Clear();
            clickFound = false;
        }

        internal static void EndFrame()
        {
            drawn = string.Join("\n", lines);
            click = null;
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Add(text);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Add(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Button(text, (GUIStyle)null, options);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Add("[" + text + "]" + (GUI.enabled ? "" : " (disabled)"));
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Add((value ? "[x] " : "[ ] ") + text);
            return GUI.Clicked(text) ? !value : value;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            GUI.BeginHorizontal();
        }

        public static void EndHorizontal()
        {
            GUI.EndHorizontal();
        }

        /// <summary>
        /// Vertical groups and areas do nothing here, so their contents show as plain lines in
        /// GUI.drawn. In Unity they group and place the controls.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginArea(Rect rect)
        {
        }

        public static void EndArea()
        {
        }

        public static Vector2 BeginScrollView(Vector2 position, bool horizontal, bool vertical,
            params GUILayoutOption[] options)
        {
            // Always returns the position passed in. Unity returns the new scroll position after
            // the user scrolls.
            return position;
        }

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption();
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            // Always at the origin with the requested size. Unity's GetRect returns the place that
            // layout reserved for it.
            return new Rect(0f, 0f, width, height);
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// active is true where this game is the server; the host sets it.
    /// </summary>
    public static class NetworkServer
    {
        public static bool active;
    }
}
