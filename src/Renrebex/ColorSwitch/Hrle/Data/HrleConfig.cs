/*
 * Holds the parsed parts of the difficulty config as given to the constructor; HrleEngine searches
 * Levels by world, stage and level index and returns no entry when Levels is null.
 */
using System.Collections.Generic;

namespace Renrebex.ColorSwitch.Hrle.Data
{
	/// <summary>
	/// The difficulty config: every part keyed by id, and the level entries.
	/// </summary>
	public class HrleConfig
	{
		public Dictionary<string, HrleSaveMeType> SaveMeTypes { get; private set; }

		public Dictionary<string, HrleDifficultyPackage> DifficultyPackages { get; private set; }

		public Dictionary<string, HrleSegment> Segments { get; private set; }

		/// <summary>
		/// List.Find returns the first entry whose three indices match, so a later duplicate entry
		/// for the same level is never used.
		/// </summary>
		public List<HrleLevel> Levels { get; private set; }

		public HrleConfig(
			Dictionary<string, HrleSaveMeType> saveMeTypes,
			Dictionary<string, HrleDifficultyPackage> difficultyPackages,
			Dictionary<string, HrleSegment> segments,
			List<HrleLevel> levels)
		{
			SaveMeTypes = saveMeTypes;
			DifficultyPackages = difficultyPackages;
			Segments = segments;
			Levels = levels;
		}
	}
}
