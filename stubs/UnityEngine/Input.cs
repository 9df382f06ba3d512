// Stand-in for Unity's Input, KeyCode, Screen and Camera.
// Written for this mod's stand-in host; it is not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Unity's numbers of the keys the mod and the host use (mouse button n is Mouse0 + n).</summary>
    public enum KeyCode { None = 0, Return = 13, Escape = 27, KeypadEnter = 271, Mouse0 = 323, Mouse1 = 324 }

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

        /// <summary>The character a key types (text is typed with TypeText), or '\0'.</summary>
        internal static char CharOf(KeyCode k) => k == KeyCode.Return || k == KeyCode.KeypadEnter ? '\n' : '\0';
    }

    public static class Screen
    {
        /// <summary>Screen size in pixels; settable by the stand-in host.</summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Camera : Component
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
                    s_main = go.AddComponent<Camera>();
                    go.transform.position = new Vector3(0f, 100f, 0f);
                }
                return s_main;
            }
        }
        /// <summary>Stand-in: screen pixels per world unit of the top-down projection.</summary>
        private const float PixelsPerUnit = 10f;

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
