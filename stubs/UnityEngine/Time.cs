// Stands in for the engine's Time: game time advances 0.02 s a frame.
namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get { return Player.Frame; } }
        public static float time { get { return Player.time; } }
        public static float timeSinceLevelLoad { get { return Player.time - Player.levelLoadTime; } }
    }
}
