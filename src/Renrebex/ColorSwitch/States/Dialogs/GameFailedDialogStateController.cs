using Renrebex.Logic;
using Renrebex.ColorSwitch.States.Scene;
using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.States.Dialogs {
	/// <summary>
	/// The level is lost: shows the lives left and offers to play the level again.
	/// </summary>
	public class GameFailedDialogStateController : SceneStateBehaviour {
		[SerializeField]
		private Text InfoText = null;
		[SerializeField]
		private Button RetryButton = null;

		private GameLostDialogStateData lost;

		public override int Layer {
			get { return SceneStateManager.DialogLayer; }
		}

		private void Awake() {
			this.RetryButton.onClick.AddListener(this.OnRetryClicked);
		}

		/// <summary>
		/// The data is the GameLostDialogStateData of the level.
		/// </summary>
		public override void OnEnter(object data) {
			base.OnEnter(data);
			this.lost = (GameLostDialogStateData)data;
			this.InfoText.text = string.Format("Level {0} failed\nGoals left: {1}\nLives {2}",
					this.lost.GameData.DisplayLevel, string.Join(", ", this.lost.FailedGoals), Manager<Main>.Instance.MainGameLogic.Lives);
		}

		private void OnRetryClicked() {
			Manager<SceneStateManager>.Instance.CloseDialog();
			Manager<SceneStateManager>.Instance.ChangeState<PreGameSceneStateController>(new PreGameSceneStateControllerData(this.lost.GameData, true));
		}
	}
}
