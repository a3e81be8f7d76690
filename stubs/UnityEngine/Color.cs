// Stands in for the engine's Color: red, green, blue and alpha from 0 to 1.
namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color blue { get { return new Color(0f, 0f, 1f); } }
        public static Color green { get { return new Color(0f, 1f, 0f); } }
        public static Color magenta { get { return new Color(1f, 0f, 1f); } }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        /// <summary>
        /// Pure (1, 1, 0) here, while Unity's Color.yellow is (1, 0.92, 0.016, 1).
        /// </summary>
        public static Color yellow { get { return new Color(1f, 1f, 0f); } }
    }
}
