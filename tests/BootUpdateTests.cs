/*
 * Drives the Player's boot scene against a local HTTP resource server and checks what the update
 * flow does on screen, on disk and in the captured console output. The constructor picks a free
 * loopback port, points PERSISTENT_DATA_PATH and RES_URL at a per-test temp folder and that port,
 * and redirects Console; Dispose undoes all of it. When a test wants an update to be found, Serve
 * must run before Boot, because only Serve starts a server. Boot loads scene 0, runs one frame and
 * keeps the UpdateCanvas transform that Text and Click resolve paths under. The InitRecord tests
 * build an AssetBundleManager directly, without booting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Mideno.Common;
using Renrebex.ColorSwitch.GameLogic.Board;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Assert = Xunit.Assert;

namespace Tests
{
    /// <summary>
    /// Being in the Engine collection means xUnit won't run these tests in parallel with other
    /// classes in that collection, which reset the same global Engine state.
    /// </summary>
    [Collection("Engine")]
    public class BootUpdateTests : IDisposable
    {
        /// <summary>
        /// A fresh folder for each test instance. Dispose deletes it recursively, which also
        /// removes the persistent folder and any served folder under it.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "boot-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter _out = new StringWriter(), _err = new StringWriter();
        /// <summary>
        /// The original writers are kept so Dispose can restore them, since every test replaces
        /// Console.Out and Console.Error.
        /// </summary>
        readonly TextWriter _oldOut = Console.Out, _oldErr = Console.Error;
        readonly string _persistent;
        /// <summary>
        /// This port comes from a listener bound to port 0 and released at once. It goes into
        /// RES_URL, and later to ResourceServer if Serve is called.
        /// </summary>
        readonly int _port;
        /// <summary>
        /// Stays null unless Serve ran, and Dispose stops it only in that case.
        /// </summary>
        ResourceServer _server;
        Transform _boot;

        public BootUpdateTests()
        {
            // Resets the engine and clears the GameManager singleton, so a previous test's
            // instance isn't reused.
            Engine.Reset();
            GameManager.Instance = null;
            // Binding to port 0 lets the OS pick a free port. Tests that never call Serve leave
            // nothing listening there, and that is how the server-down case is produced.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            _port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _persistent = Path.Combine(_root, "p");
            // Each test gets empty persistent storage under its own folder and its own server
            // address.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", _persistent);
            Environment.SetEnvironmentVariable("RES_URL", "http://127.0.0.1:" + _port + "/");
            // Assertions search _out for logged Call(...) lines and _err for error messages.
            Console.SetOut(_out);
            Console.SetError(_err);
        }

        public void Dispose()
        {
            // The console is restored first, so that errors from the cleanup steps that follow
            // reach the real output.
            Console.SetOut(_oldOut);
            Console.SetError(_oldErr);
            if (_server != null) _server.Stop();
            Engine.Reset();
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", null);
            Environment.SetEnvironmentVariable("RES_URL", null);
            Directory.Delete(_root, true);
        }

        // The Player's scene 0, whose boot goes on to its scene 1.
        void Boot()
        {
            // RegisterScenes has to come before LoadScene(0). The single frame lets the boot scene
            // create UpdateCanvas, which Find then looks up by name.
            Program.RegisterScenes();
            SceneManager.LoadScene(0);
            Engine.RunFrame();
            _boot = Program.Find("UpdateCanvas");
        }

        /// <summary>
        /// Reads the Text component of a child of UpdateCanvas; for example, Pnl/txt_ver holds the
        /// shown version.
        /// </summary>
        string Text(string path) { return _boot.Find(path).GetComponent<Text>().text; }

        /// <summary>
        /// Clicks a button under Pnl/UpdateNoticPnl with a null event. These tests click
        /// Update_Error/btn_retry after Boot to run the check against the server.
        /// </summary>
        void Click(string path) { _boot.Find("Pnl/UpdateNoticPnl/" + path).GetComponent<Button>().OnPointerClick(null); }

        /// <summary>
        /// Produces lowercase hex, the form the manifest and the .md5 file hold, so computed hashes
        /// can be written into them and compared.
        /// </summary>
        static string Md5(byte[] data) { return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant(); }

        // A server folder: the shipped bundles with texture/common changed, version ver and a new 1.5 MB DLL.
        string Serve(string ver, bool badMd5 = false)
        {
            string srv = Path.Combine(_root, "srv"), sa = Application.streamingAssetsPath;
            // Copies every shipped file with its relative path kept, so the server mirrors the
            // local build except for the changes made below.
            foreach (string f in Directory.GetFiles(sa, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(srv, Path.GetRelativePath(sa, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            byte[] common = System.Text.Encoding.UTF8.GetBytes("{\"common\": \"v2\"}");
            File.WriteAllBytes(Path.Combine(srv, "texture/common"), common);
            string manifest = File.ReadAllText(Path.Combine(srv, "StreamingAssets"));
            // The 32 hex characters after the 15-character prefix "texture/common " are the old
            // hash. Replacing them with the MD5 of the new bytes makes that bundle read as
            // changed.
            string oldHash = manifest.Substring(manifest.IndexOf("texture/common ") + 15, 32);
            File.WriteAllText(Path.Combine(srv, "StreamingAssets"), manifest.Replace(oldHash, Md5(common)));
            // The update check compares this version with the shipped 1.0.0. As the tests show,
            // 1.1.0 leads to the update prompt and 2.0.0 to the too-old notice.
            File.WriteAllText(Path.Combine(srv, "version.json"), "{\"verName\": \"" + ver + "\", \"type\": \"0\"}");
            // 3 << 19 is 3 × 524288 = 1572864 bytes, which is 1.5 × 1048576 and shows in the UI as
            // 1.5M. The fixed seed gives the same content on every run.
            byte[] dll = new byte[3 << 19];
            new System.Random(7).NextBytes(dll);
            File.WriteAllBytes(Path.Combine(srv, "Assembly-CSharp.dll"), dll);
            // With badMd5 the published hash is the common bundle's, which can't match the random
            // DLL.
            File.WriteAllText(Path.Combine(srv, "Assembly-CSharp.dll.md5"), badMd5 ? Md5(common) : Md5(dll));
            _server = new ResourceServer(srv, _port);
            return srv;
        }

        [Fact]
        public void Boot_LoadsStartupBundlesThenScene1()
        {
            Boot();
            Assert.Equal("1.0.0", Text("Pnl/txt_ver"));
            // Boot ran one frame and this runs 99 more, so scene 1 must not exist at frame 100 but
            // must exist by frame 110.
            Engine.RunFrames(99);
            Assert.Null(GameObject.Find("Main"));
            Engine.RunFrames(10);
            Assert.NotNull(GameObject.Find("Main"));
            Assert.DoesNotContain("cann't find Bundle", _err.ToString());
            // LoadResource returns null for a bundle that isn't loaded yet (see the counting
            // test), so a hit here means boot loaded the startup bundles.
            Assert.NotNull(AssetBundleManager.Instance.LoadResource<GameObject>("prefab/ui/jinkecanvas", "jinkecanvas"));
            Assert.True(File.Exists(Path.Combine(AssetBundleManager.persistentPath, "tmpVer")));
        }

        [Fact]
        public void Update_DownloadsInstallsAndAsksForRestart()
        {
            Serve("1.1.0");
            Boot();
            Click("Update_Error/btn_retry");
            // Five frames are enough for the local server to answer and the prompt to show the
            // 1.5M size.
            Engine.RunFrames(5);
            Assert.Equal("系统检测到有更新的版本，\n共计1.5M，是否更新到最新版本？", Text("Pnl/UpdateNoticPnl/txt_content"));
            Click("Update_End/btn_yes");
            Engine.RunFrames(5);
            Assert.Equal("1.5M/1.5M", Text("Pnl/UpdateBar/txt_progress"));
            // After accepting, the downloaded bundle and the new version are in persistent storage
            // and the DLL is installed.
            Assert.Equal("{\"common\": \"v2\"}", File.ReadAllText(AssetBundleManager.persistentPath + "texture/common"));
            Assert.Equal("1.1.0", File.ReadAllText(AssetBundleManager.persistentPath + "ver"));
            Assert.True(File.Exists(AssetBundleManager.dllPath));
            // The default of 1 makes a missing key fail too, so only an explicit 0 passes.
            Assert.Equal(0, PlayerPrefs.GetInt("InstallReady", 1));
            Assert.Empty(Directory.GetFiles(AssetBundleManager.tempPath, "*", SearchOption.AllDirectories));
            // The game asks for a restart with Move and does not go on into scene 1.
            Assert.Contains("Call(onRestartGame, Move)", _out.ToString());
            Assert.Null(GameObject.Find("Main"));
        }

        [Fact]
        public void Update_ServerDown_SkipsCheckIntoGame()
        {
            // No Serve call, so nothing listens on the RES_URL port. The failed check still leads
            // into the game and never logs onUpdateComplete.
            Boot();
            Click("Update_Error/btn_retry");
            Engine.RunFrames(5);
            Assert.NotNull(GameObject.Find("Main"));
            Assert.DoesNotContain("onUpdateComplete", _out.ToString());
        }

        [Fact]
        public void Update_DllMd5Mismatch_DeletesDllAndStartsGame()
        {
            Serve("1.1.0", badMd5: true);
            Boot();
            Click("Update_Error/btn_retry");
            Engine.RunFrames(5);
            Click("Update_End/btn_yes");
            Engine.RunFrames(5);
            // The DLL that failed its hash is gone, no partial .tmp download is left, and the game
            // starts without a restart call.
            Assert.False(File.Exists(AssetBundleManager.dllPath));
            Assert.Empty(Directory.GetFiles(AssetBundleManager.tempPath, "*.tmp"));
            Assert.NotNull(GameObject.Find("Main"));
            Assert.DoesNotContain("onRestartGame", _out.ToString());
        }

        [Fact]
        public void Update_RemoteManifestMissing_FailsIntoGameWithoutAsking()
        {
            // Serve returns the server folder, so the remote manifest can be deleted before the
            // check asks for it.
            File.Delete(Path.Combine(Serve("1.1.0"), "StreamingAssets"));
            Boot();
            Click("Update_Error/btn_retry");
            Engine.RunFrames(5);
            Assert.Contains("RemoteManifestConnectError", _err.ToString());
            Assert.NotNull(GameObject.Find("Main"));
        }

        [Fact]
        public void Download_DiskFull_StopsWithAnError()
        {
            string body = Path.Combine(_root, "body");
            // This test doesn't call Serve or Boot, so nothing else creates _root, and Dispose
            // deletes it.
            Directory.CreateDirectory(_root);
            File.WriteAllBytes(body, new byte[40000]);
            int received = 0;
            UnityEngine.Experimental.Networking.UnityWebRequest request = new UnityEngine.Experimental.Networking.UnityWebRequest("file://" + body, "GET");
            // /dev/full fails every write for lack of space, so the handler's first write fails
            // before any progress is reported, and received stays 0.
            request.downloadHandler = new MDownloadHandler("/dev/full", n => received += n);
            // The result is checked right after Send, so the request has to finish within this
            // call in this environment.
            request.Send();
            Assert.True(request.isError);
            Assert.Equal(0, received);
        }

        [Fact]
        public void Update_MajorVersion_AsksForNewPackage()
        {
            Serve("2.0.0");
            Boot();
            Click("Update_Error/btn_retry");
            Engine.RunFrames(5);
            // A jump to 2.0.0 from 1.0.0 shows a notice instead of the download prompt.
            Assert.Equal("当前版本过旧，请及时更新！", Text("Pnl/UpdateNoticPnl/txt_content"));
        }

        [Fact]
        public void DllCheck_ShippedVersionChanged_DeletesTmpVerAndRestarts()
        {
            Directory.CreateDirectory(AssetBundleManager.persistentPath);
            // A stored tmpVer of 0.9.0 differs from the shipped 1.0.0. Boot deletes it and
            // requests a restart with DontMove, where a finished update uses Move.
            File.WriteAllText(AssetBundleManager.persistentPath + "tmpVer", "0.9.0");
            Boot();
            Assert.False(File.Exists(AssetBundleManager.persistentPath + "tmpVer"));
            Assert.Contains("Call(onRestartGame, DontMove)", _out.ToString());
        }

        void InitRecord()
        {
            // The manager is built on its own GameObject without the boot scene. The callback must
            // report success, and two frames let it arrive.
            new GameObject("AssetBundleHub").AddComponent<AssetBundleManager>().InitRecord(ok => Assert.True(ok));
            Engine.RunFrames(2);
        }

        void Persist(string name, string json)
        {
            // The name is appended without a separator, so persistentPath must end with one.
            string path = AssetBundleManager.persistentPath + name;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
        }

        [Fact]
        public void InitRecord_PersistentBundleWinsOnlyWhenHashDiffers()
        {
            string shipped = File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "StreamingAssets"));
            string signin = shipped.Substring(shipped.IndexOf("texture/signin ") + 15, 32);
            // The persistent manifest repeats the shipped hash for texture/signin and gives
            // texture/common the MD5 of one zero byte, so only that one differs. It adds
            // bgm/battle and leaves out texture/firstbuy.
            Persist("StreamingAssets", "{\"assetbundlemanifest\": \"texture/signin " + signin + "\\ntexture/common " + Md5(new byte[1]) + "\\nbgm/battle 01\"}");
            Persist("texture/signin", "{\"signin\": \"persistent\"}");
            Persist("texture/common", "{\"common\": \"persistent\"}");
            Persist("bgm/battle", "{\"Battle\": \"\"}");
            InitRecord();
            AssetBundleManager abm = AssetBundleManager.Instance;
            // When the hashes match, the shipped signin bundle is used, whose text is empty, and
            // the persistent copy is ignored.
            Assert.Equal("", abm.LoadResourceByAll<TextAsset>("texture/signin", "signin").text);
            // When the hash differs, the persistent copy wins.
            Assert.Equal("persistent", abm.LoadResourceByAll<TextAsset>("texture/common", "common").text);
            // texture/firstbuy is not in the persistent manifest, so it resolves to null.
            Assert.Null(abm.LoadResourceByAll<TextAsset>("texture/firstbuy", "firstbuy"));
            AudioClip clip = null;
            string unknown = "none";
            abm.StartCoroutine(abm.LoadMusic("bgm", "Battle", c => clip = c));
            // LoadMusic is a coroutine that passes the clip to its callback. An unknown name gives
            // null, which overwrites the "none" marker.
            abm.StartCoroutine(abm.LoadMusic("bgm", "Nope", c => unknown = c == null ? null : "clip"));
            Engine.RunFrames(2);
            Assert.Equal("Battle", clip.name);
            Assert.Null(unknown);
        }

        [Fact]
        public void DynamicBundles_AreCountedAndUnloadedAtZero()
        {
            InitRecord();
            AssetBundleManager abm = AssetBundleManager.Instance;
            // LoadResource only finds bundles that are already loaded. LoadResourceByAll loads on
            // demand, and it is called twice below.
            Assert.Null(abm.LoadResource<TextAsset>("texture/common", "common"));
            TextAsset first = abm.LoadResourceByAll<TextAsset>("texture/common", "common");
            abm.LoadResourceByAll<TextAsset>("texture/common", "common");
            // The bundle is still referenced by the lookups, so releasing unused bundles keeps it.
            abm.UnloadUnusedABundle();
            Assert.NotNull(abm.LoadResource<TextAsset>("texture/common", "common"));
            abm.UnloadAssetBundles(new List<string> { "texture/common" });
            abm.UnloadUnusedABundle();
            Assert.Null(abm.LoadResource<TextAsset>("texture/common", "common"));
            // Assert.True(first == null) is used because Unity's overloaded == treats an asset
            // from an unloaded bundle as null, while Assert.Null only checks the reference.
            Assert.True(first == null);

            // A bundle that LoadDynamicABundles loaded and nothing looked up goes at the next release.
            abm.LoadDynamicABundles(new List<string> { "texture/signin" }, ok => Assert.True(ok));
            Engine.RunFrames(2);
            abm.UnloadUnusedABundle();
            Assert.Null(abm.LoadResource<TextAsset>("texture/signin", "signin"));
        }
    }
}
