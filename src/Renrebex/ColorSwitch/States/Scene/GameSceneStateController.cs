using Renrebex.Logic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Renrebex.ColorSwitch.States.Dialogs;
using Renrebex.ColorSwitch.Tutorial;
using Renrebex.ColorSwitch.TutorialSM.Enum;
using Renrebex.ColorSwitch.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.States.Scene {
	/// <summary>
	/// Play of a level. Placed blocks' events go to the board; once the board is idle after a
	/// move, reached goals win the level and a move count of zero ends it. The outcome triggers
	/// open the dialogs. The quit button leaves the level: with no move made the level is set up
	/// again, otherwise it counts as lost. The tutorial hears that the game started once the
	/// level's first events have played and its blocks are on the board.
	/// </summary>
	public class GameSceneStateController : SceneStateBehaviour {
		[SerializeField]
		private Button QuitButton = null;

		// Booster events, handed to the board once the level's first events have played.
		private BoardEvents pendingBoardEvents;
		private bool awaitingIdle;
		private bool awaitingStart;

		private void Awake() {
			this.QuitButton.onClick.AddListener(this.OnQuitClicked);
		}

		/// <summary>
		/// The data is the boosters' board events, or null.
		/// </summary>
		public override void OnEnter(object data) {
			base.OnEnter(data);
			this.pendingBoardEvents = data as BoardEvents;
			this.awaitingIdle = false;
			GameManager game = GameManager.Instance;
			game.ShuffleBucket();
			game.ShowBottomPanel(true);
			this.awaitingStart = true;
		}

		public override void OnExit() {
			base.OnExit();
			GameManager.Instance.Board.OnReset();
			GameManager.Instance.TouchDetectionManager.OnReset();
		}

		public override void OnTrigger(int trigger, object data) {
			GameManager game = GameManager.Instance;
			switch ((Event.Gameplay)trigger) {
				case Event.Gameplay.PLACE_BLOCK:
					game.Board.HandleBoardEvents((BoardEvents)data);
					this.awaitingIdle = true;
					break;
				case Event.Gameplay.GAMEWIN:
					this.OnGameWin((bool)data);
					break;
				case Event.Gameplay.GAMEOVER:
					Manager<SceneStateManager>.Instance.ChangeState<GameOverDialogStateController>(data);
					break;
				case Event.Gameplay.GAMEFAILED:
					game.LevelStatsData.FailCount++;
					Manager<Main>.Instance.LevelStatsManager.UpdateLevelStatsData(game.GameData, game.LevelStatsData, true);
					Manager<SceneStateManager>.Instance.ChangeState<GameFailedDialogStateController>(data);
					break;
			}
		}

		public override void OnStateUpdate() {
			if (SceneStateUtils.IsAnyDialogOpen) {
				return;
			}

			GameManager game = GameManager.Instance;
			game.UpdateGameplayTime();
			BoardController board = game.Board;
			if (board.AnimationInProgress || board.AfterEventsAnimationInProgress || board.GameOverDelayTimerInProgress) {
				return;
			}

			if (this.pendingBoardEvents != null) {
				board.HandleBoardEvents(this.pendingBoardEvents);
				this.pendingBoardEvents = null;
				this.awaitingIdle = true;
				return;
			}

			if (this.awaitingStart) {
				this.awaitingStart = false;
				Manager<TutorialManager>.Instance.OnTutorialTrigger(TutorialTriggerTypeEnum.OnGameStarted, game.GameData);
			}

			if (!this.awaitingIdle) {
				return;
			}
			this.awaitingIdle = false;
			game.PlaceAnimationInProgress = false;
			if (game.BoardLogic.GoalManager.AreAllGoalsAchieved) {
				game.TriggerGameWin();
			} else if (!game.ScoreManager.CanMakeMove) {
				game.TriggerEndGame();
			}
		}

		/// <summary>
		/// Records the finish, unlocks the next level and goes on to it, through the star award
		/// dialog when asked.
		/// </summary>
		private void OnGameWin(bool showStarAwardDialog) {
			GameManager game = GameManager.Instance;
			game.GameOverTrackingEvent(GameExitTrigger.Win);
			game.TouchDetectionTrackingEvent(GameExitTrigger.Win);
			bool isCurrentLevel = game.IsCurrentLevel();
			CompleteLevelInfo info = new CompleteLevelInfo();
			info.DisplayLevel = game.GameData.DisplayLevel;
			info.Score = game.ScoreManager.Score;
			info.StarCount = game.CalculateAchievedStarCount();
			info.NextLevel = Manager<Main>.Instance.LevelManager.CompleteLevel(game.GameData);

			if (showStarAwardDialog) {
				Manager<SceneStateManager>.Instance.ChangeState<StarAwardDialogStateController>(new LevelTreeSceneStateControllerData(info, isCurrentLevel, game));
			} else {
				Manager<SceneStateManager>.Instance.ChangeState<PreGameSceneStateController>(new PreGameSceneStateControllerData(info.NextLevel, false));
			}
		}

		private void OnQuitClicked() {
			if (SceneStateUtils.IsAnyDialogOpen) {
				return;
			}
			GameManager game = GameManager.Instance;
			if (game.OnGameQuit()) {
				Manager<SceneStateManager>.Instance.ChangeState<PreGameSceneStateController>(new PreGameSceneStateControllerData(game.GameData, false));
			}
		}
	}
}
