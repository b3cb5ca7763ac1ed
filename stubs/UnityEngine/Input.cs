// Stand-in for the Unity engine's input, screen, cursor and saved preferences. The host or a test
// sets the input for the next frame (PressKey, ClickMouse, SetAxis, mousePosition); they are
// cleared when EngineLoop.Step ends, except the mouse position.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, E = 101, F = 102, G = 103, R = 114, Delete = 127,
        Insert = 277, Home = 278, End = 279, F1 = 282, F2 = 283, F3 = 284, F4 = 285,
        RightShift = 303, LeftShift = 304,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<int> s_mouseDown = new HashSet<int>();
        private static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();

        /// <summary>In screen pixels, y up from the bottom edge.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButtonDown(int button) => s_mouseDown.Contains(button);
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out float v) ? v : 0f;

        /// <summary>Stand-in only: the key goes down in the next frame.</summary>
        public static void PressKey(KeyCode key) { s_down.Add(key); }

        /// <summary>Stand-in only: the button goes down at this screen point in the next frame.</summary>
        public static void ClickMouse(int button, Vector3 position)
        {
            mousePosition = position;
            s_mouseDown.Add(button);
        }

        /// <summary>Stand-in only: an axis value for the next frame, e.g. "Mouse ScrollWheel".</summary>
        public static void SetAxis(string axisName, float value) { s_axes[axisName] = value; }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_mouseDown.Clear();
            s_axes.Clear();
        }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    /// <summary>Preferences kept in memory for the run.</summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => s_strings.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetString(string key, string value) { s_strings[key] = value; }
        public static void DeleteKey(string key) { s_strings.Remove(key); }
    }
}
