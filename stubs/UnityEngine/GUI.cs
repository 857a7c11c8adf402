// Stand-in for Unity's immediate-mode GUI (UnityEngine.IMGUIModule). Nothing is rendered: each
// OnGUI pass records what it draws as lines of text (window titles, labels, "[x]"/"[ ]" toggles,
// "[button]"s), and a click queued by the game stand-in goes to the next button or toggle drawn
// with that text.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] m_pixels;
        private readonly int m_width;

        public Texture2D(int width, int height)
        {
            m_width = width;
            m_pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            m_pixels[y * m_width + x] = color;
        }

        public void Apply()
        {
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }

        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            // Only the normal state, font style and font size are copied. The copy's focused and
            // onNormal states start empty, whereas Unity copies every state of the style.
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();

        public GUIStyleState focused { get; set; } = new GUIStyleState();

        public GUIStyleState onNormal { get; set; } = new GUIStyleState();

        public FontStyle fontStyle { get; set; }

        public int fontSize { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();

        public GUIStyle label { get; } = new GUIStyle();

        public GUIStyle button { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static List<string> s_drawing = new List<string>();
        private static List<string> s_lastFrame = new List<string>();
        private static string s_click;

        public static GUISkin skin { get; } = new GUISkin();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Draw(text);
            func(id);
            // The rect always comes back as it was passed, because DragWindow does nothing here.
            // In Unity a dragged window returns its moved rect.
            return clientRect;
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) Draw(text);
        }

        public static void DragWindow(Rect position)
        {
        }

        /// <summary>The next Button or Toggle drawn with this text is clicked.</summary>
        public static void QueueClick(string text)
        {
            s_click = text;
        }

        /// <summary>What the last OnGUI pass drew, one line an element, rich-text tags removed.</summary>
        public static string Screen()
        {
            return string.Join("\n", s_lastFrame);
        }

        internal static void Draw(string text)
        {
            s_drawing.Add(Regex.Replace(text, "</?color[^>]*>", ""));
        }

        internal static bool Clicked(string text)
        {
            if (s_click != text) return false;
            s_click = null;
            return true;
        }

        internal static void BeginFrame()
        {
            s_drawing = new List<string>();
        }

        internal static void EndFrame()
        {
            s_lastFrame = s_drawing;
        }

        internal static void Reset()
        {
            s_drawing = new List<string>();
            s_lastFrame = new List<string>();
            s_click = null;
        }
    }

    public static class GUILayout
    {
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Draw(text);
        }

        public static bool Button(string text, GUIStyle style)
        {
            GUI.Draw("[" + text + "]");
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text)
        {
            GUI.Draw((value ? "[x] " : "[ ] ") + text);
            return GUI.Clicked(text) ? !value : value;
        }

        public static void Space(float pixels)
        {
        }

        public static void BeginHorizontal()
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }
    }
}
