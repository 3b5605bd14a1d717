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
        public static int touchCount => s_Touches.Count;

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        /// <summary>
        /// An axis name that was never set gives 0 in this stub, whereas Unity throws an
        /// ArgumentException for an axis that is not set up in the Input Manager.
        /// </summary>
        public static float GetAxis(string axisName) => s_Axes.TryGetValue(axisName, out var v) ? v : 0f;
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
        public static void SimulateAxis(string axisName, float value) => s_Axes[axisName] = value;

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
        public Vector2 position { get; }
        public TouchPhase phase { get; }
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
