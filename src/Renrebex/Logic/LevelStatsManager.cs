using System.Collections.Generic;
using Renrebex.ColorSwitch.Hrle;
using Renrebex.ColorSwitch.Hrle.Data;
using SimpleJSON;
using UnityEngine;

namespace Renrebex.Logic {
	/// <summary>
	/// The stats of every level played, by display level, saved in PlayerPrefs as one JSON array.
	/// A level's difficulty is saved as its place and package id and found again in the difficulty
	/// config on load; it is dropped when the config no longer has it.
	/// </summary>
	public class LevelStatsManager {
		private const string StatsKey = "LevelStats";

		private readonly HrleEngine hrleEngine;
		private readonly Dictionary<int, LevelStatsData> levelStats = new Dictionary<int, LevelStatsData>();

		public LevelStatsManager(HrleEngine hrleEngine) {
			this.hrleEngine = hrleEngine;
		}

		public IEnumerable<LevelStatsData> AllLevelStats {
			get { return this.levelStats.Values; }
		}

		public void Load() {
			this.levelStats.Clear();
			JSONNode saved = JSONNode.Parse(PlayerPrefs.GetString(StatsKey, "[]"));
			foreach (JSONNode j in saved.Childs) {
				LevelStatsData stats = new LevelStatsData();
				stats.FailCount = j["fails"].AsInt;
				stats.HighScore = j["highScore"].AsInt;
				stats.AchievedStarCount = j["stars"].AsInt;
				stats.HrleLevel = this.FindHrleLevel(j);
				this.levelStats[j["level"].AsInt] = stats;
			}
		}

		/// <summary>
		/// Null when the level has not been played.
		/// </summary>
		public LevelStatsData GetLevelStatsData(GameData game) {
			LevelStatsData stats;
			this.levelStats.TryGetValue(game.DisplayLevel, out stats);
			return stats;
		}

		/// <summary>
		/// New stats keep the difficulty the level has been given.
		/// </summary>
		public LevelStatsData CreateLevelStatsData(GameData game) {
			LevelStatsData stats = new LevelStatsData();
			stats.HrleLevel = game.LevelData.HrleLevel;
			this.UpdateLevelStatsData(game, stats, true);
			return stats;
		}

		public void UpdateLevelStatsData(GameData game, LevelStatsData stats, bool save) {
			this.levelStats[game.DisplayLevel] = stats;
			if (save) {
				this.Save();
			}
		}

		private void Save() {
			JSONArray saved = new JSONArray();
			foreach (KeyValuePair<int, LevelStatsData> entry in this.levelStats) {
				JSONClass j = new JSONClass();
				j["level"].AsInt = entry.Key;
				j["fails"].AsInt = entry.Value.FailCount;
				j["highScore"].AsInt = entry.Value.HighScore;
				j["stars"].AsInt = entry.Value.AchievedStarCount;
				HrleLevel hrle = entry.Value.HrleLevel;
				if (hrle != null && hrle.DifficultyPackage != null) {
					j["world"].AsInt = hrle.WorldIndex;
					j["stage"].AsInt = hrle.StageIndex;
					j["index"].AsInt = hrle.LevelIndex;
					j["package"] = hrle.DifficultyPackage.Id;
				}
				saved.Add(j);
			}
			PlayerPrefs.SetString(StatsKey, saved.ToString());
			PlayerPrefs.Save();
		}

		private HrleLevel FindHrleLevel(JSONNode j) {
			string packageId = j["package"].Value;
			if (string.IsNullOrEmpty(packageId) || this.hrleEngine.Config.Levels == null) {
				return null;
			}
			HrleLevel level = this.hrleEngine.Config.Levels.Find(l =>
					l.WorldIndex == j["world"].AsInt && l.StageIndex == j["stage"].AsInt && l.LevelIndex == j["index"].AsInt);
			HrleDifficultyPackage package = level == null ? null : level.DifficultyPackages.Find(p => p.Id == packageId);
			if (package == null) {
				return null;
			}
			return new HrleLevel(level.WorldIndex, level.StageIndex, level.LevelIndex, level.Segment, level.DifficultyPackages, package);
		}
	}
}
