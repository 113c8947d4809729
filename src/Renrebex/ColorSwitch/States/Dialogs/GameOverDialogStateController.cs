/*
 * Shows the save-me offer as a dialog over the game: buying spends coins through PurchaseHelper
 * and hands the extra moves to GameManager, while giving up sends the loss to GameManager; both
 * buttons close the dialog first.
 */
using Renrebex.Logic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.States.Scene;
using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.States.Dialogs {
	/// <summary>
	/// The save-me offer when the moves run out: ExtraMoves more moves for Price coins, or giving
	/// up, which loses the level.
	/// </summary>
	public class GameOverDialogStateController : SceneStateBehaviour {
		[SerializeField]
		private int ExtraMoves = 5;
		[SerializeField]
		private int Price = 100;

		[SerializeField]
		private Text InfoText = null;
		[SerializeField]
		private Button BuyButton = null;
		[SerializeField]
		private Button GiveUpButton = null;

		public override int Layer {
			get { return SceneStateManager.DialogLayer; }
		}

		private void Awake() {
			this.BuyButton.onClick.AddListener(this.OnBuyClicked);
			this.GiveUpButton.onClick.AddListener(this.OnGiveUpClicked);
		}

		/// <summary>
		/// The data is the GameLostDialogStateData of the level.
		/// </summary>
		public override void OnEnter(object data) {
			base.OnEnter(data);
			// Any other data type throws InvalidCastException here.
			GameLostDialogStateData lost = (GameLostDialogStateData)data;
			int coins = Manager<Main>.Instance.PurchaseHelper.Coins;
			this.InfoText.text = string.Format("Out of moves!\nGoals left: {0}\n+{1} moves for {2} coins (you have {3})",
					string.Join(", ", lost.FailedGoals), this.ExtraMoves, this.Price, coins);
			// The button only works with enough coins: with 80 coins against the default price of
			// 100 it is disabled.
			this.BuyButton.interactable = coins >= this.Price;
		}

		private void OnBuyClicked() {
			// SpendCoins checks the balance again and takes nothing when it is short, so the
			// dialog then stays open and no moves are added.
			if (!Manager<Main>.Instance.PurchaseHelper.SpendCoins(this.Price)) {
				return;
			}
			Manager<SceneStateManager>.Instance.CloseDialog();
			GameManager.Instance.ExtendGame(this.ExtraMoves);
		}

		private void OnGiveUpClicked() {
			Manager<SceneStateManager>.Instance.CloseDialog();
			GameManager.Instance.TriggerGameLost(GameExitTrigger.Lose);
		}
	}
}
