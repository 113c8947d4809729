// Stand-in for UnityEngine.Application (folders, network state) and UnityEngine.PlayerPrefs (kept in the persistent folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace UnityEngine
{
    public static class Application
    {
        // PERSISTENT_DATA_PATH, else ./PersistentData; created when missing.
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                path = Path.GetFullPath(string.IsNullOrEmpty(path) ? "PersistentData" : path);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(AppContext.BaseDirectory, "StreamingAssets"); }
        }

        // Reachable while any network interface (loopback included) is not down.
        public static NetworkReachability internetReachability
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus != OperationalStatus.Down)
                    ? NetworkReachability.ReachableViaLocalAreaNetwork : NetworkReachability.NotReachable;
            }
        }
    }

    /// <summary>
    /// Unity's enum also has ReachableViaCarrierDataNetwork between these two, so
    /// ReachableViaLocalAreaNetwork is 1 here but 2 in Unity.
    /// </summary>
    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaLocalAreaNetwork
    }

    // Values live in memory until Save writes PlayerPrefs.json; reloaded when the persistent folder changes.
    public static class PlayerPrefs
    {
        private static string _file;
        private static Dictionary<string, string> _prefs;

        private static Dictionary<string, string> Prefs
        {
            get
            {
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (file != _file)
                {
                    _file = file;
                    _prefs = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                        : new Dictionary<string, string>();
                }
                return _prefs;
            }
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            string value;
            int result;
            return Prefs.TryGetValue(key, out value) && int.TryParse(value, out result) ? result : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            Prefs[key] = value.ToString();
        }

        public static string GetString(string key, string defaultValue = "")
        {
            string value;
            return Prefs.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Prefs[key] = value;
        }

        /// <summary>
        /// Only this call writes the file. Unity also saves preferences when the application quits,
        /// so values set without Save are lost here when the process ends.
        /// </summary>
        public static void Save()
        {
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"), JsonSerializer.Serialize(Prefs));
        }
    }
}
