using Renrebex.ColorSwitch.GameLogic;
using Renrebex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.UI {
  /// <summary>
  /// Top of the game screen: the level, the moves left, the score and the goals panel.
  /// </summary>
  public class TopPanelController : UIBehaviour {
    [SerializeField] public  GameModeUIController GameModeUIController;
    [SerializeField] private Localizer            LevelTxt;
    [SerializeField] private Text                 MovesTxt;
    [SerializeField] private Text                 ScoreTxt;

    /// <summary>
    /// True while the panel is not on screen; blocks then have no goal to fly to.
    /// </summary>
    public bool IsHidden {
      get { return !gameObject.activeInHierarchy; }
    }

    /// <summary>
    /// The goal's value as the goals panel shows it, -1 for a goal it does not show.
    /// </summary>
    public int GetGoalValue(GoalType goalType) {
      return GameModeUIController.GameModeUiData.GetGoalValue(goalType);
    }

    public void SetLevel(int level) {
      LevelTxt.Localize("game.level", level);
    }

    public void SetMoves(int movesLeft) {
      MovesTxt.text = movesLeft.ToString();
    }

    public void SetScore(int score) {
      ScoreTxt.text = StringFormatHelper.FormatWithHairSpace(score);
    }
  }
}
