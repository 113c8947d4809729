using System.Collections.Generic;

namespace Renrebex.ColorSwitch.Hrle.Data
{
	/// <summary>
	/// The difficulty entry of one level for one segment: the packages it may be played with and
	/// the one chosen (the first until HrleEngine picks one).
	/// </summary>
	public class HrleLevel
	{
		public int WorldIndex { get; private set; }

		public int StageIndex { get; private set; }

		public int LevelIndex { get; private set; }

		public HrleSegment Segment { get; private set; }

		public List<HrleDifficultyPackage> DifficultyPackages { get; private set; }

		public HrleDifficultyPackage DifficultyPackage { get; private set; }

		public HrleLevel(
			int worldIndex,
			int stageIndex,
			int levelIndex,
			HrleSegment segment,
			List<HrleDifficultyPackage> difficultyPackages,
			HrleDifficultyPackage difficultyPackage)
		{
			WorldIndex = worldIndex;
			StageIndex = stageIndex;
			LevelIndex = levelIndex;
			Segment = segment;
			DifficultyPackages = difficultyPackages;
			DifficultyPackage = difficultyPackage;
		}
	}
}
