/*
 * Keeps the registry of asset bundles the game can load, and the bundles currently held in memory.
 * InitRecord must run first: it moves any staged update files from the temp folder into the
 * writable folder. It then reads the manifest in both the read-only and the writable folder, and
 * records for each bundle which of the two folders to read it from. Bundles are then loaded into a
 * static list, kept until ClearBundle, or into a dynamic list whose entries carry a reference
 * count. Each lookup raises that count and Release lowers it, unloading the bundle at zero or
 * below.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.IO;

namespace Mideno.Common
{
    public class AssetBundleManager : MonoBehaviour, IManager
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened instance is the one returned.
        /// </summary>
        public static AssetBundleManager Instance
        {
            get;
            private set;
        }

        /// <summary>
        ///  Streaming路径
        /// </summary>
        public static string streamingPath
        {
            get
            {
                // Read-only install folder, with a trailing separator so bundle names can be
                // appended directly.
                return Application.streamingAssetsPath + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        ///  读/写路径
        /// </summary>
        public static string persistentPath
        {
            get
            {
                // Writable mirror of the streaming folder; bundles whose hash differs from the
                // shipped copy are read from here.
                return Application.persistentDataPath + Path.DirectorySeparatorChar +
                       "StreamingAssets" + Path.DirectorySeparatorChar;
            }
        }

        public static string tempPath
        {
            get
            {
                // Staging folder under persistentPath; InitRecord moves its contents up one level
                // into persistentPath.
                return persistentPath + "Temp" + Path.DirectorySeparatorChar;
            }
        }

        public static string dllPath
        {
            get
            {
                // Sits directly under persistentDataPath, not inside the StreamingAssets mirror.
                return Application.persistentDataPath + Path.DirectorySeparatorChar + dllName;
            }
        }

        /// <summary>
        /// Name of the manifest asset inside the main bundle named "StreamingAssets".
        /// </summary>
        public const string mainManifestName = "assetbundlemanifest";

        /// <summary>
        /// PlayerPrefs key; a value of 1 means files in tempPath are waiting to be moved into
        /// persistentPath.
        /// </summary>
        public const string assetInstallPref = "InstallReady";
        public const string dllName = "Assembly-CSharp.dll";

        // 所有可用的bundles记录（这部分bundle在逻辑上表示“已经存在”，即对它们的一些查询操作，应该以这个过滤，而不是AssetBundleName）
        private List<AssetBundleInfo> _allBundleInfo;
        // 已经加载到内存的bundles，切换模式不删除
        private List<LoadedBundleInfo> _staticBundleList;
        // 已经加载到内存的bundles，切换模式删除
        private List<LoadedBundleInfo> _dynamicBundleList;
        // 资源加载进度（0~1）
        public float assetLoadProgress
        {
            get;
            private set;
        }

        private void Awake()
        {
            //init
            Instance = this;
            _allBundleInfo = new List<AssetBundleInfo>();
            _staticBundleList = new List<LoadedBundleInfo>();
            _dynamicBundleList = new List<LoadedBundleInfo>();
        }

        public void InitRecord(Action<bool> completeCallback)
        {
            bool isOk = true;
            // Example: tempPath ".../StreamingAssets/Temp/", file
            // ".../StreamingAssets/Temp/ui/main" gives relative part "ui/main" and target
            // ".../StreamingAssets/ui/main".
            if (PlayerPrefs.GetInt(assetInstallPref, 0) == 1)
            {
                isOk = false;
                try
                {
                    if (Directory.Exists(tempPath))
                    {
                        string[] files = Directory.GetFiles(tempPath, "*.*", SearchOption.AllDirectories);
                        for (int i = 0; i < files.Length; i++)
                        {
                            string persistPath = persistentPath + files[i].Substring(tempPath.Length);
                            string persistDir = Path.GetDirectoryName(persistPath);
                            if (!Directory.Exists(persistDir))
                            {
                                Directory.CreateDirectory(persistDir);
                            }
                            // Overwrites any older copy, then deletes the staged file, so a retry
                            // after a failure only moves what is left.
                            File.Copy(files[i], persistPath, true);
                            File.Delete(files[i]);
                        }
                    }
                    // The flag is cleared only after every file moved; an exception before this
                    // leaves it at 1, so the next InitRecord retries the move.
                    PlayerPrefs.SetInt(assetInstallPref, 0);
                    PlayerPrefs.Save();
                    // isOk is set before SaveLocalVer, so an exception from that call is logged
                    // but the record is still built.
                    isOk = true;
                    AppInfo.SaveLocalVer(persistentPath, AppInfo.Instance.remoteVerCfg.verName);
                }
                catch (Exception e)
                {
                    JKDebug.LogError("move update file fail - " + e.Message);
                }
            }
            if (isOk)
            {
                // On success the callback fires later, from the coroutine; on failure it fires at
                // once and no record is built.
                StartCoroutine(InitRecordCoroutine(() =>
                {
                    completeCallback(true);
                }));
            }
            else
            {
                completeCallback(false);
            }
        }

        private IEnumerator InitRecordCoroutine(Action completeCallback)
        {
            // Waits one frame before reading the manifests.
            yield return null;
            bool dontGetPersistent = false;
            AssetBundleManifest streamingManifest = null;
            AssetBundleManifest persistentManifest = null;
            string localPath;
            localPath = streamingPath + "StreamingAssets";
            if (!localPath.Contains("jar:file://"))
            {
                localPath = "file://" + localPath;
            }

            WWW streamingRequest = new WWW(localPath);
            yield return streamingRequest;

            AssetBundle streamingBundle = streamingRequest.assetBundle;
            if (streamingBundle != null)
            {
                streamingManifest = streamingBundle.LoadAsset<AssetBundleManifest>(mainManifestName);
                // Unload(false) frees the bundle but keeps the manifest object just loaded from
                // it.
                streamingBundle.Unload(false);
            }
            if (!dontGetPersistent)
            {
                localPath = persistentPath + "StreamingAssets";
                // The writable manifest is read only if its file exists; otherwise
                // persistentManifest stays null and every bundle comes from the streaming folder.
                if (File.Exists(localPath))
                {
                    AssetBundle persistentBundle = null;
                    if (!localPath.Contains("jar:file://"))
                    {
                        localPath = "file://" + localPath;
                    }
                    WWW persistentRequest = new WWW(localPath);
                    yield return persistentRequest;
                    persistentBundle = persistentRequest.assetBundle;
                    if (persistentBundle != null)
                    {
                        persistentManifest = persistentBundle.LoadAsset<AssetBundleManifest>(mainManifestName);
                        persistentBundle.Unload(false);
                    }
                }
            }
            // Entries are appended without clearing the list, so earlier entries stay and later
            // Find calls match the first one.
            string[] streamingAssets = streamingManifest.GetAllAssetBundles();
            if (persistentManifest == null)
            {
                for (int i = 0; i < streamingAssets.Length; i++)
                {
                    _allBundleInfo.Add(new AssetBundleInfo(streamingAssets[i], false));
                }
            }
            else
            {
                // When a writable manifest exists, only the bundles it lists are recorded; a
                // bundle only in the streaming manifest is not recorded.
                string[] persistAssets = persistentManifest.GetAllAssetBundles();
                for (int i = 0; i < persistAssets.Length; i++)
                {
                    string assetName = persistAssets[i];
                    if (CommonFunctions.ContainInArray(streamingAssets, assetName))
                    {
                        // Same hash in both manifests: read the shipped copy. Example: "ui/main"
                        // with equal hashes is read from streamingPath, while a changed or new
                        // "ui/new" is read from persistentPath.
                        if (streamingManifest.GetAssetBundleHash(assetName).Equals(persistentManifest.GetAssetBundleHash(assetName)))
                        {
                            _allBundleInfo.Add(new AssetBundleInfo(assetName, false));
                            continue;
                        }
                    }
                    _allBundleInfo.Add(new AssetBundleInfo(assetName, true));
                }
            }
            completeCallback();
        }

        // 静态bundle(用于整个区服的主流程)，一般bundle大小较大，比如主界面、大地图
        public void LoadStaticABundles(List<string> assetBundles, Action<bool> completeCallback)
        {
            // Entries get count 0 and stay until ClearBundle; nothing else releases them.
            StartCoroutine(LoadAssetBundles(assetBundles, completeCallback, _staticBundleList));
        }

        // 动态bundle(用户战斗加载，主要是时装、武器等)
        public void LoadDynamicABundles(List<string> assetBundles, Action<bool> completeCallback)
        {
            // Walks backwards so RemoveAt does not skip entries; the caller's list is changed in
            // place.
            for (int idx = _dynamicBundleList.Count - 1; idx >= 0; idx--)
            {
                // Example: dynamic list A (count 0), B (count 2), request [A, C]. A is dropped
                // from the request and kept, B is released to 1 and kept, and only C is loaded.
                int index = assetBundles.IndexOf(_dynamicBundleList[idx].name);
                if (index >= 0)
                {
                    // IndexOf removes only the first occurrence, so a name listed twice is still
                    // loaded once more.
                    assetBundles.RemoveAt(index);
                }
                else if (_dynamicBundleList[idx].Release())
                {
                    _dynamicBundleList.RemoveAt(idx);
                }
            }

            if (assetBundles.Count > 0)
            {
                StartCoroutine(LoadAssetBundles(assetBundles, completeCallback, _dynamicBundleList));
            }
            else
            {
                // Nothing left to load, so the callback runs synchronously.
                completeCallback(true);
            }
        }

        // 异步加载音频
        public IEnumerator LoadMusic(string assetBundleHeader, string musicName, Action<AudioClip> completeCallback)
        {
            // The bundle name uses the lowercased clip name, but the asset is loaded by the name
            // as given. Example: "music" and "Battle01" give bundle "music/battle01".
            string assetBundleName = string.Concat(assetBundleHeader, '/', musicName.ToLower());
            // This is an IEnumerator, so the caller must run it with StartCoroutine.
            AssetBundleInfo bundleInfo = _allBundleInfo.Find((AssetBundleInfo a) =>
            {
                return (a.name == assetBundleName);
            });
            if (bundleInfo == null)
            {
                JKDebug.LogError("cann't find Bundle：" + assetBundleName);
            }
            else
            {
                string path = bundleInfo.isPersistent ? persistentPath : streamingPath;
                path += assetBundleName;
                AssetBundle assetBundle = null;
                if (!path.Contains("jar:file://"))
                {
                    path = "file://" + path;
                }

                WWW bundleRequest = new WWW(path);
                yield return bundleRequest;

                assetBundle = bundleRequest.assetBundle;

                if (assetBundle == null)
                {
                    JKDebug.LogError("cann't conver to AssetBundle：" + assetBundleName);
                }
                else
                {
                    // The clip may be null if the bundle holds no AudioClip by that name; the
                    // callback then receives null.
                    AssetBundleRequest musicRequest = assetBundle.LoadAssetAsync<AudioClip>(musicName);
                    yield return musicRequest;
                    AudioClip musicClip = (musicRequest.asset as AudioClip);
                    if (completeCallback != null)
                    {
                        completeCallback(musicClip);
                    }
                    // Unload(false) after the callback keeps the clip alive; this bundle is never
                    // put in either list.
                    assetBundle.Unload(false);
                    yield break;
                }
            }
            if (completeCallback != null)
            {
                completeCallback(null);
            }
            yield break;
        }

        // 加载a包
        private IEnumerator LoadAssetBundles(List<string> assetBundleNames, Action<bool> completeCallback, List<LoadedBundleInfo> targetBundleList)
        {
            bool isError = false;
            // The progress value is shared by static and dynamic loads, so two loads running at
            // once overwrite each other's value.
            assetLoadProgress = 0;
            // An empty list leaves the progress at 0 and reports success.
            for (int i = 0; i < assetBundleNames.Count; i++)
            {
                AssetBundleInfo bundleInfo = _allBundleInfo.Find((AssetBundleInfo a) =>
                {
                    return (a.name == assetBundleNames[i]);
                });
                // An unknown name is logged and skipped without marking failure.
                if (bundleInfo == null)
                {
                    JKDebug.LogError("cann't find Bundle：" + assetBundleNames[i]);
                    continue;
                }
                string path = bundleInfo.isPersistent ? persistentPath : streamingPath;
                path += assetBundleNames[i];
                AssetBundle assetBundle = null;
                if (!path.Contains("jar:file://"))
                {
                    path = "file://" + path;
                }

                WWW request = new WWW(path);

                while (!request.isDone)
                {
                    // Example: 4 bundles, i = 1, request half done: (0.5 + 1) / 4 = 0.375; when it
                    // finishes, (1 + 1) / 4 = 0.5.
                    assetLoadProgress = (request.progress + i) / assetBundleNames.Count;
                    yield return null;
                }
                assetLoadProgress = (1f + i) / assetBundleNames.Count;

                isError = true;

                assetBundle = request.assetBundle;

                if (assetBundle == null)
                {
                    JKDebug.LogError("cann't conver to AssetBundle：" + assetBundleNames[i]);
                    // Stops at the first bundle that fails; bundles already added to the list stay
                    // there.
                    break;
                }
                else
                {
                    // Count 0 means one Release is enough to unload it.
                    targetBundleList.Add(new LoadedBundleInfo(assetBundleNames[i], assetBundle, 0));
                    isError = false;
                }
                if (isError)
                {
                    break;
                }
            }
            if (completeCallback != null)
            {
                completeCallback(!isError);
            }
            yield break;
        }

        // 异步加载方案获得资源
        public void AsyncLoadResourceByAll<T>(string bundleName, string name, Action<UnityEngine.Object> completeCallback) where T : UnityEngine.Object
        {
            // T only selects the asset type; the callback receives it as UnityEngine.Object, or
            // null if the bundle is missing.
            StartCoroutine(FindResourceByAll(bundleName, (bundle) =>
            {
                if (bundle == null)
                {
                    completeCallback(null);
                }
                else
                {
                    completeCallback(bundle.LoadAsset<T>(name));
                }
            }));
        }

        // bundle检查方式，用于加载资源
        private IEnumerator FindResourceByAll(string bundleName, Action<AssetBundle> completeCallback)
        {
            yield return null;

            // Checks only the dynamic list, not the static one; a hit raises that entry's count.
            AssetBundle assetBundle = FindInDynamicList(bundleName);

            if (assetBundle)
            {
                completeCallback(assetBundle);
            }
            else
            {
                AssetBundleInfo bundleInfo = _allBundleInfo.Find((AssetBundleInfo a) =>
                {
                    return (a.name == bundleName);
                });
                if (bundleInfo == null)
                {
                    completeCallback(null);
                }
                else
                {
                    string path = bundleInfo.isPersistent ? persistentPath : streamingPath;
                    path += bundleName;
                    if (!path.Contains("jar:file://"))
                    {
                        path = "file://" + path;
                    }
                    WWW request = new WWW(path);
                    while (!request.isDone)
                    {
                        yield return null;
                    }
                    // A request for the same bundle may have loaded it while this one waited; the
                    // engine would refuse it a second time.
                    assetBundle = FindInDynamicList(bundleName);
                    if (assetBundle)
                    {
                        completeCallback(assetBundle);
                        yield break;
                    }
                    assetBundle = request.assetBundle;
                    if (assetBundle == null)
                    {
                        completeCallback(null);
                    }
                    else
                    {
                        // A bundle loaded here starts with count 1 for this request.
                        _dynamicBundleList.Add(new LoadedBundleInfo(bundleName, assetBundle, 1));
                        completeCallback(assetBundle);
                    }
                }
            }
        }

        // 同步加载方案获得资源
        public T LoadResourceByAll<T>(string bundleName, string name) where T : UnityEngine.Object
        {
            // Same lookup as the coroutine version, but loads synchronously and adds the same one
            // reference.
            AssetBundle bundle = FindResourceByAll(bundleName);
            if (bundle == null)
            {
                JKDebug.LogError("no find AssetBundle：" + bundleName);
                return null;
            }
            return bundle.LoadAsset<T>(name);
        }

        // bundle检查方式，用于加载资源
        public AssetBundle FindResourceByAll(string bundleName)
        {
            AssetBundle bundle = FindInDynamicList(bundleName);

            if (bundle)
            {
                return bundle;
            }
            else
            {
                AssetBundleInfo bundleInfo = _allBundleInfo.Find((AssetBundleInfo a) =>
                {
                    return (a.name == bundleName);
                });
                if (bundleInfo == null)
                {
                    return null;
                }
                else
                {
                    string path = bundleInfo.isPersistent ? persistentPath : streamingPath;
                    path += bundleName;
                    bundle = AssetBundle.LoadFromFile(path);
                    if (bundle == null)
                    {
                        return null;
                    }
                    else
                    {
                        _dynamicBundleList.Add(new LoadedBundleInfo(bundleName, bundle, 1));
                        return bundle;
                    }
                }
            }
        }

        public T LoadResource<T>(string bundleName, string name) where T : UnityEngine.Object
        {
            // Only returns bundles already loaded; it never loads, and returns null for anything
            // not yet in a list.
            AssetBundle bundle = FindBundle(bundleName);
            if (bundle == null)
            {
                return null;
            }
            return bundle.LoadAsset<T>(name);
        }

        private AssetBundle FindBundle(string bundleName)
        {
            AssetBundle assetBundle = null;

            //这不用检查_allBundleInfo了，因为既然FindBundle能找到，那一定是加载进来的了，_staticBundleList表示已经加载，而且查找也更快
            assetBundle = FindInDynamicList(bundleName);
            // A hit in the dynamic list raises its count; static entries have no count, so nothing
            // changes for them.
            if (assetBundle == null)
            {
                // 动态列表也没有，那势必要静态列表去找
                for (int i = 0; i < _staticBundleList.Count; i++)
                {
                    if (_staticBundleList[i].name == bundleName)
                    {
                        assetBundle = _staticBundleList[i].assetBundle;
                        break;
                    }
                }
            }
            return assetBundle;
        }

        // 找到动态bundle
        private AssetBundle FindInDynamicList(string bundleName)
        {
            AssetBundle assetBundle = null;
            // Returns the first entry with this name, and raises its count as a side effect of the
            // lookup.
            for (int i = 0; i < _dynamicBundleList.Count; i++)
            {
                if (_dynamicBundleList[i].name == bundleName)
                {
                    assetBundle = _dynamicBundleList[i].assetBundle;
                    _dynamicBundleList[i].Retain();
                    break;
                }
            }
            return assetBundle;
        }

        // 卸载动态bundle中的冗余bundle
        public void UnloadUnusedABundle()
        {
            // Releases each dynamic bundle once. Example: count 1 goes to 0 and the bundle is
            // unloaded and removed; count 3 goes to 2 and it stays.
            for (int i = _dynamicBundleList.Count - 1; i >= 0; i--)
            {
                if (_dynamicBundleList[i].Release())
                {
                    _dynamicBundleList.RemoveAt(i);
                }
            }
        }

        // 卸载动态bundle中的全部bundle
        private void UnloadDynamic()
        {
            for (int i = 0; i < _dynamicBundleList.Count; i++)
            {
                // Unload(true) also destroys assets already loaded from the bundle, whatever the
                // reference count.
                _dynamicBundleList[i].assetBundle.Unload(true);
            }
            _dynamicBundleList.Clear();
        }

        // 卸载静态bundle中的全部bundle
        private void UnloadStatic()
        {
            for (int i = 0; i < _staticBundleList.Count; i++)
            {
                // Unload(true) also destroys assets already loaded from the bundle.
                _staticBundleList[i].assetBundle.Unload(true);
            }
            _staticBundleList.Clear();
        }

        // 直接卸载相关AB包（如解决加载过程有些包重复加载的问题那样）
        public void UnloadAssetBundles(List<string> assetBundles)
        {
            // Releases each listed bundle once; static bundles and names not loaded are ignored.
            for (int idx = _dynamicBundleList.Count - 1; idx >= 0; idx--)
            {
                int index = assetBundles.IndexOf(_dynamicBundleList[idx].name);
                if (index >= 0)
                {
                    if (_dynamicBundleList[idx].Release())
                    {
                        _dynamicBundleList.RemoveAt(idx);
                    }
                }
            }
        }

        // 清除全部记录
        public void ClearBundle()
        {
            // Stops running loads first, so none can add to the lists after they are cleared;
            // their callbacks never fire.
            StopAllCoroutines();
            UnloadStatic();
            UnloadDynamic();
        }

        // 退出
        private void OnDestroy()
        {
            //manager的主动销毁和被动销毁目的有很大区别
            //主动销毁是为了代码逻辑的统一性
            //被动销毁是为了彻底释放游戏所有资源，业务逻辑已经无法正常执行下去的一种保护机制
            ClearBundle();
        }

        /// <summary>
        /// A loaded bundle with a reference count: 0 from LoadAssetBundles, 1 from the on-demand
        /// lookups.
        /// </summary>
        public class LoadedBundleInfo
        {
            public string name;
            public AssetBundle assetBundle;
            public int count;

            public LoadedBundleInfo(string name, AssetBundle assetBundle, int count = 0)
            {
                this.name = name;
                this.assetBundle = assetBundle;
                this.count = count;
            }

            public void Retain()
            {
                this.count++;
            }

            // 返回true代表卸载
            public bool Release()
            {
                this.count--;
                // A bundle from LoadDynamicABundles that no lookup retained starts at 0 and goes
                // below it here.
                if (this.count <= 0)
                {
                    // Unload(true) destroys assets loaded from it too; the caller must remove the
                    // entry when this returns true.
                    assetBundle.Unload(true);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// isPersistent chooses persistentPath over streamingPath as the base folder for this
        /// bundle.
        /// </summary>
        public class AssetBundleInfo
        {
            public string name;
            public bool isPersistent;

            public AssetBundleInfo(string name, bool isPersistent)
            {
                this.name = name;
                this.isPersistent = isPersistent;
            }
        }
    }
}
