using System;
using Renrebex.Analytics.BigQuery;
using UnityEngine;

namespace Renrebex.Logic {
	/// <summary>
	/// Lives: at most MaxLives; each missing life comes back LifeRefillSeconds after the previous
	/// one. Kept in PlayerPrefs with the time the running refill started.
	/// </summary>
	public class MainGameLogic {
		public const int MaxLives = 5;
		public const long LifeRefillSeconds = 30 * 60;
		private const string LivesKey = "Lives";
		private const string RefillStartKey = "LivesRefillStart";

		private readonly BigQueryTracker bqTracker;

		public MainGameLogic(BigQueryTracker bqTracker) {
			this.bqTracker = bqTracker;
		}

		public int Lives {
			get {
				this.Refill();
				return PlayerPrefs.GetInt(LivesKey, MaxLives);
			}
		}

		/// <summary>
		/// A refill starts when the first life goes missing; the reason is reported to analytics.
		/// </summary>
		public void TakeLives(int amount, string reason) {
			int lives = this.Lives;
			if (lives >= MaxLives) {
				PlayerPrefs.SetString(RefillStartKey, Now.ToString());
			}
			PlayerPrefs.SetInt(LivesKey, Math.Max(0, lives - amount));
			PlayerPrefs.Save();
			this.bqTracker.CreateBuilder("lives", "lost", true).SetP1(reason).SetP3(amount).SetP5(this.Lives.ToString()).Add();
		}

		private static long Now {
			get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
		}

		private void Refill() {
			int lives = PlayerPrefs.GetInt(LivesKey, MaxLives);
			if (lives >= MaxLives) {
				return;
			}
			long start = long.Parse(PlayerPrefs.GetString(RefillStartKey, Now.ToString()));
			long refilled = (Now - start) / LifeRefillSeconds;
			if (refilled > 0) {
				PlayerPrefs.SetInt(LivesKey, (int)Math.Min(MaxLives, lives + refilled));
				PlayerPrefs.SetString(RefillStartKey, (start + refilled * LifeRefillSeconds).ToString());
				PlayerPrefs.Save();
			}
		}
	}
}
