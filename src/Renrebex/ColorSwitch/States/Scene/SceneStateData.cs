using Renrebex.Logic;
using Renrebex.ColorSwitch.GameLogic.Board;

namespace Renrebex.ColorSwitch.States.Scene {
	public enum GameExitTrigger {
		Win,
		Lose,
		Quit
	}

	/// <summary>
	/// A won level's result and the level that follows it; left empty for a lost level.
	/// </summary>
	public class CompleteLevelInfo {
		public int DisplayLevel;
		public int Score;
		public int StarCount;
		public GameData NextLevel;
	}

	/// <summary>
	/// Where the player goes after a level: its result, whether it was the furthest level reached
	/// and the game it was played in.
	/// </summary>
	public class LevelTreeSceneStateControllerData {
		public readonly CompleteLevelInfo LevelInfo;
		public readonly bool IsCurrentLevel;

		public LevelTreeSceneStateControllerData(CompleteLevelInfo levelInfo, bool isCurrentLevel, GameManager gameManager) {
			this.LevelInfo = levelInfo;
			this.IsCurrentLevel = isCurrentLevel;
		}
	}

	/// <summary>
	/// The level the pre-game sets up; Restart when it is played again straight after a loss.
	/// </summary>
	public class PreGameSceneStateControllerData {
		public readonly GameData GameData;
		public readonly bool Restart;

		public PreGameSceneStateControllerData(GameData gameData, bool restart) {
			this.GameData = gameData;
			this.Restart = restart;
		}
	}
}
