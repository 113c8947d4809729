/*
 * Keeps the bottom panel's values in one BottomPanelData object, which it shares with the power
 * bar controller in Awake. Game code writes values through the Update methods, and UpdateView
 * passes the bucket data to BucketController. The Show methods switch the panel, power-up buttons,
 * menu button and power bar on or off, and change active state only when it differs.
 * ShowPowerUpActivatedHint moves a power-up button under a hint container and plays the hint.
 * SetOriginalPowerupParent moves both buttons back, so the two calls are meant to be paired.
 */
using System;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.UI;
using Renrebex.ColorSwitch.UI.Controller.Boosters;
using Renrebex.Sequencer;
using Renrebex.UI;
using Bradalia.Raven;
using UnityEngine;
using UnityEngine.EventSystems;
using ControllerClass = Renrebex.ColorSwitch.UI.BottomPanelController;

namespace Renrebex.ColorSwitch.UI {
  public class BottomPanelController : UIBehaviour {
    [SerializeField]
    [Header("Components")]
    public GameObject ButtonMenu;

    [SerializeField] public CanvasGroup      CanvasGroup;
    [SerializeField] public PowerupController ColorRemoverPowerUp;
    [SerializeField] public PowerupController BombPowerUp;

    [SerializeField] private PowerBarUiController PowerBarUiController;

    [SerializeField]
    [Header("Layouts")]
    public BucketController BucketController;

    [SerializeField]
    [Header("Sequencers")]
    private SequencerSequence HideBucketVerticalSequence;

    [SerializeField] private SequencerSequence ShowBucketVerticalSequence;

    [SerializeField]
    [Header("PowerUpHint")]
    private RavenSequence PowerupHintSequence;

    [SerializeField] private AtlasImage PowerupImage;
    [SerializeField] private Localizer  PowerupHintTxt;

    [SerializeField] private Sprite PowerupOneSprite;
    [SerializeField] private Sprite PowerupTwoSprite;

    [SerializeField] private Transform PowerupPnl;

    [SerializeField] private Transform BtnBombOriginalContainer;
    [SerializeField] private Transform BtnColorRemoverOriginalContainer;

    [SerializeField] private Transform BtnBombContainer;
    [SerializeField] private Transform BtnColorRemoverContainer;

    [SerializeField] private Transform BtnBombPowerUp;
    [SerializeField] private Transform BtnColorRemoverPowerUp;

    private GameObject EdgeMeshGO;

    #region Setup

    /// <summary>
    /// True while either the power bar's info popup or the power-up manager's info popup is open.
    /// </summary>
    public bool IsAnyPopupOpen {
      get { return PowerBarUiController.IsInfoPopupOpen || GameManager.Instance.PowerUpManager.IsPowerUpInfoOpened; }
    }

    /// <summary>
    /// One instance shared by reference: Awake hands it to PowerBarUiController and the Update
    /// methods below change it, so both read the same values without copying.
    /// </summary>
    private BottomPanelData PanelData = new BottomPanelData();

    // Awake
    protected override void Awake() {
      base.Awake();

      // Gives the power bar the panel data. Replacing PanelData after this would leave the power
      // bar reading the old object.
      PowerBarUiController.SetData(PanelData);
    }

    public void SetMeshGo(GameObject edgeMeshGO) {
      EdgeMeshGO                   = edgeMeshGO;
      // Registers the board edge mesh as the hint sequence's "BoardEdgeMesh" actor, so it should
      // be set before the power-up hint is played.
      PowerupHintSequence.SetActorParameter("BoardEdgeMesh", EdgeMeshGO);
    }

    public void UpdateBucketBlock(BucketData bucketData) {
      PanelData.UpdateBucketBlock(bucketData);
    }

    public void UpdateLevel(int level) {
      PanelData.UpdateLevel(level);
    }

    public void UpdatePowerUpUsage(PowerUpType powerUpType, int usageLeft) {
      PanelData.UpdatePowerUpUsage(powerUpType, usageLeft);
    }

    public void UpdatePowerBarProgress(PowerUpType powerUpType, int points, int maxProgress) {
      PanelData.UpdatePowerBarProgress(powerUpType, points, maxProgress);
    }

    #endregion

    /// <summary>
    /// Refreshes only the bucket. The bucket is activated first and then given the latest
    /// BucketData stored by UpdateBucketBlock.
    /// </summary>
    public void UpdateView() {
      BucketController.gameObject.SetActive(true);
      BucketController.Refresh(PanelData.BucketData);
    }

    /// <summary>
    /// Restores interactivity and the menu button, then hides the panel instantly, so PanelShown
    /// ends up false.
    /// </summary>
    public void ResetUI() {
      CanvasGroup.interactable = true;
      SetEnabled(true);

      ButtonMenu.SetActive(true);
      ShowBottomPanel(false, true);
    }

    public void SetEnabled(bool enabled) {
      PowerBarUiController.SetEnabled(enabled);
      BucketController.SetEnabled(enabled);
      ColorRemoverPowerUp.SetEnabled(enabled);
      BombPowerUp.SetEnabled(enabled);
    }

