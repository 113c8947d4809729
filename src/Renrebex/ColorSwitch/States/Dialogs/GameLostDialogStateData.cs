using System.Collections.Generic;
using Renrebex.Logic;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.States.Scene;

namespace Renrebex.ColorSwitch.States.Dialogs {
	/// <summary>
	/// What the save-me and level-failed dialogs show: the level, the goals not reached and where
	/// the player goes afterwards.
	/// </summary>
	public class GameLostDialogStateData {
		public readonly GameData GameData;
		public readonly List<GoalType> FailedGoals;

		public GameLostDialogStateData(GameData gameData, LevelTreeSceneStateControllerData sceneData, List<GoalType> failedGoals) {
			this.GameData = gameData;
			this.FailedGoals = failedGoals;
		}
	}
}
