// Stand-in for UnityEngine's Time (host engine, not rebuilt): the clock that Host.Step advances.
namespace UnityEngine
{
    public static class Time
    {
        private static float scale = 1f;

        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * scale;
            time += deltaTime;
            // This is overwritten with each step's dt, unlike Unity, where it keeps the value it
            // was set to.
            fixedDeltaTime = dt;
            frameCount++;
        }
    }
}
