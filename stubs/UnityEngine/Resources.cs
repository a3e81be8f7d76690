// Stands in for the engine's Resources: the game's resource files are not here, so a load gives a blank object
// of the asked type named after the path (the same one for the same path).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

        public static T Load<T>(string path) where T : Object
        {
            if (!loaded.TryGetValue((path, typeof(T)), out Object o)) {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = path.Substring(path.LastIndexOf('/') + 1);
                loaded[(path, typeof(T))] = o;
            }
            return (T)o;
        }
    }
}
