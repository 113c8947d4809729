using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.Hrle.Data;
using UnityEngine;

namespace Renrebex.ColorSwitch.Hrle.Utility
{
	/// <summary>
	/// The save-me type the bucket follows after moves were bought, and the count of save-mes the
	/// user has bought (kept in PlayerPrefs).
	/// </summary>
	public class SaveMeHelper
	{
		/// <summary>
		/// The save-me type of levels that have no difficulty package.
		/// </summary>
		public const string DefaultSaveMeTypeId = "default";

		private const string SaveMesBoughtKey = "HrleSaveMesBought";

		private readonly HrleEngine Engine;

		public SaveMeHelper(HrleEngine engine)
		{
			Engine = engine;
		}

		public static int SaveMesBought
		{
			get { return PlayerPrefs.GetInt(SaveMesBoughtKey); }
		}

		/// <summary>
		/// The level's difficulty package names it; without one, the config's default type, or
		/// null when the config has none.
		/// </summary>
		public HrleSaveMeType GetSaveMeType(CSLevelData level)
		{
			if (level.HrleLevel != null)
			{
				return level.HrleLevel.DifficultyPackage.SaveMeType;
			}
			HrleSaveMeType saveMeType;
			Engine.Config.SaveMeTypes.TryGetValue(DefaultSaveMeTypeId, out saveMeType);
			return saveMeType;
		}

		public void OnSaveMeBought()
		{
			PlayerPrefs.SetInt(SaveMesBoughtKey, SaveMesBought + 1);
			PlayerPrefs.Save();
		}
	}
}
