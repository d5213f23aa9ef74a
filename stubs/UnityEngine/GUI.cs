// Stand-in for the Unity engine's immediate-mode GUI. It draws nothing: every control call is
// noted (kind, text, value) in drawing order, and that list is the screen in text (see StandIn).
// Scripted clicks, typing and slider values come back through the same calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public enum KeyCode { None = 0, Return = 13, Escape = 27, KeypadEnter = 271 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    /// <summary>The GUI event being handled; never null.</summary>
    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };

        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        /// <summary>Mouse in GUI pixels (origin top-left), before GUI.matrix.</summary>
        internal Vector2 rawMouse;

        /// <summary>The mouse in GUI coordinates (origin top-left, through the inverse of GUI.matrix).</summary>
        public Vector2 mousePosition
        {
            get { return GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(rawMouse.x, rawMouse.y, 0f)); }
        }

        /// <summary>Marks the event as handled.</summary>
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public string text { get; set; }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get { return new GUIContent(""); } }
    }

    /// <summary>Colours of one state of a style; a class, so styles can share it.</summary>
    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() { return (GUIStyleState)MemberwiseClone(); }
    }

    public class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();

        public GUIStyle() { }
        /// <summary>A copy with copies of the states.</summary>
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
        }

        public static GUIStyle none { get { return new GUIStyle(); } }

        /// <summary>Height of the text at this width: lines (wrapped by an average glyph width) × line height.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int font = fontSize > 0 ? fontSize : 13;
            float lineH = Mathf.Round(font * 1.3f);
            string text = richText ? GuiRecorder.StripTags(content.text ?? "") : content.text ?? "";
            float perLine = width > 0f ? Math.Max(1f, width / (font * 0.55f)) : float.MaxValue;
            int lines = 0;
            foreach (string para in text.Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(para.Length / perLine)) : 1;
            return lines * lineH + 6f;
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    /// <summary>A width or height request for a layout control (kept, not used).</summary>
    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUIUtility
    {
        /// <summary>Non-zero while a text field has keyboard focus (GUI.FocusControl gives it).</summary>
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        /// <summary>When false, controls are noted as disabled and ignore clicks.</summary>
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) { GuiRecorder.Note("label", text, null, position); }

        public static bool Button(Rect position, string text, GUIStyle style) { return GuiRecorder.Button(text, position); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return GuiRecorder.Button(content.text, position); }

        public static void DrawTexture(Rect position, Texture image) { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return scrollPosition; }
        public static void EndScrollView() { }

        /// <summary>Names the next control, for FocusControl.</summary>
        public static void SetNextControlName(string name) { GuiRecorder.nextName = name; }
        /// <summary>Gives keyboard focus to the named control of this pass.</summary>
        public static void FocusControl(string name) { GuiRecorder.Focus(name); }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) { return new GUILayoutOption("width", w); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption("height", h); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GuiRecorder.Note("label", text, null, null); }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GuiRecorder.Button(text, null); }

        /// <summary>Returns the opposite value in the frame after a scripted click on it.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GuiRecorder.Toggle(value, text); }

        /// <summary>Each cell is noted as a control; a scripted click on a cell returns its index.</summary>
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) { return GuiRecorder.Cells("toolbar", selected, texts); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) { return GuiRecorder.Cells("grid", selected, texts); }

        /// <summary>Returns scripted text (cut to maxLength) in the frame after StandIn.Type.</summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GuiRecorder.Field(text, maxLength); }

        /// <summary>Returns a scripted value (clamped to the range) in the frame after StandIn.Slide.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GuiRecorder.Slider(value, leftValue, rightValue);
        }

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }

    public static class GUILayoutUtility
    {
        /// <summary>The rect of the last control: the given one for GUI calls, an empty one at 0,0 for layout calls.</summary>
        public static Rect GetLastRect() { return GuiRecorder.lastRect; }
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return GuiRecorder.lastRect = new Rect(0f, 0f, width, height);
        }
        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options)
        {
            return GuiRecorder.lastRect = new Rect(0f, 0f, minWidth, minHeight);
        }
    }
}
