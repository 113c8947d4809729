/*
 * Abstract Unity component that hosts the update flow and receives its callbacks: subclasses
 * implement the IUpdater methods and the DisableUpdate flag. Awake builds the UpdateManager, whose
 * constructor reads UpdateBehaviour.INSTANCE, so a subclass must set INSTANCE before calling
 * base.Awake. It then initialises shared services and compares version text stored under the
 * persistent path with the one shipped in streaming assets. The protected Start and Get methods
 * forward to the manager and throw if Awake has not run.
 */
using UnityEngine;
using System.IO;

namespace Mideno.Common
{
    public abstract class UpdateBehaviour : MonoBehaviour, IUpdater
    {
        public static UpdateBehaviour INSTANCE;
        public abstract bool DisableUpdate { get; protected set; }

        public abstract void OnUpdateCheckEnd(string verCode, int totalAmount, long totalSize, string mType);
        public abstract void OnUpdateComplete();
        public abstract void OnUpdateFail(ECode code, string msg);
        public abstract void OnUpdateProgress(int completeAmount, int completeSize);

        protected UpdateManager _updateManager;

        /// <summary>
        /// Cleared by Awake when the version check fails; StartUpdateCheck is the only method that
        /// consults it.
        /// </summary>
        private bool _canStart = true;
        public virtual void Awake()
        {
            _updateManager = new UpdateManager();

            Init();

            // The version check is skipped entirely when updates are disabled; on a mismatch the
            // Android activity is asked to restart the game and the update check will not start.
            if (!INSTANCE.DisableUpdate && !DllCheck())
            {
                _canStart = false;
                AndroidManager.Instance.ActivityCall("onRestartGame", "DontMove");
            }
        }

        void Init()
        {
            ChannelInfo.INSTANCE.init();

            AppInfo.Init();
            MidenoJsonManager.GetInstance().Init();

            // Looking the hub up by name first means a repeated Awake reuses the existing object
            // instead of adding a second one; DontDestroyOnLoad keeps both loaders alive across
            // scene changes.
            GameObject assetHub = GameObject.Find("AssetBundleHub");
            if (assetHub == null)
            {
                assetHub = new GameObject();
                DontDestroyOnLoad(assetHub);
                assetHub.name = "AssetBundleHub";
                assetHub.AddComponent<AssetBundleManager>();
                assetHub.AddComponent<ABResourceLoader>();
            }
        }

        /// <summary>
        /// Returns false when the persistent tmpVer text differs from the streaming ver text after
        /// trimming. For example "1.2" against "1.3" deletes tmpVer and returns false, so the next
        /// launch rewrites it from streaming and passes. An empty or missing tmpVer is treated as a
        /// first run: it is written from streaming and the check passes.
        /// </summary>
        bool DllCheck()
        {
            bool ret = true;

            string tmpPath = "tmpVer";
            string posText = string.Empty;
            string steText = string.Empty;

            string posPath = AssetBundleManager.persistentPath + tmpPath;

            if (!Directory.Exists(AssetBundleManager.persistentPath))
            {
                Directory.CreateDirectory(AssetBundleManager.persistentPath);
            }

            if (File.Exists(posPath))
            {
                posText = getFileTest(posPath);
            }

            JKDebug.Log("DllCheck-path=" + posPath);
            JKDebug.Log("DllCheck-persistentText=" + posText);

            string stePath = AssetBundleManager.streamingPath + "ver";
            JKDebug.Log("DllCheck-path=" + stePath);
            steText = getFileTest(stePath);

            JKDebug.Log("DllCheck-streamingText=" + steText);

            if (string.IsNullOrEmpty(posText))
            {
                FileStream fileStream_write = new FileStream(AssetBundleManager.persistentPath + tmpPath, FileMode.OpenOrCreate);
                StreamWriter sw = new StreamWriter(fileStream_write);
                sw.WriteLine(steText);
                sw.Close();

                JKDebug.Log("DllCheck write end");
            }
            else
            {
                if (posText.Trim() != steText.Trim())
                {
                    if (File.Exists(posPath))
                    {
                        File.Delete(posPath);
                    }
                    ret = false;
                }
            }

            JKDebug.LogError("DllCheck ret = " + ret, true);
            return ret;
        }

        string getFileTest(string path)
        {
            string tmpstr = string.Empty;

            var wwwStreamFile = new WWW("file://" + path);

            do { } while (!wwwStreamFile.isDone);

            if (string.IsNullOrEmpty(wwwStreamFile.error))
            {
                tmpstr = wwwStreamFile.text;
            }
            wwwStreamFile.Dispose();

            return tmpstr;
        }

        protected void StartUpdateCheck()
        {
            if (!_canStart)
                return;
            Assert.NotNull(_updateManager, "Need override Awake method, try base.Awake() first");
            _updateManager.StartUpdateCheck();
        }

        protected void StartUpdateSource()
        {
            Assert.NotNull(_updateManager, "Need override Awake method, try base.Awake() first");
            _updateManager.StartUpdateSource();
        }

        protected UpdateState GetCurUpdateState()
        {
            Assert.NotNull(_updateManager, "Need override Awake method, try base.Awake() first");
            return _updateManager.GetCurUpdateState();
        }
    }
}
