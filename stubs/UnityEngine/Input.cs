// Stand-in for Unity's Input, KeyCode, Screen and Camera.
// Written for this mod's stand-in host; it is not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Unity's key numbers (ASCII-based for the typing keys).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Minus = 45, Period = 46,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    [System.Flags]
    public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_prev = new HashSet<KeyCode>(),
            s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static readonly List<char> s_typed = new List<char>();
        internal static readonly List<(KeyCode key, bool down)> s_changes = new List<(KeyCode, bool)>();

        /// <summary>Mouse position in pixels, y counted from the bottom of the screen (as Unity).</summary>
        public static Vector3 mousePosition { get; private set; }
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => s_up.Contains(KeyCode.Mouse0 + button);

        // ---- stand-in only: the host sets the state before a frame ----
        public static void SetMousePosition(Vector2 position) => mousePosition = new Vector3(position.x, position.y, 0f);
        public static void SetMouseButton(int button, bool pressed) => SetKey(KeyCode.Mouse0 + button, pressed);
        public static void SetKey(KeyCode key, bool pressed) { if (pressed) s_held.Add(key); else s_held.Remove(key); }
        /// <summary>Text typed before the next frame; it reaches the focused UI element as key events.</summary>
        public static void TypeText(string text) => s_typed.AddRange(text);

        internal static EventModifiers Modifiers =>
            (GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0)
            | (GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0)
            | (GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0);

        /// <summary>Down/Up hold for the one frame in which the state changed.</summary>
        internal static void BeginFrame()
        {
            s_down.Clear(); s_up.Clear(); s_changes.Clear();
            foreach (var k in s_held) if (!s_prev.Contains(k)) { s_down.Add(k); s_changes.Add((k, true)); }
            foreach (var k in s_prev) if (!s_held.Contains(k)) { s_up.Add(k); s_changes.Add((k, false)); }
            s_prev.Clear(); s_prev.UnionWith(s_held);
        }

        internal static void Reset()
        {
            s_held.Clear(); s_prev.Clear(); s_down.Clear(); s_up.Clear(); s_typed.Clear(); s_changes.Clear();
            mousePosition = default;
        }

        /// <summary>The character a key types (letters upper-cased while Shift is held), or '\0'.</summary>
        internal static char CharOf(KeyCode k)
        {
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return (char)('0' + (k - KeyCode.Alpha0));
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            if (k >= KeyCode.A && k <= KeyCode.Z) return (char)(((Modifiers & EventModifiers.Shift) != 0 ? 'A' : 'a') + (k - KeyCode.A));
            switch (k)
            {
                case KeyCode.Space: return ' ';
                case KeyCode.Minus: return '-';
                case KeyCode.Period: return '.';
                case KeyCode.Return: case KeyCode.KeypadEnter: return '\n';
                case KeyCode.Backspace: return '\b';
                case KeyCode.Tab: return '\t';
                default: return '\0';
            }
        }
    }

    public static class Screen
    {
        /// <summary>Screen size in pixels; settable by the stand-in host.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Camera : Behaviour
    {
        internal static Camera s_main;
        /// <summary>The one camera, looking straight down (from +Y) at the world.</summary>
        public static Camera main
        {
            get
            {
                if (s_main == null || s_main.m_destroyed)
                {
                    var go = new GameObject("Main Camera");
                    Object.DontDestroyOnLoad(go);
                    s_main = go.AddComponent<Camera>();
                    go.transform.position = new Vector3(0f, 100f, 0f);
                }
                return s_main;
            }
        }
        /// <summary>Stand-in: screen pixels per world unit of the top-down projection.</summary>
        public float PixelsPerUnit = 10f;

        /// <summary>Top-down projection: x and z map to the screen (y from the bottom) around the screen
        /// centre; z of the result is the depth below the camera (positive in front).</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 cam = transform.position;
            return new Vector3((p.x - cam.x) * PixelsPerUnit + Screen.width / 2f,
                (p.z - cam.z) * PixelsPerUnit + Screen.height / 2f, cam.y - p.y);
        }
    }
}
