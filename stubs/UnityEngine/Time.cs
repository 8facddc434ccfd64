// Stand-in for Unity's Time: clocks advanced only by Frame.Step.
namespace UnityEngine
{
    public static class Time
    {
        private static float frameTime;
        private static float frameDelta;
        private static float fixedClock;
        private static double unscaledClock;
        private static bool inFixed;

        public static float time
        {
            get { return inFixed ? fixedClock : frameTime; }
        }

        public static double timeAsDouble
        {
            // This is the float time widened, so it keeps only float precision; Unity's
            // timeAsDouble runs on a double clock.
            get { return time; }
        }

        public static float deltaTime
        {
            get { return inFixed ? fixedDeltaTime : frameDelta; }
        }

        public static float unscaledTime
        {
            get { return (float)unscaledClock; }
        }

        public static float unscaledDeltaTime { get; private set; }

        /// <summary>
        /// This advances only once per frame, by the frame's delta; Unity reads the real clock, so
        /// its value also changes within a frame.
        /// </summary>
        public static float realtimeSinceStartup
        {
            get { return (float)unscaledClock; }
        }

        public static float fixedTime
        {
            get { return fixedClock; }
        }

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedUnscaledDeltaTime
        {
            get { return timeScale > 0f ? fixedDeltaTime / timeScale : fixedDeltaTime; }
        }

        private const float maximumDeltaTime = 1f / 3f;

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        internal static void BeginFrame(float dt)
        {
            if (dt < 0f)
            {
                dt = 0f;
            }
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledClock += dt;
            frameDelta = Mathf.Min(dt, maximumDeltaTime) * timeScale;
            frameTime += frameDelta;
        }

        internal static bool BeginFixedStep()
        {
            if (fixedDeltaTime <= 0f || fixedClock + fixedDeltaTime > frameTime + 1e-5f)
            {
                return false;
            }
            fixedClock += fixedDeltaTime;
            inFixed = true;
            return true;
        }

        internal static void EndFixedStep()
        {
            inFixed = false;
        }
    }
}
