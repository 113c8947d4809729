/*
 * Runs the two phases of a content update against a remote resource URL, reporting through
 * IUpdater and running its coroutines on the supplied MonoBehaviour. The check phase fetches
 * remote config, compares the remote AssetBundle manifest with the local one, adds the DLL when
 * its hash changed and reports the file count and byte total through OnUpdateCheckEnd. The apply
 * phase downloads the listed bundles into the temp folder, deletes bundles no longer published,
 * then fetches and MD5-verifies the DLL before reporting completion. The phases share
 * _remoteWebRequest and the download and remove lists, so StartUpdateSource relies on a check that
 * has already filled them; failures go through OnFail, which sets the Fail state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Experimental.Networking;

namespace Mideno.Common
{
    public class UpdateController
    {
        #region 常量定义
        private const string DllName = "Assembly-CSharp.dll";
        #endregion

        #region 类变量声明
        private UpdateState _curState;

        private IUpdater _updater;
        private MonoBehaviour _monoBehaviour;

        /// <summary>
        /// Kept after the check so the apply phase can write the same manifest bytes into the temp
        /// folder without fetching them again.
        /// </summary>
        private UnityWebRequest _remoteWebRequest;
        private AssetBundleManifest _remoteManifest;
        private AssetBundleManifest _streamingManifest;
        private AssetBundleManifest _persistentManifest;

        /// <summary>
        /// Filled by GetAssetToDownload during the check and consumed by DownloadAssetCoroutine in
        /// the apply phase.
        /// </summary>
        private List<string> _assetToDownload;
        private List<string> _assetToRemove;

        /// <summary>
        /// _totalFileSize is the byte sum from the check. The two complete counters restart at each
        /// bundle pass and the DLL download keeps adding to them, so reported progress spans
        /// bundles and DLL together.
        /// </summary>
        private int _totalFileSize = 0;
        private int _completeFileSize = 0;
        private int _completeFileCount = 0;
        #endregion

        #region 公共方法
        public UpdateController(IUpdater updater, MonoBehaviour monoBehaviour)
        {
            this._updater = updater;
            this._monoBehaviour = monoBehaviour;
        }

        public void StartUpdateCheck()
        {
            // With no network, or with updates disabled, only the local record is loaded and the
            // check reports version "0.0" with nothing to fetch.
            if (Application.internetReachability == NetworkReachability.NotReachable ||
                UpdateManager.INSTANCE.DisableUpdate)
            {
                OnUpdateComplete(() =>
                {
                    SetCurUpdateState(UpdateState.CheckEnd);
                    _updater.OnUpdateCheckEnd("0.0", 0, 0, "0");
                });
            }
            else
            {
                SetCurUpdateState(UpdateState.Checking);
                ABCheck();
            }
        }

        void ABCheck()
        {
            // Remote config decides whether manifests are compared at all; when no update is
            // needed the record is loaded and zero totals are reported without touching any
            // manifest.
            AppInfo.Instance.GetRemoteConfig(_monoBehaviour, (error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    if (AppInfo.Instance.IsNeedUpdate())
                    {
                        CompareManifest((totalAmount, totalSize) =>
                        {
                            // Bundle totals are handed on to the DLL step, which reports them
                            // together with its own file and size.
                            OnABCheckEnd(AppInfo.Instance.remoteVerCfg.verName, totalAmount, totalSize);
                        });
                    }
                    else
                    {
                        OnUpdateComplete(() =>
                        {
                            SetCurUpdateState(UpdateState.CheckEnd);
                            _updater.OnUpdateCheckEnd(AppInfo.Instance.remoteVerCfg.verName, 0, 0,
                                AppInfo.Instance.remoteVerCfg.type);
                        });
                    }
                }
                else
                {
                    OnFail(ECode.RemoteConfigConnectError, "cann't connect to remote config server，" + error);
                }
            });
        }

        void OnABCheckEnd(string verCode, int totalAmount, int totalSize)
        {
            // The DLL is checked after bundles so that its size and one extra file can be added to
            // the bundle totals before anything is reported.
            AppInfo.Instance.GetRemoteDllMD5Hash(_monoBehaviour, (error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    if (AppInfo.Instance.IsNeedUpdateDll())
                    {
                        _monoBehaviour.StartCoroutine(JKExtend.GetRemoteFileSize(new UnityWebRequest(), PackOnlinePath(DllName), (size) =>
                        {
                            if (size != -1)
                            {
                                string tmpFilePath = AssetBundleManager.tempPath + AppInfo.RemoteDllMD5Hash + ".tmp";
                                // A leftover temp file named after the remote hash belongs to this
                                // same DLL: at full size it is deleted and the DLL counted in
                                // full, otherwise only the missing bytes are reported. Example:
                                // bundles of 3 files and 5000 bytes, DLL of 1000 bytes with 400 on
                                // disk, gives OnUpdateCheckEnd(ver, 4, 5600, type).
                                if (File.Exists(tmpFilePath))
                                {
                                    var localfile = File.Open(tmpFilePath, FileMode.OpenOrCreate);
                                    long fileSize = localfile.Length;
                                    localfile.Close();

                                    if (fileSize == size)//文件已下载完成
                                    {
                                        File.Delete(tmpFilePath);
                                    }
                                    else
                                    {
                                        //剩余兼容断点下载
                                        size -= fileSize;
                                    }
                                }

                                SetCurUpdateState(UpdateState.CheckEnd);
                                _updater.OnUpdateCheckEnd(AppInfo.Instance.remoteVerCfg.verName, totalAmount + 1, totalSize + size,
                                    AppInfo.Instance.remoteVerCfg.type);
                            }
                            else
                            {
                                OnFail(ECode.GetRemoteSizeFail, "get remote source dll size fail");
                            }
                        }));
                    }
                    else
                    {
                        SetCurUpdateState(UpdateState.CheckEnd);
                        _updater.OnUpdateCheckEnd(AppInfo.Instance.remoteVerCfg.verName, totalAmount, totalSize,
                            AppInfo.Instance.remoteVerCfg.type);
                    }
                }
                else
                {
                    OnFail(ECode.RemoteConfigConnectError, "cann't connect to remote source server，" + error);
                }
            });
        }

        /// <summary>
        ///     检查更新
        ///     1. 获取远程和本地的manifest
        ///     2. 对比远程和本地版本确定需要更新的包，并计算资源总量返回
        /// </summary>
        void CompareManifest(Action<int, int> callback)
        {
            _monoBehaviour.StartCoroutine(CompareManifestCoroutine(callback));
        }

        IEnumerator CompareManifestCoroutine(Action<int, int> callback)
        {
            // Each step waits for the previous one, because the comparison needs both the remote
            // and local manifests loaded.
            yield return _monoBehaviour.StartCoroutine(DownloadOnlineManifest());
            if (_remoteManifest == null)
            {
                OnFail(ECode.RemoteManifestConnectError, "cann't get remote assetbundle manifest");
                yield break;
            }

            yield return _monoBehaviour.StartCoroutine(LoadLocalManifest());
            if (_streamingManifest == null)
            {
                // LoadLocalManifest has already reported this failure through OnFail.
                yield break;
            }

            // An installed persistent manifest takes precedence over the one shipped in streaming
            // assets.
            AssetBundleManifest localManifest = _persistentManifest != null ? _persistentManifest : _streamingManifest;
            GetAssetToDownload(localManifest, out _assetToDownload, out _assetToRemove);
            // Nothing differs, so zero totals are reported without querying any remote sizes.
            if (_assetToDownload.Count == 0)
            {
                callback(0, 0);
                yield break;
            }

            // Without a persistent manifest the local list came from streaming assets, so nothing
            // is removed; otherwise names still in the streaming manifest are kept off the remove
            // list. The loop runs backwards so RemoveAt does not skip the entry that follows.
            if (_persistentManifest == null)
            {
                _assetToRemove.Clear();
            }
            else
            {
                string[] streamingBundle = _streamingManifest.GetAllAssetBundles();
                for (int i = _assetToRemove.Count - 1; i >= 0; i--)
                {
                    if (CommonFunctions.ContainInArray(streamingBundle, _assetToRemove[i]))
                    {
                        _assetToRemove.RemoveAt(i);
                    }
                }
            }

            bool getSizeFailed = false;
            string path = string.Empty;

            _totalFileSize = 0;

            // Sizes are fetched one bundle at a time. A -1 from any of them marks failure, but the
            // loop still finishes before the failure is reported.
            for (int i = 0; i < _assetToDownload.Count; i++)
            {
                path = PackOnlinePath(_assetToDownload[i]);

                yield return _monoBehaviour.StartCoroutine(
                    JKExtend.GetRemoteFileSize(new UnityWebRequest(), path,
                    (size) =>
                    {
                        if (size != -1)
                        {
                            _totalFileSize += (int)size;
                        }
                        else
                        {
                            getSizeFailed = true;
                        }
                    }));
            }
            if (getSizeFailed)
            {
                OnFail(ECode.GetRemoteSizeFail, "get remote source bundle size fail");
                yield break;
            }

            callback(_assetToDownload.Count, _totalFileSize);
        }

        IEnumerator DownloadOnlineManifest()
        {
            _remoteWebRequest = UnityWebRequest.Get(PackOnlinePath("StreamingAssets"));
            yield return _remoteWebRequest.Send();
            if (!_remoteWebRequest.isError)
            {
                // The manifest bundle is loaded from memory and unloaded with false, so the
                // extracted AssetBundleManifest stays usable while the bundle itself is released.
                AssetBundle onlineBundle = AssetBundle.LoadFromMemory(_remoteWebRequest.downloadHandler.data);
                if (onlineBundle)
                {
                    _remoteManifest = onlineBundle.LoadAsset<AssetBundleManifest>(AssetBundleManager.mainManifestName);
                    onlineBundle.Unload(false);
                }
            }
        }

        IEnumerator LoadLocalManifest()
        {
            string localPath = AssetBundleManager.streamingPath + "StreamingAssets";
            if (!localPath.Contains("jar:file://"))
            {
                localPath = "file://" + localPath;
            }

            WWW steamingRequest = new WWW(localPath);
            yield return steamingRequest;
            AssetBundle localBundle = steamingRequest.assetBundle;
            if (localBundle == null)
            {
                OnFail(ECode.NotLocalManifest, "cann't load local manifest");
                yield break;
            }
            _streamingManifest = localBundle.LoadAsset<AssetBundleManifest>(AssetBundleManager.mainManifestName);
            localBundle.Unload(false);

            localPath = AssetBundleManager.persistentPath + "StreamingAssets";

            localBundle = null;
            // The persistent manifest is optional: when its file is missing, _persistentManifest
            // is left unset and the streaming manifest is used.
            if (File.Exists(localPath))
            {
                if (!localPath.Contains("jar:file://"))
                {
                    localPath = "file://" + localPath;
                }

                WWW persistentRequest = new WWW(localPath);
                yield return persistentRequest;
                localBundle = persistentRequest.assetBundle;
            }
            if (localBundle != null)
            {
                _persistentManifest = localBundle.LoadAsset<AssetBundleManifest>(AssetBundleManager.mainManifestName);
                localBundle.Unload(false);
            }
        }

        /// <summary>
        /// A remote bundle is queued unless the local manifest has the same name with the same
        /// hash; local names the remote lacks go on the remove list. Example: remote {a:h1, b:h2,
        /// c:h3} and local {a:h1, b:h9, d:h4} give download {b, c} and remove {d}.
        /// </summary>
        void GetAssetToDownload(AssetBundleManifest localManifest, out List<string> assetToDownload,
            out List<string> assetToRemove)
        {
            assetToDownload = new List<string>();
            assetToRemove = new List<string>();

            string[] remoteBundleNames = _remoteManifest.GetAllAssetBundles();
            string[] localBundleNames = localManifest.GetAllAssetBundles();

            //计算需要下载的Asset
            for (int i = 0; i < remoteBundleNames.Length; i++)
            {
                string remoteName = remoteBundleNames[i];
                if (CommonFunctions.ContainInArray(localBundleNames, remoteName))
                {
                    Hash128 localhash = localManifest.GetAssetBundleHash(remoteName);
                    if (localhash.Equals(_remoteManifest.GetAssetBundleHash(remoteName)))
                    {
                        continue;
                    }
                }
                assetToDownload.Add(remoteBundleNames[i]);
            }

            // The temp folder holds the remote manifest saved by an earlier apply pass and bundles
            // renamed from .tmp once finished. A bundle whose temp-manifest hash matches the
            // remote one and whose file is present needs no new download.
            if (assetToDownload.Count > 0 && Directory.Exists(AssetBundleManager.tempPath))
            {
                //检查热更新
                AssetBundle tempBundle = null;
                string path = AssetBundleManager.tempPath + "StreamingAssets";
                if (File.Exists(path))
                {
                    tempBundle = AssetBundle.LoadFromFile(path);
                }
                if (tempBundle != null)
                {
                    AssetBundleManifest tmpManifest = tempBundle.LoadAsset<AssetBundleManifest>(AssetBundleManager.mainManifestName);
                    for (int i = assetToDownload.Count - 1; i >= 0; i--)
                    {
                        if (tmpManifest.GetAssetBundleHash(assetToDownload[i]).Equals(_remoteManifest.GetAssetBundleHash(assetToDownload[i])) &&
                            File.Exists(AssetBundleManager.tempPath + assetToDownload[i]))
                        {
                            assetToDownload.RemoveAt(i);
                        }
                    }
                    // Unloading with true also drops tmpManifest, which is not used after this
                    // loop.
                    tempBundle.Unload(true);
                }
            }

            //计算需要清理的Asset
            for (int i = 0; i < localBundleNames.Length; i++)
            {
                if (!CommonFunctions.ContainInArray(remoteBundleNames, name => { return name == localBundleNames[i]; }))
                {
                    assetToRemove.Add(localBundleNames[i]);
                }
            }
        }

        public void StartUpdateSource()
        {
            // When config reports no bundle update, the apply phase goes straight to the DLL step.
            if (AppInfo.Instance.IsNeedUpdate())
            {
                StartUpdateABundle();
            }
            else
            {
                OnUpdateABComplete();
            }
        }

        public void StartUpdateABundle()
        {
            SetCurUpdateState(UpdateState.Updateing);
            _monoBehaviour.StartCoroutine(DownloadAssetCoroutine());
        }

        IEnumerator DownloadAssetCoroutine()
        {
            _completeFileSize = 0;
            _completeFileCount = 0;

            bool state = true;

            try
            {
                // Saving the remote manifest before any bundle lets a later check skip bundles
                // this pass completes, even if a later bundle fails. A yield cannot sit inside
                // try/catch, so the outcome is carried in state.
                byte[] file = _remoteWebRequest.downloadHandler.data;
                if (!Directory.Exists(AssetBundleManager.tempPath))
                {
                    Directory.CreateDirectory(AssetBundleManager.tempPath);
                }
                using (FileStream fs = File.Create(AssetBundleManager.tempPath + "StreamingAssets", file.Length))
                {
                    fs.Write(file, 0, file.Length);
                }
            }
            catch (Exception e)
            {
                state = false;
                OnFail(ECode.SaveAssetBundleFail, "save assetBundle fail " + e.Message);
            }

            if (state)
            {
                for (int i = 0; i < _assetToDownload.Count; i++)
                {
                    // Reset for each bundle, so any exit from the loop other than a finished
                    // download leaves state false and skips removal and install.
                    state = false;
                    string tmpFilePath = AssetBundleManager.tempPath + _assetToDownload[i] + ".tmp";

                    // useCarryOn is false, so an existing .tmp is deleted and each bundle
                    // downloads from byte zero; progress reports the number of finished files with
                    // the running byte total.
                    var unityWebRequest = GetWebRequest(tmpFilePath, _assetToDownload[i], false, (length) =>
                    {
                        _completeFileSize += length;
                        _updater.OnUpdateProgress(_completeFileCount, _completeFileSize);
                    });

                    // After Send completes the handler's file is closed before any status check,
                    // so the .tmp can be moved or left behind whatever the outcome.
                    yield return unityWebRequest.Send();
                    ((MDownloadHandler)unityWebRequest.downloadHandler).Close();
                    if (!unityWebRequest.isError)
                    {
                        // 206 is accepted alongside 200 because every request carries a Range
                        // header. The finished .tmp replaces any earlier file of the same name in
                        // the temp folder.
                        if (unityWebRequest.responseCode == (long)HttpStatusCode.OK ||
                                unityWebRequest.responseCode == (long)HttpStatusCode.PartialContent)
                        {
                            //正常抓全完毕
                            if (File.Exists(tmpFilePath))
                            {
                                string truePath = AssetBundleManager.tempPath + _assetToDownload[i];
                                if (File.Exists(truePath))
                                {
                                    File.Delete(truePath);
                                }
                                File.Move(tmpFilePath, truePath);
                            }

                            _completeFileCount++;
                            state = true;
                            unityWebRequest.Dispose();
                            continue;
                        }
                    }

                    // Any other status, or a network error, stops the whole pass at this bundle.
                    OnFail(ECode.DownloadAssetBundleFail, unityWebRequest.responseCode + ":" + unityWebRequest.error);
                    unityWebRequest.Dispose();
                    break;
                }
            }

            if (state)
            {
                try
                {
                    // Old bundles are deleted from both the persistent and the temp folders.
                    for (int i = 0; i < _assetToRemove.Count; i++)
                    {
                        string path = AssetBundleManager.persistentPath + _assetToRemove[i];
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }

                        path = AssetBundleManager.tempPath + _assetToRemove[i];
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                }
                catch (Exception e)
                {
                    state = false;
                    OnFail(ECode.RemoveOldFileFail, "remove old file fail " + e.Message);
                }
            }

            if (state)
            {
                // The install flag is set only after every download and removal succeeded.
                PlayerPrefs.SetInt(AssetBundleManager.assetInstallPref, 1);
                PlayerPrefs.Save();
                OnUpdateABComplete();
            }
        }

        /// <summary>
        /// Builds a GET with a Range header at the byte offset to resume from. With useCarryOn a
        /// 400-byte temp file gives "bytes=400-" and MDownloadHandler appends to it; without it the
        /// file is deleted and the range starts at 0.
        /// </summary>
        UnityWebRequest GetWebRequest(string tmpPath, string path, bool useCarryOn, Action<int> callback)
        {
            JKDebug.Log("tmpPath=" + tmpPath);
            long bytePos = 0;
            if (File.Exists(tmpPath))
            {
                if (useCarryOn)
                {
                    var localfile = File.Open(tmpPath, FileMode.OpenOrCreate);
                    bytePos = localfile.Length;
                    localfile.Close();
                }
                else
                {
                    File.Delete(tmpPath);
                }
            }

            string onlinePath = PackOnlinePath(path);
            UnityWebRequest request = new UnityWebRequest(onlinePath, "GET");
            request.chunkedTransfer = true;
            // Disposing the request then also disposes the MDownloadHandler and its file stream.
            request.disposeDownloadHandlerOnDispose = true;
            request.SetRequestHeader("Range", string.Format("bytes={0}-", bytePos));
            request.downloadHandler = new MDownloadHandler(tmpPath, callback);

            return request;
        }

        void OnUpdateABComplete()
        {
            if (AppInfo.Instance.IsNeedUpdateDll())
            {
                StartUpdateDll();
            }
            else
            {
                OnUpdateComplete();
            }
        }

        void StartUpdateDll()
        {
            _monoBehaviour.StartCoroutine(DownloadDllCoroutine());
        }

        /// <summary>
        /// Unlike bundles, the DLL resumes from its partial temp file, whose name comes from the
        /// remote hash, so a file left by a different DLL is never continued.
        /// </summary>
        IEnumerator DownloadDllCoroutine()
        {
            bool state = true;
            string tmpFilePath = AssetBundleManager.tempPath + AppInfo.RemoteDllMD5Hash + ".tmp";
            var unityWebRequest = GetWebRequest(tmpFilePath, DllName, true, (length) =>
            {
                _completeFileSize += length;
                _updater.OnUpdateProgress(_completeFileCount, _completeFileSize);
            });

            yield return unityWebRequest.Send();
            ((MDownloadHandler)unityWebRequest.downloadHandler).Close();
            if (!unityWebRequest.isError)
            {
                if (unityWebRequest.responseCode == (long)HttpStatusCode.OK ||
                        unityWebRequest.responseCode == (long)HttpStatusCode.PartialContent)
                {
                    //正常抓全完毕
                    if (File.Exists(tmpFilePath))
                    {
                        // The file replaces dllPath only after its MD5 matches; a mismatch deletes
                        // the temp file, so the next attempt starts from zero rather than resuming
                        // those bytes.
                        if (MatchesRemoteDllHash(tmpFilePath))
                        {
                            if (File.Exists(AssetBundleManager.dllPath))
                            {
                                File.Delete(AssetBundleManager.dllPath);
                            }
                            File.Move(tmpFilePath, AssetBundleManager.dllPath);
                        }
                        else
                        {
                            File.Delete(tmpFilePath);
                            state = false;
                            OnFail(ECode.DownloadAssetBundleFail, "dll md5 mismatch");
                        }
                    }

                    if (state)
                    {
                        _completeFileCount++;
                    }
                }
                else
                {
                    state = false;
                    OnFail(ECode.DownloadAssetBundleFail, unityWebRequest.responseCode + ":" + unityWebRequest.error);
                }
            }
            else
            {
                state = false;
                OnFail(ECode.DownloadAssetBundleFail, unityWebRequest.responseCode + ":" + unityWebRequest.error);
            }
            unityWebRequest.Dispose();

            if (state)
            {
                // The local version is saved only once the DLL step succeeded, and completion is
                // reported after it.
                AppInfo.Instance.versionName = AppInfo.Instance.remoteVerCfg.verName;
                AppInfo.SaveLocalVer(AssetBundleManager.persistentPath, AppInfo.Instance.versionName);

                OnUpdateComplete();
            }
        }

        /// <summary>
        /// BitConverter gives hex pairs split by dashes, such as "AB-CD"; removing them yields
        /// "ABCD", which is compared with the remote hash ignoring case.
        /// </summary>
        private bool MatchesRemoteDllHash(string filePath)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                return string.Equals(hash, AppInfo.RemoteDllMD5Hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The AssetBundleManager record is initialised before anything is reported. A callback
        /// replaces the usual Complete state and OnUpdateComplete notice; a failed init goes
        /// straight to OnUpdateFail without changing the state.
        /// </summary>
        public void OnUpdateComplete(Action callback = null)
        {
            AssetBundleManager.Instance.InitRecord((success) =>
            {
                if (success)
                {
                    if (callback != null)
                    {
                        callback();
                    }
                    else
                    {
                        SetCurUpdateState(UpdateState.Complete);
                        _updater.OnUpdateComplete();
                    }
                }
                else
                {
                    _updater.OnUpdateFail(ECode.LoadABundleFail, string.Empty);
                }
            });
        }

        /// <summary>
        /// Plain concatenation, so RemoteResUrl must end with a path separator.
        /// </summary>
        string PackOnlinePath(string bundleName)
        {
            JKDebug.Log("PackOnlinePath=" + AppInfo.Instance.RemoteResUrl + bundleName);
            return AppInfo.Instance.RemoteResUrl + bundleName;
        }

        /// <summary>
        /// Common failure path for both phases: logs the code and message, sets Fail, then notifies
        /// the updater.
        /// </summary>
        void OnFail(ECode code, string msg)
        {
            JKDebug.LogError(string.Format("ECode[{0}] Msg[{1}]", code, msg), true);
            SetCurUpdateState(UpdateState.Fail);
            _updater.OnUpdateFail(code, msg);
        }

        void SetCurUpdateState(UpdateState state)
        {
            _curState = state;
        }

        public UpdateState GetCurUpdateState()
        {
            return _curState;
        }
        #endregion
    }
}
