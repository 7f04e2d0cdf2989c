// Stand-in for the Unity engine: Time, advanced by EngineLoop.Step (simulated, deterministic clock).
namespace UnityEngine
{
    public static class Time
    {
        private static float s_DeltaTime, s_UnscaledDeltaTime, s_FixedTime, s_Time, s_UnscaledTime;
        private static double s_Realtime;
        private static bool s_InFixed;
        private static float s_LevelLoadTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static int frameCount { get; private set; }
        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static float deltaTime => s_InFixed ? fixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        /// <summary>
        /// Gives the unsmoothed scaled frame delta, unlike Unity, which smooths it over recent
        /// frames.
        /// </summary>
        public static float smoothDeltaTime => s_DeltaTime;
        public static float fixedTime => s_FixedTime;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static double timeAsDouble => time;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float timeSinceLevelLoad => s_Time - s_LevelLoadTime;
        public static bool inFixedTimeStep => s_InFixed;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            s_UnscaledDeltaTime = dt;
            // dt is not clamped to maximumDeltaTime here, unlike Unity, which caps deltaTime at
            // that value.
            s_DeltaTime = dt * timeScale;
            s_UnscaledTime += dt;
            s_Realtime += dt;
            s_Time += s_DeltaTime;
        }
        internal static void BeginFixed(float fdt) { s_FixedTime += fdt; s_InFixed = true; }
        internal static void EndFixed() { s_InFixed = false; }
        internal static void LevelLoaded() { s_LevelLoadTime = s_Time; }
    }
}