    #region Animations

    public bool PanelShown { get; private set; }

    /// <summary>
    /// Hiding also stops the show sequence so the two animations do not run together. PanelShown
    /// records the requested state at once, not when the animation finishes.
    /// </summary>
    public void ShowBottomPanel(Boolean show, bool instant = false) {
      if (show) {
        ShowBucketVerticalSequence.Play(true, instant);
      } else {
        HideBucketVerticalSequence.Play(true, instant);
        ShowBucketVerticalSequence.Stop();
      }

      PanelShown = show;
    }

    /// <summary>
    /// Missing BoosterData always hides the button. Otherwise the button appears only when show is
    /// true, its UnlockLevel is at or below latestUnlockedLevel, and currentLevel is above 1. For
    /// example, UnlockLevel 5 with latestUnlockedLevel 4 stays hidden even when show is true.
    /// </summary>
    public void ShowBombPowerUp(bool show, int latestUnlockedLevel, int currentLevel) {
      if (BombPowerUp.BoosterData == null) {
        ShowObject(BombPowerUp.gameObject, false);
        return;
      }

      ShowObject(BombPowerUp.gameObject, show && BombPowerUp.BoosterData.UnlockLevel <= latestUnlockedLevel && currentLevel > 1);
    }

    /// <summary>
    /// Same rules as the bomb button, applied to the colour remover button.
    /// </summary>
    public void ShowColorRemoverPowerUp(bool show, int latestUnlockedLevel, int currentLevel) {
      if (ColorRemoverPowerUp.BoosterData == null) {
        ShowObject(ColorRemoverPowerUp.gameObject, false);
        return;
      }

      ShowObject(ColorRemoverPowerUp.gameObject, show && ColorRemoverPowerUp.BoosterData.UnlockLevel <= latestUnlockedLevel && currentLevel > 1);
    }

    public void ShowMenuButton(Boolean show) {
      ShowObject(ButtonMenu.gameObject, show);
    }

    /// <summary>
    /// Hiding the bar also closes its open info popup, so IsAnyPopupOpen does not stay true for a
    /// bar that cannot be seen.
    /// </summary>
    public void ShowPowerBar(Boolean show) {
      ShowObject(PowerBarUiController.gameObject, show);
      if (!show && PowerBarUiController.IsInfoPopupOpen) {
        PowerBarUiController.TogglePopup();
      }
    }

    /// <summary>
    /// Calls SetActive only when the object's own active flag differs from the requested state.
    /// </summary>
    private void ShowObject(GameObject gameObject, Boolean show) {
      if (gameObject.activeSelf == show) {
        return;
      }

      gameObject.SetActive(show);
    }

    #endregion

    /// <summary>
    /// True only once both power-up buttons have BoosterData assigned.
    /// </summary>
    public bool PowerupDataSet() {
      return BombPowerUp.BoosterData != null && ColorRemoverPowerUp.BoosterData != null;
    }

    /// <summary>
    /// None hides the hint and turns block hovering back on. Each of the two power-up types sets
    /// its sprite and text, moves its button into the hint container, plays Show, stops hinting and
    /// turns hovering off. Any other type throws.
    /// </summary>
    public void ShowPowerUpActivatedHint(PowerUpType powerUpType) {
      switch (powerUpType) {
        case PowerUpType.None:
          // A zero or negative panel scale counts as already hidden, so Hide is not played again.
          if (PowerupPnl.localScale.x <= 0 || PowerupPnl.localScale.y <= 0) {
            return;
          }

          PowerupHintSequence.Play("Hide", true);
          GameManager.Instance.GameUiController.HoverBlockController.IsHoverEnabled = true;
          break;
        case PowerUpType.BlockRemover:
          PowerupImage.sprite = PowerupOneSprite;
          PowerupHintTxt.Localize("info.color_bomb");
          // The worldPositionStays argument is true, so the button keeps its screen position while
          // it moves under the hint container.
          BtnBombPowerUp.transform.SetParent(BtnBombContainer, true);
          PowerupHintSequence.Play("Show");
          GameManager.Instance.StopHinting(false);
          GameManager.Instance.GameUiController.HoverBlockController.IsHoverEnabled = false;

          break;
        case PowerUpType.ColorRemover:
          PowerupImage.sprite = PowerupTwoSprite;
          PowerupHintTxt.Localize("info.color_remover");
          BtnColorRemoverPowerUp.transform.SetParent(BtnColorRemoverContainer, true);
          PowerupHintSequence.Play("Show");
          GameManager.Instance.StopHinting(false);
          GameManager.Instance.GameUiController.HoverBlockController.IsHoverEnabled = false;
          break;

        default:
          throw new NotImplementedException("Not implemented: " + powerUpType);
      }
    }

    /// <summary>
    /// Moves both buttons back to their original containers, no matter which one the hint moved.
    /// </summary>
    public void SetOriginalPowerupParent() {
      BtnColorRemoverPowerUp.transform.SetParent(BtnColorRemoverOriginalContainer, true);
      BtnBombPowerUp.transform.SetParent(BtnBombOriginalContainer, true);
    }
  }
}
