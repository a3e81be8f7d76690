// Stands in for the engine's Sprite: a part of a texture, named after it.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            Sprite sprite = new Sprite { texture = texture, rect = rect, pivot = pivot };
            sprite.name = texture == null ? "" : texture.name;
            return sprite;
        }
    }
}
