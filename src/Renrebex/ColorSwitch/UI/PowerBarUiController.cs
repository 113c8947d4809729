using Renrebex.ColorSwitch.GameLogic.Board;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.UI {
  /// <summary>
  /// The power bar: shows the power-bar progress of the bottom panel's data whenever it changes,
  /// and an info popup that its button toggles.
  /// </summary>
  public class PowerBarUiController : UIBehaviour {
    public static PowerBarUiController Instance { get; private set; }

    [SerializeField] private CSProgressBarController ProgressBar;
    [SerializeField] private Button                  InfoButton;
    [SerializeField] private GameObject              InfoPopup;

    private BottomPanelData PanelData;
    private int             ShownProgress    = -1;
    private int             ShownMaxProgress = -1;

    public bool IsInfoPopupOpen {
      get { return InfoPopup.activeSelf; }
    }

    protected override void Awake() {
      base.Awake();
      Instance = this;
      InfoButton.onClick.AddListener(TogglePopup);
    }

    protected override void OnDestroy() {
      base.OnDestroy();
      if (Instance == this) {
        Instance = null;
      }
    }

    public void SetData(BottomPanelData panelData) {
      PanelData = panelData;
    }

    public void SetEnabled(bool enabled) {
      InfoButton.interactable = enabled;
    }

    public void TogglePopup() {
      InfoPopup.SetActive(!InfoPopup.activeSelf);
    }

    /// <summary>
    /// The full bar empties into the block it gives; the power-up manager publishes the progress
    /// carried past the full bar, which the bar shows at once.
    /// </summary>
    public void PlayPowerBarDrainAnimation() {
      GameManager.Instance.PowerUpManager.OnPowerBarProgressUiUpdateCallback(0);
      Update();
    }

    private void Update() {
      if (PanelData == null || (PanelData.PowerBarProgress == ShownProgress && PanelData.PowerBarMaxProgress == ShownMaxProgress)) {
        return;
      }

      ShownProgress    = PanelData.PowerBarProgress;
      ShownMaxProgress = PanelData.PowerBarMaxProgress;
      ProgressBar.SetProgress(ShownProgress, ShownMaxProgress);
    }
  }
}
