// Stands in for the engine's TextMesh: text shown in the 3D world; the dump prints its text.
namespace UnityEngine
{
    public class TextMesh : Component
    {
        public string text { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
    }
}
