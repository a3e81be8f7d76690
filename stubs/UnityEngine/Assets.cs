// Stands in for the engine's plain assets the scripts hold: Material, Shader, TextAsset, AudioClip.
namespace UnityEngine
{
    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; set; }
        public Color color { get; set; }
    }

    public class Shader : Object { }

    public class TextAsset : Object { }

    public class AudioClip : Object { }
}
