/*
 * Displays one goal: icon, count text, description, progress bar, and an achieved or failed badge.
 * SetGoalType picks the sprite, text keys and progress bar for the type. SetValue updates the
 * count text, and for button and gem goals it asks the goal manager for the status once the count
 * reaches zero. SetAchieved swaps the badge and plays its sequence. Reset clears the stored value
 * and status, so the next SetValue and SetAchieved calls always take effect.
 */
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.Logic;
using Renrebex.Sequencer;
using Renrebex.UI;
using Bradalia.Raven;
using UnityEngine;
using UnityEngine.UI;
using ControllerClass = Renrebex.ColorSwitch.UI.GoalUiController;

namespace Renrebex.ColorSwitch.UI {
  public class GoalUiController : MonoBehaviour {
    [SerializeField]
    [Header("UI Components")]
    private Image GoalIconImg;
    [SerializeField] private Image GoalIconGlowImg;
    [SerializeField] private Localizer GoalShort;
    [SerializeField] private Localizer GoalDescription;
    [SerializeField] private AtlasImage GoalAchievedImage;
    [SerializeField] private RavenSequence GoalAchievedSequence;
    [SerializeField] private RavenSequence GoalFailedSequence;
    [SerializeField] private RavenSequence GoalProgressSequence;
    [SerializeField] private CSProgressBarController GoalProgressBar;

    [SerializeField] [Header("Sprites")] private Sprite GoalIconButtonSprite;
    [SerializeField] private Sprite GoalIconGlueSprite;
    [SerializeField] private Sprite GoalIconPatchesSprite;
    [SerializeField] private Sprite GoalIconUndertileSprite;
    [SerializeField] private Sprite GoalIconBoxSprite;
    [SerializeField] private Sprite GoalIconInkSprite;
    [SerializeField] private Sprite GoalIconScoreSprite;
    [SerializeField] private Sprite GoalIconRemoveShiftersSprite;

    /// <summary>
    /// Stored so repeated SetValue and SetAchieved calls with the same input do nothing.
    /// </summary>
    private int          CurrentValue;
    private GoalType     CurrentGoalType;
    private GoalStatus   CurrentGoalStatus;

    /// <summary>
    /// Names passed to AtlasImage to pick the badge's sprite and material.
    /// </summary>
    private const string CompletedGoalTextureName = "GoalReachedIcon_UI_TEX";
    private const string IncompleteGoalTextureName = "GoalFailedIcon_UI_TEX";

    public void Reset() {
      // int.MinValue differs from any value a goal will report, so the next SetValue always runs.
      // A zero scale hides the badge until a status sequence plays.
      CurrentValue = int.MinValue;
      GoalAchievedImage.transform.localScale = Vector3.zero;
      CurrentGoalStatus = GoalStatus.NONE;

      if(GoalProgressBar != null)
        GoalProgressBar.Reset(0);
    }

    /// <summary>
    /// The force argument is not read. The method returns early if there is no badge image or the
    /// status is unchanged. Achieved plays its sequence and posts a message event; Failed plays its
    /// own sequence; any other status hides the badge by scale. When animate is false, the sequence
    /// jumps straight to its end.
    /// </summary>
    public void SetAchieved(GoalStatus goalStatus, bool force, bool animate) {
      if (GoalAchievedImage == null)
        return;

      if (CurrentGoalStatus == goalStatus)
        return;

      CurrentGoalStatus = goalStatus;

      GoalAchievedImage.SetSpriteAndMaterialWithName(goalStatus == GoalStatus.Achieved
        ? CompletedGoalTextureName
        : IncompleteGoalTextureName);

      if (goalStatus == GoalStatus.Achieved) {
        GoalAchievedSequence.Play(false, !animate);
        Manager<MessageEventManager>.Instance.Post(-1736305249, 0);
      }
      else if (goalStatus == GoalStatus.Failed) {
        GoalFailedSequence.Play(false, !animate);
      }
      else {
        GoalAchievedImage.transform.localScale = Vector3.zero;
      }
    }

    public void SetValue(int value) {
      
      // Ink goals keep the text set by SetGoalType; numeric values never replace it, and the
      // progress sequence is not played.
      if (CurrentGoalType == GoalType.CleanInk) {
        return;
      }
      
      if (CurrentValue == value)
        return;

      CurrentValue = value;

      // A negative value is still stored and still plays the progress sequence, but leaves the
      // text unchanged.
      if (value >= 0) {
        GoalShort.GetText().text = StringFormatHelper.FormatWithHairSpace(value);
      }

      // Only flyout goals get their status here; GameModeUIController sets the others each frame.
      if (value == 0 && IsFlyoutAnimatedGoal(CurrentGoalType)) {
        GoalStatus goalStatus = GameManager.Instance.BoardLogic.GoalManager.GoalAchievedStatus(CurrentGoalType);
        SetAchieved(goalStatus, false, true);
      }

      // Plays on every changed value, including the first one after Reset.
      GoalProgressSequence.Play(true);
    }

