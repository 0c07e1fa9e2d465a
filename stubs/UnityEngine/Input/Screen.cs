// Stand-in for UnityEngine's Screen (host engine, not rebuilt): the window size, which the host's part sets.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
