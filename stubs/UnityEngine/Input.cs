// Stand-in for the Unity engine's legacy input, key codes and cursor (UnityEngine.dll); not the real engine.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32, PageUp = 280, PageDown, F6 = 287, F9 = 290,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift, LeftControl = 306, LeftAlt = 308, Mouse0 = 323, Mouse1, Mouse2,
    }

    // State is set by the host or a test (SetKey, SetAxis, mousePosition, mouseScrollDelta); press/release edges last one frame.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new(), s_down = new(), s_up = new();
        static readonly Dictionary<string, float> s_axes = new();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed && s_held.Add(key)) s_down.Add(key);
            else if (!pressed && s_held.Remove(key)) s_up.Add(key);
        }
        public static void SetAxis(string axisName, float value) => s_axes[axisName] = value;
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis that was never set gives 0 here, or the scaled scroll delta for "Mouse
        /// ScrollWheel"; Unity throws an ArgumentException for an axis not set up in its input
        /// manager.
        /// </summary>
        public static float GetAxis(string axisName) => s_axes.TryGetValue(axisName, out var v) ? v : axisName == "Mouse ScrollWheel" ? mouseScrollDelta.y * 0.1f : 0f;
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
        internal static void EndFrame() { s_down.Clear(); s_up.Clear(); mouseScrollDelta = Vector2.zero; }
        internal static void ResetState() { EndFrame(); s_held.Clear(); s_axes.Clear(); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