    public bool IsFlyoutAnimatedGoal(GoalType goal) {
      return goal == GoalType.Buttons || goal == GoalType.Gems;
    }

    private void RenderGoalSprite(Sprite sprite) {
      GoalIconImg.sprite = sprite;
      if (GoalIconGlowImg == null)
        return;
      GoalIconGlowImg.sprite = sprite;
    }

    /// <summary>
    /// The object is activated first and deactivated only for None. Star goals use the score sprite
    /// and show the progress bar, while every other type hides it. Glue and CleanInk also set the
    /// short text from a key. Types with no case keep the previous sprite.
    /// </summary>
    public void SetGoalType(GoalType goalType, int amount) {
      CurrentGoalType = goalType;
      gameObject.SetActive(true);

      bool showProgressBar = false;

      switch (goalType) {
        case GoalType.None:
          gameObject.SetActive(false);
          break;
        case GoalType.Star1:
        case GoalType.Star2:
        case GoalType.Star3:

          RenderGoalSprite(GoalIconScoreSprite);

          showProgressBar = true;

          break;

        case GoalType.CollectAll:
          RenderGoalSprite(GoalIconPatchesSprite);
          break;
        case GoalType.Buttons:
          RenderGoalSprite(GoalIconButtonSprite);
          break;
        case GoalType.Glue:
          RenderGoalSprite(GoalIconGlueSprite);
          if (GoalShort != null)
            GoalShort.Localize(GetGoalTextKey(goalType, amount, true));
          break;
        case GoalType.Gems:
          RenderGoalSprite(GoalIconUndertileSprite);
          break;
        case GoalType.ClearBoxes:
          RenderGoalSprite(GoalIconBoxSprite);
          break;
        case GoalType.CleanInk:
          RenderGoalSprite(GoalIconInkSprite);
          if (GoalShort != null)
            GoalShort.Localize(GetGoalTextKey(goalType, amount));
          break;
        case GoalType.RemoveShifters:
          RenderGoalSprite(GoalIconRemoveShiftersSprite);
          break;
      }

      if (GoalProgressBar != null && GoalProgressBar.gameObject.activeSelf != showProgressBar) {
        GoalProgressBar.gameObject.SetActive(showProgressBar);
      }

      if (GoalDescription != null) {
        // The amount is formatted with hair spaces and wrapped in a colour tag, then passed as the
        // format argument of the localized description.
        var goalValueString = string.Format("<color=#fffc18>{0}</color>", StringFormatHelper.FormatWithHairSpace(amount));
        GoalDescription.Localize(GetGoalTextKey(goalType, amount), goalValueString);
      }
    }

    /// <summary>
    /// Maps a goal type to a localization key. Counted goals use a ".one" key when the amount is 1:
    /// Buttons with 1 gives "gameover.mode.buttons.one", and with 3 gives "gameover.mode.buttons".
    /// shortText matters only for Glue. None returns null and unlisted types throw.
    /// </summary>
    private string GetGoalTextKey(GoalType type, int goal, bool shortText = false) {
      string key = null;

      switch (type) {
        case GoalType.None:
          break;

        case GoalType.CleanInk:
          key = "gameover.mode.ink";
          break;

        case GoalType.RemoveShifters:
          key = goal == 1 ? "gameover.mode.shifters.one" : "gameover.mode.shifters";
          break;

        case GoalType.ClearBoxes:
          key = goal == 1 ? "gameover.mode.clear_boxes.one" : "gameover.mode.clear_boxes";
          break;

        case GoalType.Star1:
        case GoalType.Star2:
        case GoalType.Star3:
          key = "gameover.mode.score";
          break;

        case GoalType.CollectAll:
          key = "gameover.mode.collect";
          break;

        case GoalType.Buttons:
          key = goal == 1 ? "gameover.mode.buttons.one" : "gameover.mode.buttons";
          break;

        case GoalType.Glue:
          key = shortText ? "game.mode.glue" : "gameover.mode.glue";
          break;

        case GoalType.Gems:
          key = goal == 1 ? "gameover.mode.dust.one" : "gameover.mode.dust";
          break;

        default:
          throw new System.NotImplementedException("Game mode not implemented: " + type);
      }

      return key;
    }
  }
}
