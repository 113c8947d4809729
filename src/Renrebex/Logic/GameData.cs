using Renrebex.ColorSwitch.GameLogic;

namespace Renrebex.Logic {
	/// <summary>
	/// One playable level: its number as shown, its place in the level sequence and its data.
	/// </summary>
	public class GameData {
		public int DisplayLevel { get; private set; }
		public int WorldIndex { get; private set; }
		public int StageIndex { get; private set; }
		public int LevelIndex { get; private set; }
		public CSLevelData LevelData { get; private set; }

		public BackgroundTextureType BackgroundTextureType {
			get { return this.LevelData.BackgroundTextureType; }
		}

		public GameData(int displayLevel, int worldIndex, int stageIndex, int levelIndex, CSLevelData levelData) {
			this.DisplayLevel = displayLevel;
			this.WorldIndex = worldIndex;
			this.StageIndex = stageIndex;
			this.LevelIndex = levelIndex;
			this.LevelData = levelData;
		}
	}
}
