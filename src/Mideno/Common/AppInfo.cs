using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using LitJson;
using UnityEngine;

namespace Mideno.Common
{
    /// <summary>
    /// The remote version config, version.json on the resource server. Type "1" offers the update
    /// without the button that skips it.
    /// </summary>
    public class VerCfg
    {
        public string verName;
        public string type;
    }

    /// <summary>
    /// The local version and what the resource server offers: its version config and the MD5 of
    /// its Assembly-CSharp.dll (in Assembly-CSharp.dll.md5).
    /// </summary>
    public class AppInfo
    {
        private const string RemoteCfgName = "version.json";

        public static AppInfo Instance { get; private set; }
        public static string RemoteDllMD5Hash { get; private set; }
        // The DLL in use is the one loaded at start: an installed update if present, else the shipped one.
        private static string _localDllMD5Hash;

        public string versionName;
        public VerCfg remoteVerCfg;

        public string RemoteResUrl
        {
            get { return ChannelInfo.INSTANCE.resUrl; }
        }

        public static void Init()
        {
            Instance = new AppInfo();
            RemoteDllMD5Hash = null;
            string path = AssetBundleManager.persistentPath + "ver";
            if (!File.Exists(path))
            {
                path = AssetBundleManager.streamingPath + "ver";
            }
            Instance.versionName = File.ReadAllText(path).Trim();
            path = File.Exists(AssetBundleManager.dllPath) ? AssetBundleManager.dllPath : typeof(AppInfo).Assembly.Location;
            _localDllMD5Hash = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path)));
        }

        public static void SaveLocalVer(string path, string ver)
        {
            Directory.CreateDirectory(path);
            File.WriteAllText(path + "ver", ver);
        }

        public void GetRemoteConfig(MonoBehaviour mono, Action<string> callback)
        {
            mono.StartCoroutine(Fetch(RemoteResUrl + RemoteCfgName, (text) =>
            {
                VerCfg cfg = JsonMapper.ToObject<VerCfg>(text);
                // A config without a valid verName fails here, not in the comparisons.
                Version.Parse(cfg.verName);
                remoteVerCfg = cfg;
            }, callback));
        }

        public void GetRemoteDllMD5Hash(MonoBehaviour mono, Action<string> callback)
        {
            mono.StartCoroutine(Fetch(RemoteResUrl + AssetBundleManager.dllName + ".md5", (text) =>
            {
                RemoteDllMD5Hash = text.Trim();
            }, callback));
        }

        // Reads url and hands its text to onText; callback gets null, or the error text.
        private static IEnumerator Fetch(string url, Action<string> onText, Action<string> callback)
        {
            WWW www = new WWW(url);
            yield return www;
            string error = www.error;
            if (string.IsNullOrEmpty(error))
            {
                try
                {
                    onText(www.text);
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
            }
            callback(error);
        }

        public bool IsNeedUpdate()
        {
            return Version.Parse(remoteVerCfg.verName) > Version.Parse(versionName);
        }

        // A new major version needs a whole new package.
        public bool IsFullUpdate()
        {
            return Version.Parse(remoteVerCfg.verName).Major != Version.Parse(versionName).Major;
        }

        public bool IsNeedUpdateDll()
        {
            return !string.IsNullOrEmpty(RemoteDllMD5Hash) &&
                   !string.Equals(RemoteDllMD5Hash, _localDllMD5Hash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
