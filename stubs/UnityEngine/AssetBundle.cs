// Stands in for the engine's AssetBundle. A stand-in bundle is plain text naming the scene(s) inside, one a line.
// As in the engine, a bundle whose scenes are already in a loaded bundle cannot be loaded (an error is logged and
// there is no bundle), and Unload lets the same scenes be loaded again and leaves the bundle equal to null.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = new List<AssetBundle>();

        string[] scenes;

        internal static AssetBundle LoadFromBytes(byte[] bytes)
        {
            string[] names = Encoding.UTF8.GetString(bytes).Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (names.Length == 0 || loaded.Any(b => b.scenes.Intersect(names).Any())) {
                Debug.Log("Error: the AssetBundle can't be loaded because another AssetBundle with the same files is already loaded, or it is empty.");
                return null;
            }
            AssetBundle bundle = new AssetBundle { scenes = names };
            bundle.name = string.Join(",", names);
            loaded.Add(bundle);
            return bundle;
        }

        // The bundles loaded and not unloaded: the scene manager opens the scenes they name.
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
        {
            return loaded.ToArray();
        }

        public string[] GetAllScenePaths()
        {
            return (string[])scenes.Clone();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(this);
            m_Destroyed = true;
        }
    }
}
