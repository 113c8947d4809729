/*
 * Drives the startup update screen. It caches UI references from its children, plays a short
 * loading fill, then reacts to the base update flow's callbacks (check end, progress, failure,
 * completion) by showing the notice or error panel, filling the progress bar, and finally loading
 * extra asset bundles and switching to scene 1. Button handlers and some failure callbacks funnel
 * into OnButtonClick, whose "retry" branch uses the stored _ecode to choose between restarting the
 * resource download and rerunning the check. isJumpUpdate and DisableUpdate decide whether
 * completion makes the onRestartGame activity call or goes straight into the game.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Mideno.Common;
using MelviTec;
using System.Collections.Generic;

public class CSUpdateBehaviour : UpdateBehaviour
{
	private Transform _updateNoticPnl;
	private Text _txt_content;
	private Transform _update_End;
	private Button _btn_yes;
	private Button _btn_no;
	private Transform _update_Error;
	private Button _btn_retry;
	private Button _btn_noByError;
	private Transform _UpdateBar;

	private Image _bar_slider;
	private Text _txt_progress;
	private Text _txt_size;
	private Text _txt_ver;

	private long _totalSize;
	private float _progress;
	private ECode _ecode;

	/// <summary>
	/// Set when the user declines or a bundle download/load fails; OnUpdateComplete then goes to
	/// the game instead of making the onRestartGame call, even if a DLL update is needed.
	/// </summary>
	private bool isJumpUpdate = false;

	[SerializeField]
	private bool _disableUpdate = false;
	public override bool DisableUpdate
	{
		get { return _disableUpdate; }
		protected set { _disableUpdate = value; }
	}
	
	public static long lastDownloadSize = 0;

	public override void Awake()
	{
		WSLog.Log("GameStart");
		// StartGame reads UpdateBehaviour.INSTANCE.DisableUpdate, which resolves to this object
		// once it is assigned here.
		INSTANCE = this;
		base.Awake ();
		// Paths are relative to this transform; a missing child makes Find return null and the
		// next GetComponent throw, ending Awake before init wires the buttons.
		_updateNoticPnl = transform.Find ("Pnl/UpdateNoticPnl");
		_txt_content = _updateNoticPnl.Find ("txt_content").GetComponent<Text> ();
		_update_End = _updateNoticPnl.Find ("Update_End");
		_btn_yes = _update_End.Find ("btn_yes").GetComponent<Button> ();
		_btn_no = _update_End.Find ("btn_no").GetComponent<Button> ();
		_update_Error = _updateNoticPnl.Find ("Update_Error");
		_btn_retry = _update_Error.Find ("btn_retry").GetComponent<Button> ();
		_btn_noByError = _update_Error.Find ("btn_noByError").GetComponent<Button> ();
		_UpdateBar = transform.Find ("Pnl/UpdateBar");
		_bar_slider = _UpdateBar.Find ("bar_slider").GetComponent<Image> ();
		_txt_progress = _UpdateBar.Find ("txt_progress").GetComponent<Text> ();
		_txt_size = _UpdateBar.Find ("txt_size").GetComponent<Text> ();
		_txt_ver = transform.Find ("Pnl/txt_ver").GetComponent<Text> ();
        loading = transform.Find("Pnl/loadingBg/loadingBg2").GetComponent<Image>();
		init ();
	}

	void Start(){
		_txt_ver.text = AppInfo.Instance.versionName;
        StartCoroutine(ShowLoading());
    }

    Image loading;
    System.Collections.IEnumerator ShowLoading()
    {
        // Each yield waits one frame, so the image fills over 100 frames (frame 50 gives 0.5)
        // before OnCancleUpdateInit is given the GoToGame callback.
        for(int i = 1; i <= 100; i++)
        {
            if (loading != null)
            {
                loading.fillAmount = i / 100.0f;
            }
            yield return 0;
        }
        UpdateManager.INSTANCE.OnCancleUpdateInit(() => { GoToGame(); });
    }

	void init(){
		_btn_yes.onClick.AddListener( () => { OnButtonClick("yes"); });
		_btn_no.onClick.AddListener( () => { OnButtonClick("no"); });
		// Declining after an error sets _disableUpdate, which suppresses both Android activity
		// calls later; clearing _ecode sends the retry branch to StartUpdateCheck.
		_btn_noByError.onClick.AddListener( () => { 
			_disableUpdate = true;
			_ecode = ECode.None;
			OnButtonClick("retry"); 
		});
		_btn_retry.onClick.AddListener( () => { 
			_ecode = ECode.None;
			OnButtonClick("retry"); 
		});
	}
	
	void OnButtonClick(string type){
		switch (type) {
		case "yes":
			_updateNoticPnl.gameObject.SetActive(false);
			if (AppInfo.Instance.IsFullUpdate ()) {		// 全包更新
				UpdateManager.INSTANCE.OnCancleUpdateInit(() => {
					GoToGame();
				});
			} else {
				StartUpdateSource (); 
				_UpdateBar.gameObject.SetActive(true);
			}
			break;
		case "no":
			isJumpUpdate = true;
			_updateNoticPnl.gameObject.SetActive(false);
			UpdateManager.INSTANCE.OnCancleUpdateInit(() => {
				GoToGame();
			});
			break;
		case "retry":
			// Only bundle download or load failures resume the resource download; any other code
			// reruns the version check.
			switch (_ecode) {
			case ECode.DownloadAssetBundleFail:
			case ECode.LoadABundleFail:
				StartUpdateSource ();
				break;
			default:
				StartUpdateCheck ();
				break;
			}
			_updateNoticPnl.gameObject.SetActive(false);
			break;
		default:
			break;
		}
	}
	
	public override void OnUpdateCheckEnd (string verCode, int totalAmount, long totalSize ,string mType)
	{
		_totalSize = totalSize;
		// Bytes to megabytes with one decimal, e.g. 3670016 bytes gives "3.5".
		string size = (totalSize / (1024f * 1024f)).ToString ("0.0");
		// A zero size means nothing to download, so completion runs at once and the notice panel
		// is never shown.
		if (_totalSize == 0) {
			OnUpdateComplete ();
		} else {
			ShowCheckEnd(size);
		}
		_txt_size.text = string.Format ("正在下载新资源({0}M)", size);
	}

	private void ShowCheckEnd (string size) {
		_txt_size.text = string.Format ("正在下载新资源({0}M)", size);
		_updateNoticPnl.gameObject.SetActive(true);
		_update_End.gameObject.SetActive(true);
		_update_Error.gameObject.SetActive(false);
		UpdateEndDeal (AppInfo.Instance.remoteVerCfg.type,size);
	}
	
	private void UpdateEndDeal (string type, string size){
		// A full update forces the "0" layout, which keeps the no button visible; type "1" hides
		// it, leaving yes as the only choice, and other types keep whatever layout was last set.
		if (AppInfo.Instance.IsFullUpdate ()) {
			_txt_content.text = "当前版本过旧，请及时更新！";
			type = "0";
		} else {
			_txt_content.text = string.Format ("系统检测到有更新的版本，\n共计{0}M，是否更新到最新版本？", size);
		}
		switch (type) {
		case "0":
			_btn_yes.GetComponent<RectTransform>().offsetMax = new Vector2(-119, _btn_yes.GetComponent<RectTransform>().offsetMax.y);
			_btn_yes.GetComponent<RectTransform>().offsetMin = new Vector2(-277, _btn_yes.GetComponent<RectTransform>().offsetMin.y);
			_btn_no.gameObject.SetActive(true);
			break;
		case "1":
			_btn_yes.GetComponent<RectTransform>().offsetMax = new Vector2(57, _btn_yes.GetComponent<RectTransform>().offsetMax.y);
			_btn_yes.GetComponent<RectTransform>().offsetMin = new Vector2(-100, _btn_yes.GetComponent<RectTransform>().offsetMin.y);
			_btn_no.gameObject.SetActive(false);
			break;
		default:
			break;
		}
		
	}
	
	/// <summary>
	/// Bundle failures skip the update and enter the game; every other code disables the update and
	/// reruns the check through the retry path.
	/// </summary>
	public override void OnUpdateFail (ECode code, string msg)
	{
		_ecode = code;
		switch (_ecode) {
		case ECode.DownloadAssetBundleFail:
		case ECode.LoadABundleFail:
			isJumpUpdate = true;
			UpdateManager.INSTANCE.OnCancleUpdateInit(() => {
				GoToGame();
			});
			break;
		default:
			_disableUpdate = true;
			_ecode = ECode.None;
			OnButtonClick("retry"); 
			break;
		}
	}
	
	private void ShowOnFail (ECode code, string msg) {
		_updateNoticPnl.gameObject.SetActive(true);
		_update_End.gameObject.SetActive(false);
		_update_Error.gameObject.SetActive(true);
		switch (code) {
		case ECode.NotConnected:
			  // NotConnected gets fixed text; other codes show the enum's numeric value, which
			  // GetHashCode returns for an enum.
			  _txt_content.text = string.Format ("网络连接失败", code.GetHashCode ());
			break;
		default:
			_txt_content.text = string.Format ("错误码{0}", code.GetHashCode ());
			break;
		}
	}
	
	public override void OnUpdateProgress (int completeAmount, int completeSize)
	{
		// Fraction of the total, e.g. 524288 of 1048576 bytes gives 0.5, displayed as "0.5M/1.0M".
		_progress = (completeSize) / ((float)_totalSize);
		_txt_progress.text = (completeSize / (1024f * 1024f)).ToString ("0.0") + "M/" + 
			(_totalSize / (1024f * 1024f)).ToString ("0.0") + "M";
	}
	
	void FixedUpdate(){
		_bar_slider.fillAmount = _progress;
	}
	
	public override void OnUpdateComplete ()
	{
		// fillAmount is clamped to 0–1, so this shows a full bar.
		_progress = 100f;
		// If a DLL update is needed and was not skipped but DisableUpdate is true, neither branch
		// acts and the game is not started here.
		if (AppInfo.Instance.IsNeedUpdateDll() && !isJumpUpdate) {
			if (!DisableUpdate) {
				AndroidManager.Instance.ActivityCall("onRestartGame", "Move");
			}
		} else {
			GoToGame();
		}
	}
	
	private void GoToGame () {
        List<string> assetList = new List<string>() {
            "prefab/ui/jinkecanvas",
            "prefab/ui/dialogs/dialogtips",
            "prefab/ui/dialogs/firstbuy",
            "prefab/ui/dialogs/signin",

            "texture/common",
            "texture/firstbuy",
            "texture/signin",
        };
        // The callback ignores its bool, so the game starts whether or not the bundles loaded.
        AssetBundleManager.Instance.LoadDynamicABundles(assetList, (bool b) =>
        {
            StartCoroutine(StartGame());
        });
	}
	
	/// <summary>
	/// LoadScene takes effect on the next frame, so the second yield lets scene 1 load before the
	/// onUpdateComplete activity call.
	/// </summary>
	System.Collections.IEnumerator StartGame () {
		yield return null;
        SceneManager.LoadScene (1);      
		yield return null;
		if (!UpdateBehaviour.INSTANCE.DisableUpdate) {
			AndroidManager.Instance.ActivityCall("onUpdateComplete");
		}
	}
}
