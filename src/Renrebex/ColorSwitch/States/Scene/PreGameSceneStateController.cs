using System;
using Renrebex.Logic;
using Renrebex.Tagging;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.States.Scene {
	/// <summary>
	/// Before play: sets the level up on the board, shows its number, the lives and the boosters
	/// the player owns. A booster button turns an owned booster on or off; Start, with a life
	/// left, spends the boosters that are on and begins play, handing the boosters' board events
	/// to the game state.
	/// </summary>
	public class PreGameSceneStateController : SceneStateBehaviour {
		private static readonly BoosterType[] Boosters = { BoosterType.RainbowBlock, BoosterType.TwoDirectionalRemover, BoosterType.CrossRemover };

		[SerializeField]
		private Text InfoText = null;
		[SerializeField]
		private Button StartButton = null;
		// One button and label for each of Boosters, in that order.
		[SerializeField]
		private Button[] BoosterButtons = null;
		[SerializeField]
		private Text[] BoosterTexts = null;

		private readonly bool[] enabledBoosters = new bool[Boosters.Length];

		public override Tag Tag {
			get { return Tag.PreGameScene; }
		}

		private void Awake() {
			this.StartButton.onClick.AddListener(this.OnStartClicked);
			for (int i = 0; i < Boosters.Length; ++i) {
				int index = i;
				this.BoosterButtons[i].onClick.AddListener(() => this.ToggleBooster(index));
			}
		}

		public override void OnEnter(object data) {
			base.OnEnter(data);
			PreGameSceneStateControllerData preGame = (PreGameSceneStateControllerData)data;
			GameManager.Instance.Init(preGame.GameData, preGame.GameData.LevelData.Colors, preGame.Restart);
			GameManager.Instance.ToggleGameScene(true);
			Array.Clear(this.enabledBoosters, 0, this.enabledBoosters.Length);
			this.Refresh();
		}

		private void Refresh() {
			this.InfoText.text = string.Format("Level {0}\nLives {1}", GameManager.Instance.PlayingLevelNumber, Manager<Main>.Instance.MainGameLogic.Lives);
			for (int i = 0; i < Boosters.Length; ++i) {
				this.BoosterTexts[i].text = string.Format("{0} x{1}{2}", Boosters[i],
						Manager<Main>.Instance.PurchaseHelper.GetBoosterCount(Boosters[i]), this.enabledBoosters[i] ? " ON" : "");
			}
		}

		private void ToggleBooster(int index) {
			if (this.enabledBoosters[index] || Manager<Main>.Instance.PurchaseHelper.GetBoosterCount(Boosters[index]) > 0) {
				this.enabledBoosters[index] = !this.enabledBoosters[index];
				this.Refresh();
			}
		}

		private void OnStartClicked() {
			if (Manager<Main>.Instance.MainGameLogic.Lives <= 0) {
				return;
			}

			GameManager game = GameManager.Instance;
			for (int i = 0; i < Boosters.Length; ++i) {
				if (!this.enabledBoosters[i] || !Manager<Main>.Instance.PurchaseHelper.UseBooster(Boosters[i])) {
					continue;
				}
				game.AddEnabledGameBooster(Boosters[i]);
				MidenoSaveData.AddBlockToolCount(Boosters[i], 1);
				switch (Boosters[i]) {
					case BoosterType.RainbowBlock:
						game.AddBoosterRainbowUsed(1);
						break;
					case BoosterType.TwoDirectionalRemover:
						game.AddBoosterDirectionalUsed(1);
						break;
					default:
						game.AddBoosterStarUsed(1);
						break;
				}
			}

			BoardEvents boosterEvents = game.ResolveBoosters();
			Manager<SceneStateManager>.Instance.ChangeState<GameSceneStateController>(boosterEvents.Events.Count > 0 ? boosterEvents : null);
		}
	}
}
