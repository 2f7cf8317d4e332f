// Stand-in for the Unity engine's immediate-mode GUI (IMGUI), written from the game's callers. Nothing is
// drawn: labels, fields and textures of the last Repaint are recorded for the player host's `screen` command;
// text fields own keyboard focus and take typed characters.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerRight }
    public enum FontStyle { Normal, Bold }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        public KeyCode keyCode;
        public char character;
        public void Use() { type = EventType.Used; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            padding = Copy(other.padding); margin = Copy(other.margin); border = Copy(other.border);
        }

        static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { textColor = s.textColor, background = s.background }; }
        static RectOffset Copy(RectOffset o) { return new RectOffset(o.left, o.right, o.top, o.bottom); }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle textField = new GUIStyle();
        public GUIStyle textArea = new GUIStyle { wordWrap = true };
    }

    public static class GUI
    {
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static int depth;
        public static bool enabled = true;
        public static GUISkin skin { get; private set; } = new GUISkin();

        static readonly List<string> _drawn = new List<string>();
        static int _owner, _control;
        static string _nextName, _focusName, _focusKey, _pendingFocus;

        internal static void Reset()
        {
            color = backgroundColor = contentColor = Color.white;
            depth = 0;
            enabled = true;
            skin = new GUISkin();
            _drawn.Clear();
            _focusName = _focusKey = _pendingFocus = _nextName = null;
        }

        internal static void BeginRepaint() { _drawn.Clear(); }
        internal static void BeginBehaviour(int owner) { _owner = owner; _control = 0; _nextName = null; enabled = true; }
        internal static IReadOnlyList<string> Drawn { get { return _drawn; } }

        static bool Painting { get { return Event.current != null && Event.current.type == EventType.Repaint; } }

        static void Record(string kind, Rect r, string text)
        {
            if (!Painting) return;
            _drawn.Add(kind + " " + F(r.x) + "," + F(r.y) + "," + F(r.width) + "," + F(r.height) + " " + (text ?? "").Replace("\n", "\\n"));
        }

        static string F(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        public static void Label(Rect position, string text, GUIStyle style) { Record("label", position, text); }

        /// <summary>Solid 1x1 fills are not recorded; pictures are.</summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            if (image == null || (image.width <= 1 && image.height <= 1)) return;
            Record("texture", position, string.IsNullOrEmpty(image.name) ? image.width + "x" + image.height : image.name);
        }

        public static void SetNextControlName(string name) { _nextName = name; }
        public static void FocusControl(string name) { _pendingFocus = name; _focusName = null; _focusKey = null; }

        public static string TextField(Rect position, string text, GUIStyle style) { return DoText(position, text, false); }
        public static string TextArea(Rect position, string text, GUIStyle style) { return DoText(position, text, true); }

        static string DoText(Rect r, string text, bool multiline)
        {
            text = text ?? "";
            string key = _owner + ":" + (_control++);
            string name = _nextName;
            _nextName = null;
            if (name != null && name == _pendingFocus) { _pendingFocus = null; _focusKey = key; _focusName = name; }
            Record("field", r, text);
            Event e = Event.current;
            if (e == null || !enabled) return text;
            bool focused = _focusKey == key;
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (r.Contains(e.mousePosition)) { _focusKey = key; _focusName = name ?? ""; e.Use(); }
                else if (focused) { _focusKey = null; _focusName = null; }
            }
            else if (e.type == EventType.KeyDown && focused)
            {
                // Editing happens only at the end of the text: Backspace drops the last character
                // and typed characters are appended. Unity's text fields edit at a cursor that
                // clicks and arrow keys can move.
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.character == '\n')
                {
                    if (multiline) { text += "\n"; e.Use(); }
                }
                else if (e.character != '\0' && !char.IsControl(e.character)) { text += e.character; e.Use(); }
            }
            return text;
        }
    }

    public static partial class StandIn
    {
        /// <summary>What the last Repaint drew: one line per label, field and picture, "kind x,y,w,h text".</summary>
        public static IReadOnlyList<string> ScreenLines() { return GUI.Drawn; }
    }
}
