/*
 * Opened from a won game with a LevelTreeSceneStateControllerData, it keeps that data's
 * CompleteLevelInfo from OnEnter until the Continue click, which closes the dialog before entering
 * the next level's pre-game with Restart false.
 */
using Renrebex.Logic;
using Renrebex.ColorSwitch.States.Scene;
using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.States.Dialogs {
	/// <summary>
	/// A won level's stars and score; Continue goes on to the next level.
	/// </summary>
	public class StarAwardDialogStateController : SceneStateBehaviour {
		[SerializeField]
		private Text InfoText = null;
		[SerializeField]
		private Button ContinueButton = null;

		/// <summary>
		/// Set on each OnEnter and read by the Continue handler for the next level.
		/// </summary>
		private CompleteLevelInfo info;

		public override int Layer {
			get { return SceneStateManager.DialogLayer; }
		}

		private void Awake() {
			this.ContinueButton.onClick.AddListener(this.OnContinueClicked);
		}

		/// <summary>
		/// The data is the won level's LevelTreeSceneStateControllerData.
		/// </summary>
		public override void OnEnter(object data) {
			base.OnEnter(data);
			LevelTreeSceneStateControllerData levelTree = (LevelTreeSceneStateControllerData)data;
			this.info = levelTree.LevelInfo;
			// The unlock line is appended only when IsCurrentLevel is true; otherwise the format's
			// last slot is empty.
			this.InfoText.text = string.Format("Level {0} complete!\nStars {1}/3\nScore {2}{3}", this.info.DisplayLevel, this.info.StarCount,
					this.info.Score, levelTree.IsCurrentLevel ? "\nLevel " + this.info.NextLevel.DisplayLevel + " unlocked" : "");
		}

		private void OnContinueClicked() {
			Manager<SceneStateManager>.Instance.CloseDialog();
			Manager<SceneStateManager>.Instance.ChangeState<PreGameSceneStateController>(new PreGameSceneStateControllerData(this.info.NextLevel, false));
		}
	}
}
