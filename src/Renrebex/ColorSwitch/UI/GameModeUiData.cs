/*
 * Holds the type, count and status of up to two goals, plus the game-over and reset flags that
 * GameModeUIController reads. Callers name a goal by its type, and the methods route it to the
 * slot that holds that type. UpdateGameMode must therefore run first, and a type found in neither
 * slot is ignored.
 */
using Renrebex.ColorSwitch.GameLogic;

namespace Renrebex.ColorSwitch.UI {
  public class GameModeUiData {
    public GoalType Goal1Type { get; private set; }
    public GoalType Goal2Type { get; private set; }
    public int Goal1Value { get; private set; }
    public int Goal2Value { get; private set; }
    public GoalStatus Goal1Achieved { get; private set; }
    public GoalStatus Goal2Achieved { get; private set; }
    public bool GameOver { get; set; }
    public bool Reset { get; set; }

    /// <summary>
    /// If both slots share a type, only goal 1 is changed.
    /// </summary>
    public void UpdateGoalValue(GoalType type, int value) {
      if (type == GoalType.None)
        return;

      if (type == Goal1Type) {
        UpdateGoal1Value(value);
      }
      else if (type == Goal2Type) {
        UpdateGoal2Value(value);
      }
    }

    /// <summary>
    /// Unlike UpdateGoalValue, this jumps straight to the given value in either direction.
    /// </summary>
    public void SetGoalValue(GoalType type, int value) {
      if (type == GoalType.None)
        return;

      if (type == Goal1Type) {
        SetGoalValue1(value);
      } 
      else if (type == Goal2Type) {
        SetGoalValue2(value);
      }
    }

    private void UpdateGoal1Value(int value) {
      if (Goal1Value == value)
        return;

      // A lower value moves the count down by exactly one per call. For example, a count of 5
      // given 2 becomes 4, and repeated calls step it down to 2. A higher value is taken at once.
      if (value < Goal1Value) {
        Goal1Value -= 1;
      }
      else {
        Goal1Value = value;
      }
    }

    private void UpdateGoal2Value(int value) {
      if (Goal2Value == value)
        return;

      if (value < Goal2Value) {
        Goal2Value -= 1;
      }
      else {
        Goal2Value = value;
      }
    }

    private void SetGoalValue1(int value) {
      if (Goal1Value == value)
        return;

      Goal1Value = value;
    }

    private void SetGoalValue2(int value) {
      if (Goal2Value == value)
        return;

      Goal2Value = value;
    }

    public void UpdateGameMode(GoalType goal1, GoalType goal2) {
      Goal1Type = goal1;
      Goal2Type = goal2;
    }

    public void UpdateGoal1Achieved(GoalStatus goal) {
      if (Goal1Achieved == goal)
        return;

      Goal1Achieved = goal;
    }

    public void UpdateGoal2Achieved(GoalStatus goal) {
      if (Goal2Achieved == goal)
        return;

      Goal2Achieved = goal;
    }

    public void UpdateGameOver(bool gameOver) {
      if (GameOver == gameOver)
        return;

      GameOver = gameOver;
    }

    /// <summary>
    /// Changing the flag in either direction also clears GameOver. A call with the current value
    /// changes nothing. GameModeUIController clears Reset itself once it has handled it.
    /// </summary>
    public void UpdateReset(bool reset) {
      if (Reset == reset)
        return;

      Reset = reset;
      GameOver = false;
    }

    /// <summary>
    /// Returns -1 for a type in neither slot. Goal 1 is checked first.
    /// </summary>
    public int GetGoalValue(GoalType type) {
      if (type == Goal1Type) {
        return Goal1Value;
      }

      if (type == Goal2Type) {
        return Goal2Value;
      }

      return -1;
    }

    /// <summary>
    /// True only when both slots hold a goal other than None.
    /// </summary>
    public bool AreMultipleGoals {
      get { return Goal1Type != GoalType.None && Goal2Type != GoalType.None; }
    }
  }
}
