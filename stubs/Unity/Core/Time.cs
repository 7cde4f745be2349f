// Stand-in for UnityEngine's Time (the engine is not available here): advanced by EngineLoop.RunFrame.
namespace UnityEngine
{
    public static class Time
    {
        static float s_FrameDeltaTime;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedUnscaledTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float smoothDeltaTime => deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static double timeAsDouble => time;
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float timeSinceLevelLoad => time;
        public static bool inFixedTimeStep { get; private set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            deltaTime = System.Math.Min(dt, maximumDeltaTime) * timeScale;
            time += deltaTime;
            s_FrameDeltaTime = deltaTime;
        }

        internal static void BeginFixedStep()
        {
            inFixedTimeStep = true;
            fixedTime += fixedDeltaTime;
            fixedUnscaledTime += fixedDeltaTime;
            deltaTime = fixedDeltaTime;
        }

        internal static void EndFixedStep(float frameDelta)
        {
            inFixedTimeStep = false;
            deltaTime = frameDelta;
        }
    }
}
