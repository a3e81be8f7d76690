// Stands in for the engine's LayerMask: a bit mask of layers; only the engine's built-in layer names are known.
namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] builtinLayers = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        int mask;

        public static implicit operator int(LayerMask mask) { return mask.mask; }

        public static int NameToLayer(string layerName)
        {
            return layerName == null ? -1 : System.Array.IndexOf(builtinLayers, layerName);
        }
    }
}
