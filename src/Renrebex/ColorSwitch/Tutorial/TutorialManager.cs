using Renrebex.Logic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.TutorialSM.Enum;
using UnityEngine;

namespace Renrebex.ColorSwitch.Tutorial {
	/// <summary>
	/// The first level's tutorial: its panel shows when level 1 starts, with the bucket block's good
	/// chance hinted when the board allows hints, and closes on the first placed block, after
	/// which it is marked done and never shown again.
	/// </summary>
	public class TutorialManager : Manager<TutorialManager> {
		private const string DoneKey = "TutorialDone";

		[SerializeField]
		private GameObject TutorialPanel = null;

		/// <summary>
		/// OnGameStarted takes the started level's GameData.
		/// </summary>
		public void OnTutorialTrigger(TutorialTriggerTypeEnum trigger, object data) {
			switch (trigger) {
				case TutorialTriggerTypeEnum.OnGameStarted:
					GameData game = (GameData)data;
					this.TutorialPanel.SetActive(game.DisplayLevel == 1 && PlayerPrefs.GetInt(DoneKey, 0) == 0);
					if (this.TutorialPanel.activeSelf && GameManager.Instance.Board.CanHint) {
						GameManager.Instance.StartHinting();
					}
					break;
				case TutorialTriggerTypeEnum.OnBlockPlaced:
					if (this.TutorialPanel.activeSelf) {
						this.TutorialPanel.SetActive(false);
						PlayerPrefs.SetInt(DoneKey, 1);
						PlayerPrefs.Save();
					}
					break;
			}
		}
	}
}
