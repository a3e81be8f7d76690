// Stands in for the engine's Vector2.
namespace UnityEngine
{
    /// <summary>
    /// Only x, y, up and ToString here; Unity's Vector2 has many more members.
    /// </summary>
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 up { get { return new Vector2(0f, 1f); } }

        public override string ToString() { return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", x, y); }
    }
}
