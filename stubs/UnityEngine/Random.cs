// Stands in for the engine's Random: float ranges include the maximum, int ranges exclude it.
namespace UnityEngine
{
    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static float Range(float min, float max)
        {
            lock (random) return min + (float)random.NextDouble() * (max - min);
        }

        public static int Range(int min, int max)
        {
            if (max <= min) return min;
            lock (random) return random.Next(min, max);
        }
    }
}
