// Stands in for the engine's Screen: a fixed full HD window.
namespace UnityEngine
{
    public static class Screen
    {
        public static bool fullScreen { get; set; }
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }
}
