using Renrebex.ColorSwitch.Hrle.Data;

namespace Renrebex.Logic {
	/// <summary>
	/// What is kept of a level's plays: failures, best score, best star count of a won play and
	/// the difficulty the level was first given.
	/// </summary>
	public class LevelStatsData {
		public int FailCount;
		public int HighScore;
		public int AchievedStarCount;
		public HrleLevel HrleLevel;

		/// <summary>
		/// Keeps the better score, and the better star count when the play was won. Returns true
		/// when anything changed.
		/// </summary>
		public bool ChangeLevelSuccess(int score, int starCount, bool success) {
			bool changed = false;
			if (score > this.HighScore) {
				this.HighScore = score;
				changed = true;
			}
			if (success && starCount > this.AchievedStarCount) {
				this.AchievedStarCount = starCount;
				changed = true;
			}
			return changed;
		}
	}
}
