// Stands in for the engine's Screen: the player window, full HD unless the start sets another size.
namespace UnityEngine
{
    public static class Screen
    {
        public static bool fullScreen { get; set; }
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }
}
