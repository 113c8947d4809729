using System.Collections.Generic;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.Hrle;
using UnityEngine;

namespace Renrebex.Logic {
	/// <summary>
	/// The levels and the furthest level reached, saved in PlayerPrefs. Level numbers go on past
	/// the level files, which repeat in order; for the difficulty config the levels are grouped in
	/// stages of LevelsPerStage in a single world.
	/// </summary>
	public class LevelManager {
		public const int LevelsPerStage = 10;
		private const string CurrentLevelKey = "CurrentLevel";

		private readonly HrleEngine hrleEngine;
		private List<CSLevelData> levels;

		public CSUniverseData Universe { get; private set; }

		public LevelManager(CSUniverseData universe, HrleEngine hrleEngine) {
			this.Universe = universe;
			this.hrleEngine = hrleEngine;
		}

		/// <summary>
		/// True when the difficulty config has no level entries, so levels keep their own settings.
		/// </summary>
		public bool IsHrleConfigDisabled {
			get { return this.hrleEngine.Config.Levels == null || this.hrleEngine.Config.Levels.Count == 0; }
		}

		public GameData CurrentLevel {
			get { return this.GetGameData(PlayerPrefs.GetInt(CurrentLevelKey, 1)); }
		}

		public void LoadLevels() {
			this.levels = CSLevelData.LoadLevels();
		}

		public bool IsCurrentLevel(int displayLevel) {
			return displayLevel == PlayerPrefs.GetInt(CurrentLevelKey, 1);
		}

		public GameData GetGameData(int displayLevel) {
			int index = displayLevel - 1;
			return new GameData(displayLevel, 0, index / LevelsPerStage, index % LevelsPerStage, this.levels[index % this.levels.Count]);
		}

		/// <summary>
		/// Winning the furthest level reached unlocks the one after it. Returns the level after the
		/// won one.
		/// </summary>
		public GameData CompleteLevel(GameData game) {
			if (this.IsCurrentLevel(game.DisplayLevel)) {
				PlayerPrefs.SetInt(CurrentLevelKey, game.DisplayLevel + 1);
				PlayerPrefs.Save();
			}
			return this.GetGameData(game.DisplayLevel + 1);
		}
	}
}
