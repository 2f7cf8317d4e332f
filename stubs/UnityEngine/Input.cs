// Stand-in for the Unity engine's input: keys and mouse as the player host's input script sets them,
// and the GUI events (mouse down/up, key down with typed characters) handed to OnGUI.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        static readonly List<Event> _events = new List<Event>();
        static int _resetFrame = -1;
        internal static Vector2 GuiMouse;

        public static Vector3 mousePosition { get { return new Vector3(GuiMouse.x, Screen.height - GuiMouse.y, 0f); } }

        static bool Live { get { return _resetFrame != Time.frameCount; } }

        public static bool GetKey(KeyCode k) { return Live && _held.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { return Live && _down.Contains(k); }

        /// <summary>Every key and button reads as released for the rest of this frame.</summary>
        public static void ResetInputAxes() { _resetFrame = Time.frameCount; }

        internal static void Reset()
        {
            _held.Clear(); _down.Clear(); _events.Clear();
            _resetFrame = -1;
            GuiMouse = Vector2.zero;
        }

        internal static List<Event> TakeGuiEvents()
        {
            var list = new List<Event>(_events);
            _events.Clear();
            return list;
        }

        internal static void EndFrame() { _down.Clear(); }

        internal static void KeyDown(KeyCode k, char c)
        {
            if (k != KeyCode.None && _held.Add(k)) _down.Add(k);
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2)
                _events.Add(new Event { type = EventType.MouseDown, button = k - KeyCode.Mouse0, mousePosition = GuiMouse });
            else
                _events.Add(new Event { type = EventType.KeyDown, keyCode = k, character = c, mousePosition = GuiMouse });
        }

        internal static void KeyUp(KeyCode k)
        {
            _held.Remove(k);
            if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2)
                _events.Add(new Event { type = EventType.MouseUp, button = k - KeyCode.Mouse0, mousePosition = GuiMouse });
            else
                _events.Add(new Event { type = EventType.KeyUp, keyCode = k, mousePosition = GuiMouse });
        }

        internal static void MouseMove(float x, float y)
        {
            var to = new Vector2(x, y);
            if (to == GuiMouse) return;
            GuiMouse = to;
            _events.Add(new Event { type = _held.Contains(KeyCode.Mouse0) ? EventType.MouseDrag : EventType.MouseMove, mousePosition = to });
        }
    }

    public static partial class StandIn
    {
        public static void KeyDown(KeyCode k, char c = '\0') { Input.KeyDown(k, c); }
        public static void KeyUp(KeyCode k) { Input.KeyUp(k); }
        public static void MouseMove(float x, float y) { Input.MouseMove(x, y); }
    }
}
