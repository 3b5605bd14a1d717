// Stand-in for UnityEngine.Time (Unity engine): frame time that the frame loop advances by a fixed 1/60 s per frame.
namespace UnityEngine
{
    public static partial class Time
    {
        internal const float FrameSeconds = 1f / 60f;

        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static double s_Realtime;
        internal static double s_FixedTime;
        internal static float s_DeltaTime;
        internal static float s_UnscaledDeltaTime;
        internal static bool s_InFixedStep;
        private static float s_TimeScale = 1f;

        public static float time => (float)(s_InFixedStep ? s_FixedTime : s_Time);
        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        /// <summary>
        /// Defaults to 1/60 s here, where Unity defaults to 0.02 s.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = FrameSeconds;
        public static int frameCount { get; internal set; }

        public static float timeScale
        {
            get => s_TimeScale;
            set => s_TimeScale = value < 0f ? 0f : value;
        }

        internal static void Reset()
        {
            s_Time = s_UnscaledTime = s_Realtime = s_FixedTime = 0;
            s_DeltaTime = s_UnscaledDeltaTime = 0f;
            s_InFixedStep = false;
            s_TimeScale = 1f;
            fixedDeltaTime = FrameSeconds;
            frameCount = 0;
        }

        /// <summary>
        /// Every frame adds exactly 1/60 s, so deltaTime and realtimeSinceStartup follow the frame
        /// count, unlike Unity, which measures elapsed wall-clock time.
        /// </summary>
        internal static void Advance()
        {
            frameCount++;
            s_UnscaledDeltaTime = FrameSeconds;
            s_DeltaTime = FrameSeconds * s_TimeScale;
            s_Time += s_DeltaTime;
            s_UnscaledTime += FrameSeconds;
            s_Realtime += FrameSeconds;
        }
    }
}
