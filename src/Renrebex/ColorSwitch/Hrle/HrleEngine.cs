using Renrebex.Analytics.BigQuery;
using Renrebex.ColorSwitch.Hrle.Data;
using Renrebex.ColorSwitch.Hrle.Utility;
using Renrebex.Logic;
using SimpleJSON;

namespace Renrebex.ColorSwitch.Hrle
{
	/// <summary>
	/// Answers from the current difficulty config; Config is replaced when a download brings a
	/// newer one.
	/// </summary>
	public class HrleEngine
	{
		private readonly HrleSegmentationModel SegmentationModel;

		private readonly BigQueryTracker BqTracker;

		public HrleConfig Config { get; set; }

		public HrleEngine(HrleConfig config, HrleSegmentationModel segmentationModel, BigQueryTracker bqTracker)
		{
			Config = config;
			SegmentationModel = segmentationModel;
			BqTracker = bqTracker;
		}

		/// <summary>
		/// The level's entry, or null when the config has none. An entry with several difficulty
		/// packages comes back as a copy with one of them chosen at random.
		/// </summary>
		public HrleLevel FindLevelWithPossibleRandomizedDifficulty(int worldIndex, int stageIndex, int levelIndex)
		{
			if (Config.Levels == null)
			{
				return null;
			}
			HrleLevel level = Config.Levels.Find(l =>
				l.WorldIndex == worldIndex && l.StageIndex == stageIndex && l.LevelIndex == levelIndex);
			if (level == null || level.DifficultyPackages.Count < 2)
			{
				return level;
			}
			HrleDifficultyPackage package = level.DifficultyPackages[UnityEngine.Random.Range(0, level.DifficultyPackages.Count)];
			return new HrleLevel(
				level.WorldIndex,
				level.StageIndex,
				level.LevelIndex,
				level.Segment,
				level.DifficultyPackages,
				package);
		}

		/// <summary>
		/// Reports what the difficulty is chosen by: the level's segment and package, the user's
		/// segmentation targets and the save-mes bought so far.
		/// </summary>
		public void CreateUserFeaturesAnalyticsEvent(GameData game)
		{
			JSONClass json = new JSONClass();
			HrleLevel level = game.LevelData.HrleLevel;
			string packageId = null;
			if (level != null)
			{
				json["segment"] = level.Segment.Id;
				packageId = level.DifficultyPackage.Id;
			}
			AddTarget(json, "hrFactorTargetStart", SegmentationModel.SegmentHRfactorTargetStart);
			AddTarget(json, "hrFactorTargetEnd", SegmentationModel.SegmentHRfactorTargetEnd);
			AddTarget(json, "hrFactorTargetDuration", SegmentationModel.SegmentHRfactorTargetDuration);
			json["saveMesBought"].AsInt = SaveMeHelper.SaveMesBought;

			BqTracker.CreateBuilder("hrle", "user-features", true)
				.SetP2(packageId)
				.SetP3(game.DisplayLevel)
				.SetCustomData(json.ToString())
				.Add();
		}

		private static void AddTarget(JSONClass json, string key, double? value)
		{
			if (value.HasValue)
			{
				json[key].AsDouble = value.Value;
			}
		}
	}
}
