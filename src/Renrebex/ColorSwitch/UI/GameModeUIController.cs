/*
 * Draws one or two level goals from a GameModeUiData object that Update reads every frame. When
 * that object's Reset flag is set, Update clears the flag, resets both goal widgets, sets layout
 * heights and goal types, and relocalizes the header. Every frame it then pushes both goal values
 * and the achieved status of goals that are not flyout goals. GoalUiController skips values that
 * have not changed.
 */
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.UI;
using Renrebex.UI;
using UnityEngine;
using ControllerClass = Renrebex.ColorSwitch.UI.GameModeUIController;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.UI {
  public class GameModeUIController : MonoBehaviour {
    [SerializeField]
    [Header("UI Components")]
    private Localizer GoalModeTxt;
    [SerializeField]
    [Header("Game modes")]
    private GoalUiController GameModeGoal1;
    [SerializeField] private GoalUiController GameModeGoal2;

    [Header ("Goal labels")]
    [SerializeField] private LayoutElement Goal1LayoutElement;
    [SerializeField] private LayoutElement Goal2LayoutElement;

    [SerializeField] private LayoutElement GameModeIconLayout1;
    [SerializeField] private LayoutElement GameModeIconLayout2;

    [SerializeField] private float SingleGoalHeight = 100;
    [SerializeField] private float DoubleGoalHeight = 77.05f;

    private int GoalScore;
    private int GoalScoreStars;

    /// <summary>
    /// SetData replaces this instance. The code that writes goal data must hold the same instance,
    /// because Update reads it directly.
    /// </summary>
    public GameModeUiData GameModeUiData = new GameModeUiData();
    
    public void SetData(GameModeUiData panelData) {
      GameModeUiData = panelData;

      // SetData uses game.mode keys and the Reset branch uses game.header keys; the header text
      // comes from whichever ran last.
      GoalModeTxt.Localize(GameModeUiData.AreMultipleGoals ? "game.mode.goals" : "game.mode.goal");
    }

    private void Update() {
      if (this.GameModeUiData.Reset) {
        // Cleared first so the reset block runs once for each request.
        this.GameModeUiData.Reset = false;
        this.GameModeGoal1.Reset();
        this.GameModeGoal2.Reset();
        // Both goal label layout elements are enabled only when there are two goals.
        this.Goal1LayoutElement.enabled = this.Goal2LayoutElement.enabled = this.GameModeUiData.AreMultipleGoals;

        if (this.GameModeUiData.AreMultipleGoals) {
          this.GameModeIconLayout2.preferredHeight = this.GameModeIconLayout1.preferredHeight = this.DoubleGoalHeight;
        }
        else {
          // With one goal only the first icon height is set; the second keeps whatever height it
          // had before.
          this.GameModeIconLayout1.preferredHeight = this.SingleGoalHeight;
        }

        this.GameModeGoal1.SetGoalType(this.GameModeUiData.Goal1Type, this.GameModeUiData.Goal1Value);
        this.GameModeGoal2.SetGoalType(this.GameModeUiData.Goal2Type, this.GameModeUiData.Goal2Value);

        GoalModeTxt.Localize(GameModeUiData.AreMultipleGoals ? "game.header.goals" : "game.header.goal");
      }

      // Sent every frame; GoalUiController.SetValue returns early when the value has not changed.
      this.GameModeGoal1.SetValue(this.GameModeUiData.Goal1Value);
      this.GameModeGoal2.SetValue(this.GameModeUiData.Goal2Value);

      // Button and gem goals are skipped here, because GoalUiController.SetValue sets their status
      // when their count reaches zero.
      if (!this.GameModeGoal1.IsFlyoutAnimatedGoal(this.GameModeUiData.Goal1Type)) {
        this.GameModeGoal1.SetAchieved(this.GameModeUiData.Goal1Achieved, true, true);
      }

      if (!this.GameModeGoal1.IsFlyoutAnimatedGoal(this.GameModeUiData.Goal2Type)) {
        this.GameModeGoal2.SetAchieved(this.GameModeUiData.Goal2Achieved, true, true);
      }
      
    }
  }
}
