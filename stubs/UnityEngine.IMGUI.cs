// Stand-in for Unity's immediate-mode GUI with a text renderer: GUILayout draws into the frame's
// lines instead of pixels. A label is its text, a horizontal group is one line, and each control
// shows its number in draw order, e.g. "[12] Save here". A click or a text queued for control N
// acts the next time control N is drawn; while GUI.enabled is false no control reacts.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public RectOffset border = new RectOffset(0, 0, 0, 0);
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            hover = Copy(other.hover);
            focused = Copy(other.focused);
            padding = other.padding;
            border = other.border;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
        }

        private static GUIStyleState Copy(GUIStyleState state)
        {
            return new GUIStyleState { background = state.background, textColor = state.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle window = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle textField = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static int depth;
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        // The lines of the frame being drawn, the parts of the horizontal line being built, and
        // the open groups: true for a horizontal one.
        private static List<string> s_lines = new List<string>();
        private static readonly List<string> s_parts = new List<string>();
        private static readonly Stack<bool> s_groups = new Stack<bool>();
        private static int s_indent;
        private static int s_next;
        private static readonly HashSet<int> s_clicks = new HashSet<int>();
        private static readonly Dictionary<int, string> s_texts = new Dictionary<int, string>();

        // The lines of the last frame drawn.
        public static IReadOnlyList<string> Lines { get; private set; } = new List<string>();

        public static void Click(int control)
        {
            lock (s_clicks) s_clicks.Add(control);
        }

        public static void Type(int control, string text)
        {
            lock (s_clicks) s_texts[control] = text;
        }

        public static void BeginFrame()
        {
            s_lines = new List<string>();
            s_parts.Clear();
            s_groups.Clear();
            s_indent = 0;
            s_next = 0;
            enabled = true;
            Event.current = new Event { type = EventType.Repaint };
        }

        public static void EndFrame()
        {
            Flush();
            Lines = s_lines;
        }

        /// <summary>
        /// Draws nothing here, unlike Unity, so a texture never shows in the text.
        /// </summary>
        public static void DrawTexture(Rect position, Texture2D image)
        {
        }

        public static void SetNextControlName(string name)
        {
        }

        public static void DragWindow(Rect position)
        {
        }

        internal static void Emit(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (s_groups.Count > 0 && s_groups.Peek()) s_parts.Add(text);
            else s_lines.Add(new string(' ', s_indent * 2) + text);
        }

        internal static void Open(bool horizontal, int indent)
        {
            Flush();
            s_groups.Push(horizontal);
            s_indent += indent;
        }

        internal static void Close(int indent)
        {
            Flush();
            if (s_groups.Count > 0) s_groups.Pop();
            s_indent -= indent;
        }

        private static void Flush()
        {
            if (s_parts.Count == 0) return;
            s_lines.Add(new string(' ', s_indent * 2) + string.Join("  ", s_parts));
            s_parts.Clear();
        }

        // Numbers the next control and draws it; true when a click was queued for it.
        internal static bool Control(string text, out int number)
        {
            number = ++s_next;
            Emit("[" + number + "] " + text);
            lock (s_clicks) return s_clicks.Remove(number) && enabled;
        }

        internal static string TextFor(int number, string text)
        {
            lock (s_clicks)
            {
                if (!s_texts.TryGetValue(number, out string typed)) return text;
                s_texts.Remove(number);
                return enabled ? typed : text;
            }
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Unity lays the window out and returns its rectangle as placed, possibly moved by
        /// DragWindow. Here the window function runs once and the rectangle comes back unchanged.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style)
        {
            func(id);
            return screenRect;
        }

        /// <summary>
        /// Sizes are dropped: every layout option below is an empty object that no call reads.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.Open(true, 0); }
        public static void EndHorizontal() { GUI.Close(0); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GUI.Open(false, 1); }
        public static void EndVertical() { GUI.Close(1); }

        /// <summary>
        /// Unity returns the position scrolled to; here the position comes back as given and every
        /// row is drawn.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUI.Open(false, 0);
            return scrollPosition;
        }

        public static void EndScrollView() { GUI.Close(0); }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Emit(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Emit(text); }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Control(text, out _);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Control((value ? "[x]" : "[ ]") + text, out _) ? !value : value;
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Control("\"" + text + "\"", out int number);
            return GUI.TextFor(number, text);
        }

        /// <summary>
        /// xCount is ignored here: all choices go on one line, where Unity wraps them into rows of
        /// xCount.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            int picked = selected;
            GUI.Open(true, 0);
            for (int i = 0; i < texts.Length; i++)
            {
                if (GUI.Control(i == selected ? "*" + texts[i] + "*" : texts[i], out _)) picked = i;
            }
            GUI.Close(0);
            return picked;
        }
    }
}
