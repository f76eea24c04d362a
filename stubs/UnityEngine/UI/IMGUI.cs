// Stands in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin), Screen and Cursor.
// Nothing is drawn: every window title, label, box, button and text field is recorded as the frame's
// screen text (see StubScreen), and a button returns true in the frame the host clicks it.

namespace UnityEngine
{
    /// <summary>
    /// Imitates the IMGUI, screen and cursor classes; unlike Unity, whose Screen.width and height
    /// report the current window, this stub always gives 1920 by 1080.
    /// </summary>
    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
        internal static void Reset() { lockState = CursorLockMode.None; visible = true; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { textColor = s.textColor, background = s.background }; }

        public int fontSize { get; set; }
        public GUIStyleState normal { get; private set; } = new GUIStyleState { textColor = Color.black };
        public GUIStyleState onNormal { get; private set; } = new GUIStyleState { textColor = Color.black };
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();

        /// <summary>A rough text measure: half the font size per character, 1.3 font sizes high (13 when unset).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            int n = content == null || content.text == null ? 0 : content.text.Length;
            return new Vector2(n * size * 0.5f + padding.horizontal, size * 1.3f + padding.vertical);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle window { get; } = new GUIStyle { padding = new RectOffset(8, 8, 20, 8) };
    }

    /// <summary>A width or height for a layout element; nothing is laid out, so it is only carried.</summary>
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin _skin;
        public static GUISkin skin { get { return _skin ?? (_skin = new GUISkin()); } }

        /// <summary>Records the title, then draws the window's contents; the rect comes back unchanged (nothing drags it).</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            StubUI.Record(text);
            if (func != null) func(id);
            return clientRect;
        }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return Window(id, clientRect, func, text); }
        /// <summary>
        /// Does nothing in this stub, so no window can be moved; in Unity it lets the user drag the
        /// window by the given area.
        /// </summary>
        public static void DragWindow(Rect position) { }
        public static void Box(Rect position, GUIContent content) { StubUI.Record(content == null ? null : content.text); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { StubUI.Record(content == null ? null : content.text); }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Both overloads hand back the position they are given, unlike Unity, which returns the
        /// scroll position after the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        public static void Label(string text, params GUILayoutOption[] options) { StubUI.Record(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { StubUI.Record(text); }
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { StubUI.Record(content == null ? null : content.text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return StubUI.Button(text); }

        /// <summary>Each entry is a button; the one the host clicks becomes the selection.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++)
                if (StubUI.Button(texts[i])) selected = i;
            return selected;
        }

        /// <summary>
        /// Nothing can be typed here: the text comes back as given, cut to maxLength when that is
        /// zero or more, while Unity returns what the user has edited.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) { return StubUI.TextField(text, -1); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return StubUI.TextField(text, maxLength); }
    }
}
