// Stand-in for UnityEngine.AssetBundle, its manifest, requests and assets: a bundle is a UTF-8 JSON object {"assetName": "text", ...}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string> _assets;
        private readonly List<Object> _loaded = new List<Object>();

        private AssetBundle(Dictionary<string, string> assets)
        {
            // Asset names match without regard to case, as in Unity.
            _assets = new Dictionary<string, string>(assets, StringComparer.OrdinalIgnoreCase);
        }

        // Null when the data is not a bundle.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                return new AssetBundle(JsonSerializer.Deserialize<Dictionary<string, string>>(binary));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null;
        }

        // The named asset as T: the manifest, a blank AudioClip, a blank prefab or the text as TextAsset;
        // null when the bundle lacks it or it is not a T.
        public T LoadAsset<T>(string name) where T : Object
        {
            string text;
            if (!_assets.TryGetValue(name, out text))
            {
                return null;
            }
            Object asset;
            if (typeof(T) == typeof(AssetBundleManifest))
            {
                asset = new AssetBundleManifest(text);
            }
            else if (typeof(T) == typeof(AudioClip))
            {
                asset = new AudioClip();
            }
            else if (typeof(T) == typeof(GameObject))
            {
                // A blank prefab: a template kept out of the scene, as Engine.RegisterPrefab makes them.
                GameObject prefab = new GameObject(name) { m_Template = true };
                Engine.s_Objects.Remove(prefab);
                asset = prefab;
            }
            else
            {
                asset = new TextAsset(text);
            }
            asset.name = name;
            _loaded.Add(asset);
            return asset as T;
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            return new AssetBundleRequest(LoadAsset<T>(name));
        }

        // true also destroys every asset loaded from the bundle.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in _loaded)
                {
                    DestroyImmediate(asset);
                }
            }
            DestroyImmediate(this);
        }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; private set; }

        internal AssetBundleRequest(Object asset)
        {
            this.asset = asset;
        }
    }

    // Parsed from lines "bundleName hash".
    public class AssetBundleManifest : Object
    {
        private readonly List<string> _names = new List<string>();
        private readonly Dictionary<string, Hash128> _hashes = new Dictionary<string, Hash128>();

        internal AssetBundleManifest(string text)
        {
            foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                _names.Add(parts[0]);
                _hashes[parts[0]] = Hash128.Parse(parts[1]);
            }
        }

        public string[] GetAllAssetBundles()
        {
            return _names.ToArray();
        }

        // A zero hash for a bundle the manifest does not list.
        public Hash128 GetAssetBundleHash(string assetBundleName)
        {
            Hash128 hash;
            _hashes.TryGetValue(assetBundleName, out hash);
            return hash;
        }
    }

    public struct Hash128
    {
        private ulong _high;
        private ulong _low;

        // From 32 hex digits (shorter input is padded with zeros).
        public static Hash128 Parse(string hashString)
        {
            string hex = hashString.PadRight(32, '0');
            return new Hash128
            {
                _high = ulong.Parse(hex.Substring(0, 16), NumberStyles.HexNumber),
                _low = ulong.Parse(hex.Substring(16, 16), NumberStyles.HexNumber)
            };
        }
    }

    public class TextAsset : Object
    {
        public string text { get; private set; }

        public TextAsset(string text)
        {
            this.text = text;
        }
    }

    // A blank clip: no sound is played here.
    public class AudioClip : Object
    {
    }
}
