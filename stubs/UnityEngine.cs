// Stand-in for the Unity engine: the behaviour base class, objects, time, screen, maths types,
// keyboard input and the current event. There is no renderer; see UnityEngine.IMGUI.cs.
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        /// <summary>
        /// Unity destroys the object at the end of the frame, after which it compares equal to
        /// null. Here only a flag is set, and the reference stays non-null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) obj.m_destroyed = true;
        }
    }

    public class MonoBehaviour : Object
    {
        // Runs one of the messages Unity sends (Awake, Update, OnGUI, OnDestroy), when declared.
        public void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine("[Error: Unity] " + e.InnerException); }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float unscaledTime { get { return (float)s_clock.Elapsed.TotalSeconds; } }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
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

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public class Texture2D : Object
    {
        private readonly Color[] m_pixels;
        private readonly int m_width;

        public Texture2D(int width, int height)
        {
            m_width = width;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { m_pixels[y * m_width + x] = color; }
        public void Apply() { }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public enum KeyCode
    {
        None,
        Escape, Return, Tab, Space, Backspace,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        private static HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_pressed = new HashSet<KeyCode>();

        // A key pressed now is down for the whole of the next frame, then up again.
        public static void Press(KeyCode key)
        {
            lock (s_pressed) s_pressed.Add(key);
        }

        public static void BeginFrame()
        {
            lock (s_pressed)
            {
                s_down = s_pressed;
                s_pressed = new HashSet<KeyCode>();
            }
        }

        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        /// <summary>
        /// Unity's GetKey stays true while a key is held. Here it matches GetKeyDown and is true
        /// only for the frame after Press.
        /// </summary>
        public static bool GetKey(KeyCode key) { return s_down.Contains(key); }
    }

    public enum EventType
    {
        MouseDown,
        MouseUp,
        KeyDown,
        Repaint,
        Layout,
        Used
    }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public Vector2 mousePosition;

        public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp; } }

        public void Use() { type = EventType.Used; }
    }
}
