// Stand-in for UnityEngine.Time (Unity engine API): the engine clock, advanced by EngineLoop one fixed frame at a time.
using System.Diagnostics;

namespace UnityEngine
{
    public class Time
    {
        internal const float FrameDuration = 1f / 60f;

        internal static double s_Time;
        internal static double s_UnscaledTime;
        internal static float s_DeltaTime = FrameDuration;
        internal static float s_UnscaledDeltaTime = FrameDuration;
        internal static float s_SmoothDeltaTime = FrameDuration;
        internal static float s_TimeScale = 1f;
        internal static float s_FixedDeltaTime = 0.02f;
        internal static double s_LevelLoadTime;
        internal static int s_FrameCount;
        private static readonly Stopwatch s_Stopwatch = Stopwatch.StartNew();

        public static float time { get { return (float)s_Time; } }
        public static double timeAsDouble { get { return s_Time; } }
        public static float deltaTime { get { return s_DeltaTime; } }
        public static float unscaledTime { get { return (float)s_UnscaledTime; } }
        public static double unscaledTimeAsDouble { get { return s_UnscaledTime; } }
        public static float unscaledDeltaTime { get { return s_UnscaledDeltaTime; } }
        public static float smoothDeltaTime { get { return s_SmoothDeltaTime; } }
        /// <summary>
        /// Unlike Unity, where fixedTime advances in fixedDeltaTime steps, this returns the frame
        /// clock, and fixedDeltaTime never drives it.
        /// </summary>
        public static float fixedTime { get { return (float)s_Time; } }
        public static float fixedUnscaledTime { get { return (float)s_UnscaledTime; } }
        public static float timeSinceLevelLoad { get { return (float)(s_Time - s_LevelLoadTime); } }
        public static int frameCount { get { return s_FrameCount; } }
        public static float realtimeSinceStartup { get { return (float)s_Stopwatch.Elapsed.TotalSeconds; } }
        public static double realtimeSinceStartupAsDouble { get { return s_Stopwatch.Elapsed.TotalSeconds; } }

        public static float fixedDeltaTime
        {
            get { return s_FixedDeltaTime; }
            set { s_FixedDeltaTime = value > 0.0001f ? value : 0.0001f; }
        }

        public static float timeScale
        {
            get { return s_TimeScale; }
            set
            {
                if (value < 0f || float.IsNaN(value))
                {
                    Debug.LogError("Time.timeScale is out of range. The value must be between 0.0 and 100.");
                    return;
                }
                s_TimeScale = value > 100f ? 100f : value;
            }
        }

        internal static void AdvanceFrame()
        {
            // Each frame counts exactly 1/60 s here, where Unity measures real frame time. With
            // timeScale 0.5, deltaTime is about 0.00833 s.
            s_UnscaledDeltaTime = FrameDuration;
            s_UnscaledTime += FrameDuration;
            s_DeltaTime = FrameDuration * s_TimeScale;
            s_Time += s_DeltaTime;
            s_SmoothDeltaTime = s_SmoothDeltaTime + (s_DeltaTime - s_SmoothDeltaTime) * 0.2f;
        }

        internal static void MarkLevelLoaded()
        {
            s_LevelLoadTime = s_Time;
        }

        internal static void ResetClock()
        {
            s_Time = 0;
            s_UnscaledTime = 0;
            s_TimeScale = 1f;
            s_DeltaTime = FrameDuration;
            s_UnscaledDeltaTime = FrameDuration;
            s_SmoothDeltaTime = FrameDuration;
            s_FixedDeltaTime = 0.02f;
            s_LevelLoadTime = 0;
            s_FrameCount = 0;
        }
    }
}
