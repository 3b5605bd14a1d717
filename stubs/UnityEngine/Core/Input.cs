// Stand-in for UnityEngine.Input (Unity engine): no device; holds key/mouse/touch state that tests set with Simulate*.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> s_Axes = new Dictionary<string, float>();
        private static readonly List<Touch> s_Touches = new List<Touch>();

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        public static bool anyKey => s_Held.Count > 0;
        public static bool anyKeyDown => s_Down.Count > 0;
        public static int touchCount => s_Touches.Count;
        public static Touch[] touches => s_Touches.ToArray();
        public static bool touchSupported => false;
        public static bool mousePresent => true;
        public static string inputString { get; private set; } = "";

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static float GetAxis(string axisName) => s_Axes.TryGetValue(axisName, out var v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static Touch GetTouch(int index) => s_Touches[index];

        // Presses (down = true) or releases a key or mouse button (KeyCode.Mouse0..); edges last until the end of the next frame.
        public static void SimulateKey(KeyCode key, bool down)
        {
            if (down)
            {
                if (s_Held.Add(key))
                {
                    s_Down.Add(key);
                }
            }
            else if (s_Held.Remove(key))
            {
                s_Up.Add(key);
            }
        }

        public static void SimulateMousePosition(Vector3 position) => mousePosition = position;
        public static void SimulateScroll(Vector2 delta) => mouseScrollDelta = delta;
        public static void SimulateAxis(string axisName, float value) => s_Axes[axisName] = value;
        public static void SimulateTouch(Touch touch) => s_Touches.Add(touch);

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_Touches.Clear();
            mouseScrollDelta = new Vector2(0f, 0f);
        }

        internal static void Reset()
        {
            EndFrame();
            s_Held.Clear();
            s_Axes.Clear();
            mousePosition = new Vector3(0f, 0f, 0f);
        }
    }

    public partial struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
        public TouchPhase phase { get; set; }
        public int tapCount { get; set; }
    }

    public enum TouchPhase
    {
        Began,
        Moved,
        Stationary,
        Ended,
        Canceled
    }
}
