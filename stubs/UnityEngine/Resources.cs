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

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        /// <summary>
        /// A prefab registered under path (the template GameObject, or its component of systemTypeInstance);
        /// else the file Resources/path.* beside the program as a blank Texture2D or Sprite (PNG size
        /// read from its header) or a TextAsset with its text; null when there is none. The same object
        /// is returned for the same path and type.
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
            string file = files[0];
            bool image = file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase);
            if (systemTypeInstance == typeof(Sprite))
                asset = image ? new Sprite(ReadTexture(file)) : null;
            else if (systemTypeInstance.IsAssignableFrom(typeof(Texture2D)) && image)
                asset = ReadTexture(file);
            else if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)) && !image)
                asset = new TextAsset(File.ReadAllText(file));
            if (asset == null)
                return null;
            asset.name = Path.GetFileName(path);
            s_Cache[key] = asset;
            return asset;
        }

        static Texture2D ReadTexture(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            bool png = b.Length >= 24 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
            return png ? new Texture2D(b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]) : new Texture2D(0, 0);
        }
    }
}
