// Stand-in of the Unity engine: Resources.Load over the prefabs registered by the Player and the blank art under Resources/ beside the program.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        /// <summary>
        /// A prefab registered under path (the template GameObject, or its component of systemTypeInstance);
        /// else the file Resources/path.* (blank art) beside the program as a blank Sprite or Texture2D; null
        /// when there is none. The same object is returned for the same path and type.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance)
        {
            GameObject prefab;
            if (Engine.s_Prefabs.TryGetValue(path, out prefab))
                return systemTypeInstance.IsAssignableFrom(typeof(GameObject)) ? prefab : prefab.GetComponent(systemTypeInstance);
            string key = path + "|" + systemTypeInstance.FullName;
            Object asset;
            if (s_Cache.TryGetValue(key, out asset))
                return asset;
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path));
            string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(path) + ".*") : new string[0];
            if (files.Length == 0)
                return null;
            if (systemTypeInstance == typeof(Sprite))
                asset = new Sprite();
            else if (systemTypeInstance.IsAssignableFrom(typeof(Texture2D)))
                asset = new Texture2D();
            else
                return null;
            asset.name = Path.GetFileName(path);
            s_Cache[key] = asset;
            return asset;
        }
    }
}
