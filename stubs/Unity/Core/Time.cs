// Stand-in for UnityEngine's Time (the engine is not available here): advanced by EngineLoop.RunFrame.
namespace UnityEngine
{
    public static class Time
    {
        const float MaximumDeltaTime = 0.3333333f;

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // deltaTime is the capped real delta here; Unity also multiplies it by Time.timeScale.
            deltaTime = System.Math.Min(dt, MaximumDeltaTime);
            time += deltaTime;
        }

        internal static void BeginFixedStep() { deltaTime = fixedDeltaTime; }

        internal static void EndFixedStep(float frameDelta) { deltaTime = frameDelta; }
    }
}
