// Stand-in for UnityEngine.Screen and UnityEngine.Cursor (Unity engine): no display; hold the values the code sets and reads.
namespace UnityEngine
{
    public static partial class Screen
    {
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
        // As the player does, the full-screen mode is kept in PlayerPrefs, so it holds across a restart.
        private const string FullscreenModeKey = "Screenmanager Fullscreen mode";
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = !value ? FullScreenMode.Windowed : fullScreenMode == FullScreenMode.Windowed ? FullScreenMode.FullScreenWindow : fullScreenMode;
        }
        public static FullScreenMode fullScreenMode
        {
            get => (FullScreenMode)PlayerPrefs.GetInt(FullscreenModeKey, (int)FullScreenMode.FullScreenWindow);
            set => PlayerPrefs.SetInt(FullscreenModeKey, (int)value);
        }
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public static partial class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
    }
}
