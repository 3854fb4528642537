// Stand-in for UnityEngine.Time, written for this project. The stand-in loop (Engine) sets it.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        static float frameTime;

        /// <summary>A new scene's clocks start at zero; the frame count runs on, as input state is stamped with it.</summary>
        internal static void Reset()
        {
            time = deltaTime = fixedTime = unscaledTime = unscaledDeltaTime = frameTime = 0f;
            fixedDeltaTime = 0.02f;
            timeScale = 1f;
        }

        internal static void BeginFrame(float realDelta)
        {
            frameCount++;
            unscaledDeltaTime = realDelta;
            unscaledTime += realDelta;
            deltaTime = realDelta * timeScale;
            frameTime += deltaTime;
            time = frameTime;
        }

        /// <summary>Inside FixedUpdate, time reads as fixedTime and deltaTime as the fixed step.</summary>
        internal static void BeginFixedStep()
        {
            fixedTime += fixedDeltaTime;
            time = fixedTime;
            deltaTime = fixedDeltaTime;
        }

        internal static void EndFixedStep(float frameDelta)
        {
            time = frameTime;
            deltaTime = frameDelta;
        }
    }
}
