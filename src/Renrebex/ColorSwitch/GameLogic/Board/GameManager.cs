/*
 * Runs one level's play session as a single scene-wide instance, from board setup to win, loss or
 * quit. Awake registers the static Instance and builds a first board, and Init must run before
 * play: it looks up shared services from Manager<Main>, creates fresh score, power-up, booster,
 * bucket, trash, hint and board-logic objects, wires their events to GameUiController, and
 * rebuilds the board and cameras. Each placement goes through PlaceBlock, which has the core board
 * logic resolve the move, passes the resulting events to the scene state manager, reshuffles the
 * bucket and refreshes the goal UI. The end-of-game paths end in scene triggers (GAMEOVER,
 * GAMEFAILED, GAMEWIN), and purchase and booster counters feed BigQuery events that share one
 * per-play id.
 */
using System;

using O7.Core;
using UnityEngine;
using SimpleJSON;

using Bradalia.Raven;
using Renrebex.Logic;
using Renrebex.Util;
using Renrebex.Util.Gfx;
using Renrebex.Devel.O7Debug;
using Renrebex.Tagging;
using Renrebex.Analytics;
using Renrebex.Analytics.BigQuery;
using Renrebex.ColorSwitch.UI;

using Renrebex.ColorSwitch.AndroidBack;
using Renrebex.ColorSwitch.Pool;
using Renrebex.ColorSwitch.GameLogic.Scoring;
using Renrebex.ColorSwitch.GameLogic.Managers;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Renrebex.ColorSwitch.States.Dialogs;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.ColorSwitch.GameLogic.Board.HintSystem;
using Renrebex.ColorSwitch.Tutorial;
using Renrebex.ColorSwitch.GameLogic.Effects;
using Renrebex.ColorSwitch.Hrle;
using Renrebex.ColorSwitch.Hrle.Data;
using Renrebex.ColorSwitch.Hrle.Utility;

namespace Renrebex.ColorSwitch.GameLogic.Board {
	using SceneTag = Tag;

	/// <summary>
	/// Class that manages gameplay
	/// </summary>
	public class GameManager : BucketUpdateBehaviour {
		/// <summary>
		/// Set in Awake, which asserts it was still null, so a second GameManager in the scene
		/// fails that assertion; PlaceBlock reads it too.
		/// </summary>
		public static GameManager Instance = null;

		/// <summary>
		/// Taken from LevelManager in Init; supplies score and power bar configs and the goal UI
		/// delay used by UpdateGoalDelayed.
		/// </summary>
		private CSUniverseData Universe;
		public LevelManager LevelManager;

		/// <summary>
		/// This and the service fields below are looked up from Manager&lt;Main&gt; in Init, so
		/// they are null between Awake and the first Init.
		/// </summary>
		private MainGameLogic mainGameLogic;

		private LevelStatsManager levelStatsManager;

		private HrleEngine hrleEngine;

		private SaveMeHelper saveMeHelper;

		private BigQueryTracker bqTracker;

		private CSPoolManager pools;

		// Game objects Logic
		[SerializeField]
		private GameObject Logic = null;

		// Game objects UI
		[SerializeField]
		private GameObject GameUi = null;
		// Game Board
		[SerializeField]
		private BoardController BoardPrefab = null;

		// Container for game controllers
		[SerializeField]
		public GameUiController GameUiController = null;

		// Camera shake sequence.
		[SerializeField]
		public RavenSequence CameraShakeSequence;

		[SerializeField]
		public Camera GameCamera = null;
		[SerializeField]
		public Camera UICamera = null;
		[SerializeField]
		public Camera OverlayCamera = null;
		[SerializeField]
		public Camera UnderUICamera = null;
		[SerializeField]
		public Camera DialogCamera = null;
		[SerializeField]
		public Camera AnimatedDialogAngelaCamera = null;
		[SerializeField]
		public Camera DialogVFXCamera = null;


		[SerializeField]
		private EffectsController EffectsController;

		[SerializeField]
		public DimController DimController;

		[SerializeField]
		public RavenSequence GoalsUIWobbleSequence;

		[SerializeField]
		public TutorialLineController TutorialLineController;

		[SerializeField]
		private GameObject MenuRedPoint;

		/// <summary>
		/// While true, OnMoveMade ignores move-count updates from the score manager; Init sets it
		/// back to false.
		/// </summary>
		public bool IsResolvingMoves = false;

		// Level data
		private ColorType[] ColorBlockTypes;
		/// <summary>
		/// Hash of a fresh Guid, made on every Init and sent as P4 so the start, finish, currency
		/// and move-type events of one play can be matched.
		/// </summary>
		private int PlayId;

		// Gameplay data
		public System.Action<BucketData> OnBucketBlockUpdate;
		/// <summary>
		/// These delegates get GameUiController handlers in AddEvents; OnLevelUpdate in Init and
		/// UpdateGoalEventHandler in ForceUpdateGoal are invoked without a null check, so AddEvents
		/// must have run before them.
		/// </summary>
		public System.Action<int> OnLevelUpdate;
		public System.Action<GoalStatus> IsGoalAchivedEventHandler;

		public System.Action<GoalType, GoalType> GameModeUpdateEventHandler;
		public System.Action<GoalType, int, GoalStatus> UpdateGoalEventHandler;
		public System.Action<GoalType, int, GoalStatus> SetGoalValueEventHandler;

		public System.Action<bool> OnBucketShowEventHandler;

		public System.Action OnResolveMovesEventHandler;

		public BucketManager BucketManager;
		public TrashManager TrashManager;
		public PowerUpManager PowerUpManager;
		public GameBoardBoosterManager BoosterManager;

		// Analytics data
		private int FailedAttempts;

		/// <summary>
		/// Per-play usage counters, all zeroed in Init and reported through GetGameStats and
		/// PrepareCurrencyUsedJson.
		/// </summary>
		private int MovesBought;
		private int SaveMesBought;
		private int ElementRemoverUsed;
		private int ColorRemoverUsed;
		private int BoosterRainbowUsed;
		private int BoosterDirectionalUsed;
		private int BoosterStarUsed;
		private int PowerBarsUsed;
		/// <summary>
		/// Snapshot of MovesLeft taken in OnGameQuit and TriggerGameWin; GetGameStats reports the
		/// larger of it and the live value, so a later drop in MovesLeft does not lower the
		/// reported count.
		/// </summary>
		private int MovesLeftBeforeResolvingBoard;

		protected override void Awake() {
			base.Awake();
			
			// Guards the singleton: Instance must still be empty when this component wakes.
			Assert.IsTrue(Instance == null, "Double INIT!!");
			
			GamePlayRandom.Init();
			Instance = this;
			// Read from the serialized GameUiController hierarchy, so that field must be assigned
			// before Awake runs.
			this.BucketController = this.GameUiController.BottomPanelController.BucketController;

			// Chack on Menu or Achievements
			TempEventManager.delegateShowRedPointEvent += isShowRedPoint;
			// Ensures Board exists before Init; PrepareBoard later destroys this one and builds a
			// new board for the level.
			this.CreateBoard();
		}

		/// <summary>
		/// Counts the bought moves first (which also sends a "moves" currency event) and one
		/// save-me. This happens before ShuffleBucket, so SaveMesBought is already at least 1 and
		/// the new bucket is shuffled with a save-me type from saveMeHelper.
		/// </summary>
		public void ExtendGame(int extraMoves) {
			AddUsedMovesAmount(extraMoves);
			AddUsedSaveMeAmount(1);
			this.saveMeHelper.OnSaveMeBought();

			ScoreManager.AddMoves(extraMoves);

			this.ShuffleBucket();
			if (this.OnBucketShowEventHandler != null) {
				this.OnBucketShowEventHandler(true);
			}
		}

		/// <summary>
		/// Turns the logic and UI roots on or off together, then raises the red point event, which
		/// also runs this instance's isShowRedPoint handler.
		/// </summary>
		public void ToggleGameScene(bool show) {
			this.Logic.SetActive(show);
			this.GameUi.SetActive(show);

			if (TempEventManager.delegateShowRedPointEvent != null) {
				TempEventManager.delegateShowRedPointEvent();
			}
		}

		/// <summary>
		/// The runtime type name, e.g. "GameManager". Because this property shadows the Tag type
		/// inside the class, scene tags are written through the SceneTag alias.
		/// </summary>
		public string Tag {
			get {
				return this.GetType().Name;
			}

		}

		/// <summary>
		/// Drops the UI handlers (when both managers exist) and the red point subscription made in
		/// Awake.
		/// </summary>
		public void OnDestroy() {
			RemoveEvents();
			TempEventManager.delegateShowRedPointEvent -= isShowRedPoint;
		}

		/// <summary>
		/// Mirrors AchievementRedPoint.JudgeAchievement onto the menu red point object.
		/// </summary>
		private void isShowRedPoint() {
			if (AchievementRedPoint.JudgeAchievement()) {
				this.MenuRedPoint.SetActive(true);
			} else {
				this.MenuRedPoint.SetActive(false);
			}
		}

		/// <summary>
		/// Method is called from GameScene while Tag.GameScene state is active
		/// </summary>
		public void UpdateGameplayTime() {

			// Adds the frame's delta in seconds; reset to 0 in Init and floored to whole seconds
			// for analytics.
			this.GameplayTime += Time.deltaTime;
		}

		public void UpdateGameOver() {
		}

		/// <summary>
		/// Forwards to GameData, so it is null until Init has set GameData.
		/// </summary>
		public CSLevelData LevelData {
			get {
				return this.GameData.LevelData;
			}
		}

		public GameData GameData { get; private set; }
		public LevelStatsData LevelStatsData { get; private set; }

		public BoardController Board { get; private set; }

		public int PlayingLevelNumber { get; private set; }

		public float CameraScaleRatio { get; private set; }

		public bool IsCurrentLevel() {
			return this.LevelManager.IsCurrentLevel(this.GameData.DisplayLevel);
		}

		/// <summary>
		/// Set to true by the first accepted placement; it decides whether quitting or losing costs
		/// a life.
		/// </summary>
		public bool MoveMade { get; set; }

		/// <summary>
		/// Move score management
		/// </summary>
		public AbstractScoreManager ScoreManager { get; private set; }

		public ColorGradingManager ColorGradingManager { get; private set; }
		[DebugField("Color Grading")]
		public static bool IsColorGradingingShown = false;

		public GoodChanceManager HintManager { get; private set; }

		public TouchDetectionManager TouchDetectionManager { get; private set; }

		public CoreBoardLogic BoardLogic { get; private set; }

		public BucketController BucketController { get; private set; }

		// FlyoutBurst Effects
		[DebugField("Flyout Burst")]
		public static bool ShowFlyoutBurst = true;

		public float GameplayTime { get; private set; }

		/// <summary>
		/// Any nonzero score earns one star, plus one for each threshold from index 1 onward that
		/// the score meets; index 0 is never compared. With goals {100, 300, 600}: score 0 gives 0,
		/// score 50 gives 1, score 350 gives 2 and score 600 gives 3.
		/// </summary>
		public static int CalculateAchievedStarCount(int score, int[] scoreGoals) {
			if (score == 0) {
				return 0;
			}

			int starCount = 1;
			for (int i = 1; i < scoreGoals.Length; ++i) {
				if (score >= scoreGoals[i]) {
					++starCount;
				}
			}

			return starCount;
		}

		/// <summary>
		/// Init replaces ScoreManager and PowerUpManager just before calling this, so the
		/// RemoveEvents pass mostly strips the UI handlers from this class's own delegates and
		/// repeated Init calls do not stack them.
		/// </summary>
		private void AddEvents() {
			RemoveEvents();

			this.ScoreManager.OnMoveMade += this.OnMoveMade;
			this.ScoreManager.PowerBarProgressUpdateEventHandler += this.PowerUpManager.OnPowerBarProgressUpdateCallback;
			this.ScoreManager.PowerBarProgressUiUpdateEventHandler += this.PowerUpManager.OnPowerBarProgressUiUpdateCallback;
			this.ScoreManager.OnScoreUpdate += this.OnScoreUpdate;
			this.ScoreManager.OnMoveMade += this.GameUiController.UpdateMoves;
			this.ScoreManager.OnScoreUpdate += this.GameUiController.UpdateScore;

			this.GameModeUpdateEventHandler += this.GameUiController.UpdateGameMode;
			this.UpdateGoalEventHandler += this.GameUiController.UpdateGoal;
			this.SetGoalValueEventHandler += this.GameUiController.SetGoalValue;
			this.OnBucketBlockUpdate += this.GameUiController.UpdateBucketBlock;
			this.OnLevelUpdate += this.GameUiController.UpdateLevel;
			this.OnBucketShowEventHandler += this.GameUiController.OnShowBucketCallback;

			this.PowerUpManager.OnPowerUpUpdateEventHandler += this.GameUiController.OnPowerUpUpdateCallback;
			this.PowerUpManager.OnPowerBarUpdateEventHandler += this.GameUiController.OnPowerBarUpdateCallback;
			this.PowerUpManager.OnPowerUpActivatedEventHandler += this.GameUiController.OnPowerUpActivatedCallback;
		}

		private void RemoveEvents() {
			// With either manager missing (e.g. OnDestroy before any Init) nothing is
			// unsubscribed, including this class's own delegates.
			if (this.ScoreManager == null || this.PowerUpManager == null) {
				return;
			}

			this.ScoreManager.OnMoveMade -= this.OnMoveMade;
			this.ScoreManager.OnScoreUpdate -= this.OnScoreUpdate;
			this.ScoreManager.OnMoveMade -= this.GameUiController.UpdateMoves;
			this.ScoreManager.OnScoreUpdate -= this.GameUiController.UpdateScore;

			this.GameModeUpdateEventHandler -= this.GameUiController.UpdateGameMode;
			this.UpdateGoalEventHandler -= this.GameUiController.UpdateGoal;
			this.SetGoalValueEventHandler -= this.GameUiController.SetGoalValue;
			this.OnBucketBlockUpdate -= this.GameUiController.UpdateBucketBlock;
			this.OnLevelUpdate -= this.GameUiController.UpdateLevel;
			this.OnBucketShowEventHandler -= this.GameUiController.OnShowBucketCallback;

			this.PowerUpManager.OnPowerUpUpdateEventHandler -= this.GameUiController.OnPowerUpUpdateCallback;
			this.PowerUpManager.OnPowerBarUpdateEventHandler -= this.GameUiController.OnPowerBarUpdateCallback;
			this.PowerUpManager.OnPowerUpActivatedEventHandler -= this.GameUiController.OnPowerUpActivatedCallback;

			this.ScoreManager.PowerBarProgressUpdateEventHandler -= this.PowerUpManager.OnPowerBarProgressUpdateCallback;
			this.ScoreManager.PowerBarProgressUiUpdateEventHandler -= this.PowerUpManager.OnPowerBarProgressUiUpdateCallback;
		}

		/// <summary>
		/// Order matters throughout: managers exist before AddEvents subscribes to them, BoardLogic
		/// is initialized before PrepareBoard resolves initial trash, and the new Board exists
		/// before EffectsController.Init uses it. restart only selects the P1 value of the start
		/// event.
		/// </summary>
		public void Init(GameData gameData, ColorType[] colorTypes, bool restart) {
			Assert.IsTrue(Instance != null, "awake was not called");

			this.PlayingLevelNumber = gameData.DisplayLevel;

			this.LevelManager = Manager<Main>.Instance.LevelManager;
			this.Universe = this.LevelManager.Universe;
			this.mainGameLogic = Manager<Main>.Instance.MainGameLogic;
			this.levelStatsManager = Manager<Main>.Instance.LevelStatsManager;
			this.hrleEngine = Manager<Main>.Instance.HrleEngine;
			this.saveMeHelper = Manager<Main>.Instance.SaveMeHelper;
			this.bqTracker = Manager<Main>.Instance.BqTracker;
			this.pools = Manager<Main>.Instance.Pools;

			// New instances on every Init, so score, power-up and booster state never carry over
			// from a previous play.
			this.PowerUpManager = new PowerUpManager();
			this.ScoreManager = new BaseScoreManager();
			this.BoosterManager = new GameBoardBoosterManager();

			this.GameData = gameData;

			this.ColorBlockTypes = colorTypes;
			this.AddEvents();
			this.PlayId = Guid.NewGuid().GetHashCode();

			// InitHrleLevel runs before the null check so it can tell a first play (no stored
			// stats) from a replay; only afterwards are stats created for a first play.
			this.LevelStatsData = this.levelStatsManager.GetLevelStatsData(this.GameData);
			this.InitHrleLevel(this.GameData, this.LevelStatsData);
			if (this.LevelStatsData == null) {
				this.LevelStatsData = this.levelStatsManager.CreateLevelStatsData(this.GameData);
			}
			// The stored fail count feeds BucketManager.Init and the "retries" analytics value.
			this.FailedAttempts = this.LevelStatsData.FailCount;

			this.BoardLogic = new CoreBoardLogic();
			this.TrashManager = new TrashManager(this.LevelData);
			this.ColorGradingManager = new ColorGradingManager(this.LevelData, this.BoardLogic, null);

			this.BucketManager = new BucketManager();
			this.BucketManager.Init(
					this.LevelData, this.ColorBlockTypes, this.ColorGradingManager, this.LevelData.BlockData.GetPredefinedBucket, this.FailedAttempts);

			this.HintManager = new GoodChanceManager(
					this, this.TutorialLineController, 
					this.BoardLogic, this.LevelData, this.BucketManager, this.Universe);
			this.TouchDetectionManager = new TouchDetectionManager(this);

			this.IsResolvingMoves = false;
			this.GameplayTime = 0;
			this.MovesLeftBeforeResolvingBoard = 0;
			this.MovesBought = 0;
			this.SaveMesBought = 0;
			this.ElementRemoverUsed = 0;
			this.ColorRemoverUsed = 0;
			this.BoosterRainbowUsed = 0;
			this.BoosterDirectionalUsed = 0;
			this.BoosterStarUsed = 0;
			this.PowerBarsUsed = 0;

			this.MoveMade = false;

			// Star thresholds and the level's move count go to the score manager; PrepareBoard's
			// later ScoreManager.Reset runs after this setup.
			this.ScoreManager.Init(
					this.LevelData.ScoreGoalsStar, this.LevelData.Moves, this.Universe.ScoreConfigs, 
					this.Universe.PowerBarPointsConfigs, this.GameData.DisplayLevel);

			this.PowerUpManager.Init(this.LevelData);
			// Trash, bucket, score and power-up managers must already be built, since board logic
			// receives them here.
			this.BoardLogic.Init(this.LevelData, this.TrashManager, this.BucketManager, this.Universe, this.ScoreManager, this.PowerUpManager);
			
			this.PrepareBoard();
			this.EffectsController.Init(this.Board, this.pools.BoardScoreEffects);
			this.BoosterManager.Init(this.BoardLogic, this.ColorBlockTypes, null);
			// Invoked without a null check; it relies on the UI handler added by AddEvents above.
			this.OnLevelUpdate(this.GameData.DisplayLevel);
			this.SetGoalTypes();

			// Tracking comes last, so the start event sees the fully initialized level, stats and
			// difficulty package.
			this.GameStartTrackingEvent(restart);
		}

		/// <summary>
		/// Writes the chosen HRLE level into the shared LevelData, where GetUsedDifficultyPackageId
		/// reads it. Replays reuse the level stored with the stats; a first play asks the engine
		/// for one unless the config is disabled, in which case it is null.
		/// </summary>
		private void InitHrleLevel(GameData game, LevelStatsData levelStats) {
			CSLevelData level = game.LevelData;
			if (levelStats != null) {
				level.HrleLevel = levelStats.HrleLevel;
			} else {
				if (!this.LevelManager.IsHrleConfigDisabled) {
					level.HrleLevel = this.hrleEngine.FindLevelWithPossibleRandomizedDifficulty(
												game.WorldIndex, game.StageIndex, game.LevelIndex);
				} else {
					level.HrleLevel = null;
				}
			}
		}

		/// <summary>
		/// Method is called by MainGameLogic after restart has been confirmed
		/// </summary>
		public void FastForward() {
			this.Board.OnFastForward();
		}

		/// <summary>
		/// Resets board and touch state and snapshots moves left. After any move, quitting goes
		/// through TriggerGameLost (a life is taken and GAMEFAILED fires) and returns false; with
		/// no move made, only the tracking events are sent and it returns true.
		/// </summary>
		public bool OnGameQuit() {
			Board.OnReset();
			TouchDetectionManager.OnReset();
			this.MovesLeftBeforeResolvingBoard = this.ScoreManager.MovesLeft;

			if (this.MoveMade) {
				this.TriggerGameLost(GameExitTrigger.Quit);
				return false;
			} else {
				GameOverTrackingEvent(GameExitTrigger.Quit);
				TouchDetectionTrackingEvent(GameExitTrigger.Quit);
			}

			return true;
		}

		/// <summary>
		/// Unity's Destroy is deferred to the end of the frame, so the old board object may briefly
		/// coexist with the new one, but Board points at the new instance immediately.
		/// </summary>
		private void CreateBoard() {
			// Release any existing gameboard
			if (this.Board != null) {
				UnityEngine.Object.Destroy(this.Board.gameObject);
				this.Board = null;
			}

			this.Board = Instantiate(this.BoardPrefab);
			this.Board.transform.parent = this.gameObject.transform;
		}

		/// <summary>
		/// Builds a fresh board for LevelData: the view is initialized and prepared before the
		/// logic resolves initial trash, and the resulting events are replayed on the view only
		/// after the mesh, UI and cameras are ready.
		/// </summary>
		private void PrepareBoard() {
			this.CreateBoard();
			
			this.Board.Init(this.LevelData);
			this.Board.Prepare();
			BoardEvents boardEvents = this.BoardLogic.ApplyAndResolveInitialTrash();

			// Initialization
			this.Board.GenerateBoardMesh(this.LevelData, this.GameData.BackgroundTextureType);
			this.GameUiController.SetMeshGO(Board.BoardMeshController.EdgeMeshGO);
			this.GameUiController.ResetUI();
			this.GameUiController.BottomPanelController.BucketController.OnLevelReset();
			this.Board.FitCameraToBoard(this.GameCamera);
			// Each auxiliary camera copies the fitted game camera's size and position so overlays,
			// dialogs and VFX line up with the board.
			this.OverlayCamera.orthographicSize = this.GameCamera.orthographicSize;
			this.OverlayCamera.transform.position = this.GameCamera.transform.position;
			this.UnderUICamera.orthographicSize = this.GameCamera.orthographicSize;
			this.UnderUICamera.transform.position = this.GameCamera.transform.position;
			this.DialogCamera.orthographicSize = this.GameCamera.orthographicSize;
			this.DialogCamera.transform.position = this.GameCamera.transform.position;
			this.AnimatedDialogAngelaCamera.orthographicSize = this.GameCamera.orthographicSize;
			this.AnimatedDialogAngelaCamera.transform.position = this.GameCamera.transform.position;
			this.DialogVFXCamera.orthographicSize = this.GameCamera.orthographicSize;
			this.DialogVFXCamera.transform.position = this.GameCamera.transform.position;

			// Computed after FitCameraToBoard so it uses the fitted size, e.g. UI size 10 and game
			// size 5 give 2.
			this.CameraScaleRatio = this.UICamera.orthographicSize / this.GameCamera.orthographicSize;

			if (boardEvents.Events.Count > 0) {
				this.Board.HandleBoardEvents(boardEvents);
			}

			// Runs after the initial trash has been resolved, so whatever that resolution fed to
			// the score manager is cleared before play starts.
			this.ScoreManager.Reset();
			
			// DimController
			DimController.BoardController = this.Board;
		}

		/// <summary>
		/// A non-saveable game over goes straight to the loss flow; any other ends by offering a
		/// save-me.
		/// </summary>
		public void TriggerEndGame() {
			if (this.BoardLogic.GoalManager.IsNonSaveableGameOver) {
				this.TriggerGameLost(GameExitTrigger.Lose);
			} else {
				this.TriggerSaveMe();
			}
		}

		/// <summary>
		/// Fires GAMEOVER with the lost-dialog data; unlike TriggerGameLost it takes no life and
		/// sends no tracking.
		/// </summary>
		public void TriggerSaveMe() {
			LevelTreeSceneStateControllerData sceneControllerData = new LevelTreeSceneStateControllerData(new CompleteLevelInfo(), this.IsCurrentLevel(), this);
			GameLostDialogStateData dialogData = this.BoardLogic.GoalManager.GetGameLostStateData(this.GameData, sceneControllerData);
			Manager<SceneStateManager>.Instance.SetParameterIntTrigger(SceneTag.GameScene, (int)Event.Gameplay.GAMEOVER, dialogData);
		}

		public void TriggerGameLost(GameExitTrigger exitTrigger) {
			// Read before any state changes, so the dialog data reflects the level status at the
			// moment of loss.
			var isCurrentLevel = this.IsCurrentLevel();
			if (this.MoveMade) {
				// A life is taken only if a move was made; the reason string is "lose" for
				// GameExitTrigger.Lose and "quit" otherwise.
				this.mainGameLogic.TakeLives(1, exitTrigger == GameExitTrigger.Lose ? "lose" : "quit");
			}

			this.GameOverTrackingEvent(exitTrigger);
			this.TouchDetectionTrackingEvent(exitTrigger);
			if (!this.BoardLogic.GoalManager.IsScoreGoalAchived) {
				this.GameUiController.OnScoreGoalFailed();
			}

			this.GameUiController.UpdateGameModeGameOver(true);
			LevelTreeSceneStateControllerData sceneControllerData = new LevelTreeSceneStateControllerData(new CompleteLevelInfo(), isCurrentLevel, this);
			GameLostDialogStateData dialogData = this.BoardLogic.GoalManager.GetGameLostStateData(this.GameData, sceneControllerData);
			
			// GAMEFAILED rather than GAMEOVER, so this path does not go through the save-me
			// trigger.
			Manager<SceneStateManager>.Instance.SetParameterIntTrigger(SceneTag.GameScene, (int)Event.Gameplay.GAMEFAILED, dialogData);
		}

		public void TriggerGameWin() {
			this.MovesLeftBeforeResolvingBoard = this.ScoreManager.MovesLeft;

			bool showStarAwardDialog = (this.PlayingLevelNumber != 1); // Don't show on the first level.
			Manager<SceneStateManager>.Instance.SetParameterIntTrigger(SceneTag.GameScene, (int)Event.Gameplay.GAMEWIN, showStarAwardDialog);
		}

		/// <summary>
		/// Counts every burst into MidenoSaveData and numbers combos: the first burst after the
		/// start or after a move event gets NormalCombo one above the previous number, and later
		/// bursts before the next move keep theirs. For Burst, Burst, Move, Burst, Move, Burst the
		/// numbered bursts get 1, 2 and 3, and the second burst is left as is.
		/// </summary>
		private void PreHandler(BoardEvents boardEvents) {
			var burstCount = 0;
			var isEndOfCombo = true;
			for (int i = 0; i < boardEvents.Events.Count; ++i) {
				BoardEventData eventData = boardEvents.Events[i];
				BurstEventData burstEvent = eventData as BurstEventData;
				if (burstEvent != null) {
					MidenoSaveData.AddBlockDataCount(burstEvent.BlockType, burstEvent.ColorType, 1);
				}

				if (burstEvent != null) {
					if (isEndOfCombo) {
						burstEvent.NormalCombo = burstCount + 1;
						burstCount = burstEvent.NormalCombo;
						isEndOfCombo = false;
					}
				}
				CreateEventData createEvent = eventData as CreateEventData;
				// Create events skip only the move check; their burst check has already run above.
				if (createEvent != null) {
					continue;
				}
				MoveEventData moveEvent = eventData as MoveEventData;
				if (moveEvent != null && !isEndOfCombo) {
					isEndOfCombo = true;
				}
			}
		}

		/// <summary>
		/// Set in PlaceBlock before the PLACE_BLOCK trigger, including for rejected moves.
		/// </summary>
		public bool PlaceAnimationInProgress = false;

		public bool PlaceBlock(PositionIndex position, CreateType createType = CreateType.Place) {
			Assert.NotNull(position, "Position index expected!");
			
			// With no moves left the board is not touched and nothing is sent to the scene.
			if (!this.ScoreManager.CanMakeMove) {
				return false;
			}

			// The currently activated power-up, if any, applies to this placement.
			BoardEvents boardEvents = this.BoardLogic.PlaceAndResolveBoard(
					this.BucketManager.BucketData, position, this.PowerUpManager.GetActivatedPowerUp(), createType);
			PreHandler(boardEvents);
			GameManager.Instance.PlaceAnimationInProgress = true;
			// The events are passed on even when rejected, so the scene receives rejections as
			// well as accepted moves.
			Manager<SceneStateManager>.Instance.SetParameterIntTrigger(SceneTag.GameScene, (int)Event.Gameplay.PLACE_BLOCK, boardEvents);

			// Move has been rejected
			RejectEventData rejectEvent = boardEvents.Events[0] as RejectEventData;
			if (rejectEvent != null) {
				return false;
			}

			// The bucket is reshuffled only while moves remain.
			if (this.ScoreManager.CanMakeMove) {
				this.ShuffleBucket();
			}

			this.MoveMade = true;

			// use item once, only effective on 1 block
			this.PowerUpManager.DecreaseActivatedPowerUpCounter();
			this.PowerUpManager.SetActivatedPowerUp(PowerUpType.None);

			this.HintManager.OnBlockPlaced();
			this.GameUiController.HoverBlockController.ForceTrailVFXHide();

			Manager<TutorialManager>.Instance.OnTutorialTrigger(TutorialSM.Enum.TutorialTriggerTypeEnum.OnBlockPlaced, null);
			
			// Goals are refreshed last, after the board, power-up and hint state for this move are
			// settled.
			this.UpdateGoals();

			return true;
		}

		public void StartHinting() {
			// Hinting needs a bucket, so one is shuffled first if none has been made yet.
			if (this.BucketManager.BucketData == null) {
				this.ShuffleBucket();
			}
			this.HintManager.StartHinting(false, false, true, null, false);
		}

		public void StopHinting(bool instant = false) {
			this.HintManager.StopHinting(instant);
		}

		/// <summary>
		/// Chooses play blocks of next bucket, upon completion triggers event with new bucket data
		/// </summary>
		public void ShuffleBucket(bool ensureNextRandom = false) {
			// A save-me type is requested only after at least one save-me was bought via
			// AddUsedSaveMeAmount; otherwise null is passed.
			HrleSaveMeType saveMeType = SaveMesBought <= 0 ? null : this.saveMeHelper.GetSaveMeType(LevelData);
			this.BucketManager.ShuffleBucket(this.ScoreManager.MovesLeft, saveMeType, ensureNextRandom);

			if (this.OnBucketBlockUpdate != null) {
				this.OnBucketBlockUpdate(this.BucketManager.BucketData);
			}
		}

		/// <summary>
		/// Subscribed to ScoreManager.OnMoveMade in AddEvents. At zero moves it hides the bucket;
		/// with moves left it decrements the activated power-up counter.
		/// </summary>
		protected void OnMoveMade(int moves) {
			if (this.IsResolvingMoves) {
				return;
			}

			if (moves == 0) {
				if (this.OnBucketShowEventHandler != null) {
					this.OnBucketShowEventHandler(false);
				}

				return;
			}

			if (this.PowerUpManager.DecreaseActivatedPowerUpCounter()) {
				return;
			}
		}

		/// <summary>
		/// Only the Star1 goal is refreshed on score changes, after the universe's
		/// GoalUIUpdateDelay.
		/// </summary>
		protected void OnScoreUpdate(int score, int[] goalScore) {
			UpdateGoalDelayed(GoalType.Star1);
		}

		/// <summary>
		/// Sends both goal types to the UI first, then their starting values; SetGoalValue skips
		/// any type the level does not have.
		/// </summary>
		public void SetGoalTypes() {
			if(GameModeUpdateEventHandler != null) {
				GameModeUpdateEventHandler(this.LevelData.Goal1, this.LevelData.Goal2);
			}

			SetGoalValue(this.LevelData.Goal1);
			SetGoalValue(this.LevelData.Goal2);
		}

		public void SetGoalValue(GoalType type) {
			if (!this.LevelData.HasGoal(type)) {
				return;
			}

			if (SetGoalValueEventHandler != null) {
				int value = this.BoardLogic.GoalManager.GoalValue(type);
				GoalStatus state = this.BoardLogic.GoalManager.GoalAchievedStatus(type); 
				SetGoalValueEventHandler(type, value, state);
			}
		}

		public void UpdateGoalDelayed(GoalType type) {
			if (!this.LevelData.HasGoal(type)) {
				return;
			}

			// The goal state is read when the posted callback runs, not when it is posted.
			Manager<Main>.Instance.MainExecutor.PostDelayed(() => { UpdateGoal(type); }, this.Universe.GoalUIUpdateDelay);
		}

		public void UpdateGoals() {
			// The || short-circuits: when Goal1 reports game over, Goal2 is not passed to
			// UpdateGoal, and ForceUpdateGoals then pushes both goals.
			bool gameOver = this.UpdateGoal(this.LevelData.Goal1) || this.UpdateGoal(this.LevelData.Goal2);
			
			if (gameOver) {
				this.ForceUpdateGoals();
			}
		}

		public void ForceUpdateGoals() {
			this.ForceUpdateGoal(this.LevelData.Goal1);
			this.ForceUpdateGoal(this.LevelData.Goal2);
		}

		/// <summary>
		/// No HasGoal check and no null check on the handler; a status of NONE is shown as Failed,
		/// because this is used once the game is over.
		/// </summary>
		public void ForceUpdateGoal(GoalType type) {
			GoalStatus state = this.BoardLogic.GoalManager.GoalAchievedStatus(type);
			int value = this.BoardLogic.GoalManager.GoalValue(type);
			if (state == GoalStatus.NONE) {
				state = GoalStatus.Failed;
			}
			this.UpdateGoalEventHandler(type, value, state);
		}

		public bool UpdateGoal(GoalType type) {
			if (!this.LevelData.HasGoal(type)) {
				return false;
			}

			GoalStatus goalAchievedStatus = this.BoardLogic.GoalManager.GoalAchievedStatus(type);

			if (this.UpdateGoalEventHandler != null) {
				int value = this.BoardLogic.GoalManager.GoalValue(type);
				// The UI shows NONE unless the value reaches the condition value, e.g. value 7
				// with condition 10 shows NONE whatever status the goal manager reports.
				bool achieved = value >= this.BoardLogic.GoalManager.GoalAchivedConditionValue(type);
				if (!achieved) {
					goalAchievedStatus = GoalStatus.NONE;
				}

				UpdateGoalEventHandler(type, value, goalAchievedStatus);
			}

			// The only case that returns true, and it skips IsGoalAchivedEventHandler. When
			// UpdateGoalEventHandler has subscribers the status was already reset to NONE for
			// values below the condition, so this fires only once the Glue value has reached it.
			if (type == GoalType.Glue && goalAchievedStatus == GoalStatus.Failed) {
				return true;
			}

			if (this.IsGoalAchivedEventHandler != null) {
				this.IsGoalAchivedEventHandler(goalAchievedStatus);
			}
			
			return false;
		}
		
		private void GameStartTrackingEvent(bool restart) {
			/* Playstart event */
			this.bqTracker.CreateBuilder("level", "start", true).SetP1(restart ? "restart" : "tree").SetP2(this.GetUsedDifficultyPackageId()).SetP3(this.GameData.DisplayLevel).SetP4(this.PlayId).SetP5(this.mainGameLogic.Lives.ToUniString()).SetCustomData(this.GetGameStats(false)).Add();
			this.hrleEngine.CreateUserFeaturesAnalyticsEvent(this.GameData);
		}

		public void GameOverTrackingEvent(GameExitTrigger trigger) {
			// If a high score is stored but its star count is 0, stars are taken from the better
			// of the current score and the high score. With goals {100, 300, 600}, a current 200
			// gives 1 and a high score 500 gives 2, so 2 is used.
			var numStars = this.CalculateAchievedStarCount();
			if (this.LevelStatsData.HighScore > 0 && this.LevelStatsData.AchievedStarCount == 0) {
				numStars = Math.Max(CalculateAchievedStarCount(this.LevelStatsData.HighScore, this.LevelData.ScoreGoalsStar), numStars);
			}

			// Stats are persisted only when ChangeLevelSuccess reports that something changed.
			var write = this.LevelStatsData.ChangeLevelSuccess(this.ScoreManager.Score, numStars, this.BoardLogic.GoalManager.AreAllGoalsAchieved);
			if (write) {
				this.levelStatsManager.UpdateLevelStatsData(this.GameData, this.LevelStatsData, true);	
			}

			this.bqTracker.CreateBuilder("level", "finish", true)
					.SetElapsedTime((int)Mathf.Floor(this.GameplayTime))
					.SetP1(trigger.ToString())
					.SetP2(this.GetUsedDifficultyPackageId())
					.SetP3(this.GameData.DisplayLevel)
					.SetP4(this.PlayId)
					.SetP5(this.mainGameLogic.Lives.ToUniString())
					.SetCustomData(this.GetGameStats(true)).Add();
		}

		public void TouchDetectionTrackingEvent(GameExitTrigger trigger) {
			IBigQueryEventBuilder eventBuilder = this.bqTracker.CreateBuilder("level-info", "move-type");
			// A dummy builder sends nothing, so the JSON is not built at all.
			if (eventBuilder is DummyBigQueryEventBuilder) {
				return;
			}

			JSONClass json = new JSONClass();
			JSONArray jsonArray = new JSONArray();
			for (int i = 0; i < this.TouchDetectionManager.MoveTypes.Count; ++i) {
				// Each enum value is shifted down by one, e.g. value 1 is sent as 0, giving custom
				// data like {"moveTypes":[0,2]}.
				jsonArray.Add(new JSONData((int)this.TouchDetectionManager.MoveTypes[i] - 1));
			}
			json["moveTypes"] = jsonArray;

			eventBuilder.SetElapsedTime((int)Mathf.Floor(this.GameplayTime)).SetP1(trigger.ToString())
					.SetP3(this.GameData.DisplayLevel).SetP4(this.PlayId).SetCustomData(json.ToString()).Add();
		}

		public void CreateCurrencyUsedAnalyticsEvent(string currencyId) {
			// Sent right after a counter changes, so the currencyUsed block in its game stats
			// already includes this use.
			this.bqTracker.CreateBuilder("level", "currency-used", true).SetElapsedTime((int)Mathf.Floor(this.GameplayTime)).SetP1(currencyId).SetP2(this.GetUsedDifficultyPackageId()).SetP3(this.GameData.DisplayLevel).SetP4(this.PlayId).SetP5(this.mainGameLogic.Lives.ToUniString()).SetCustomData(this.GetGameStats(true)).Add();
		}

		private string GetUsedDifficultyPackageId() {
			if (this.LevelData.HrleLevel == null 
					|| this.LevelData.HrleLevel.DifficultyPackage == null) {
				// Null when the level has no HRLE level or that level has no difficulty package;
				// the builders receive it as P2.
				return null;
			} else {
				return this.LevelData.HrleLevel.DifficultyPackage.Id;
			}
		}

		/// <summary>
		/// Always reports retries, move budget, trash config, asset name, power bar fill rate and,
		/// for each goal that is not None, its First stat. gameOver adds the end-of-play values:
		/// score still missing, moves left, the Second goal stats, stars, currency use and power
		/// bar totals.
		/// </summary>
		public string GetGameStats(bool gameOver) {
			JSONClass json = new JSONClass();

			json["retries"].AsInt = this.FailedAttempts;
			json["moves"].AsInt = this.LevelData.Moves;
			json["trashTable"] = this.TrashManager.ConfigToString();
			json["editorLevelName"] = this.LevelData.AssetName;
			json["pbFillRate"].AsInt = this.LevelData.PowerBarPoints;
			Pair<int, int> primaryGoalStats = this.LevelData.Goal1 == GoalType.None ? 
					null : this.BoardLogic.GoalManager.GetGoalStats(this.LevelData.Goal1);
			if (primaryGoalStats != null) {
				json["primaryGoalName"] = this.LevelData.Goal1.ToString();
				json["primaryGoal"].AsInt = primaryGoalStats.First;
			}
			Pair<int, int> secondaryGoalStats = this.LevelData.Goal2 == GoalType.None ?
					null : this.BoardLogic.GoalManager.GetGoalStats(this.LevelData.Goal2);
			if (secondaryGoalStats != null) {
				json["secondaryGoalName"] = this.LevelData.Goal2.ToString();
				json["secondaryGoal"].AsInt = secondaryGoalStats.First;
			}

			if (gameOver) {
				// Only the first star threshold counts here, e.g. threshold 1000 and score 800
				// report 200; at or above it the key is left out.
				var scoreLeft = this.LevelData.ScoreGoalsStar[0] - this.ScoreManager.Score;
				if (scoreLeft > 0) {
					json["scoreGoalLeft"].AsInt = scoreLeft;
				}

				json["scoreGoalAtEnd"].AsInt = this.ScoreManager.ScoreAtEnd;
				json["scoreGoalFinal"].AsInt = this.ScoreManager.Score;
				json["movesLeft"].AsInt = Math.Max(this.MovesLeftBeforeResolvingBoard, this.ScoreManager.MovesLeft);
				if (primaryGoalStats != null) {
					json["primaryGoalLeft"].AsInt = primaryGoalStats.Second;
				}
				if (secondaryGoalStats != null) {
					json["secondaryGoalLeft"].AsInt = secondaryGoalStats.Second;
				}

				json["nStars"].AsInt = this.CalculateAchievedStarCount();
				int numScore = CalculateNumOfScoreToNextStar();
				if (numScore > 0) {
					json["scoreNextStar"].AsInt = numScore;
				}
				json["currencyUsed"] = this.PrepareCurrencyUsedJson();
				// Whole bars used plus current progress, e.g. 2 bars of 50 points and 25 progress
				// give 125 points and "2.50" rainbows.
				int pbPoints = this.PowerBarsUsed * this.LevelData.PowerBarPoints + this.PowerUpManager.PowerBarProgress;
				json["powerBarRainbowsGained"] = string.Format("{0:0.00}", (float)pbPoints / (float)this.LevelData.PowerBarPoints);
				json["powerBarPoints"].AsInt = pbPoints;
			}

			return json.ToString();
		}

		public int CalculateAchievedStarCount() {
			return CalculateAchievedStarCount(this.ScoreManager.Score, this.LevelData.ScoreGoalsStar);
		}

		/// <summary>
		/// Distance to the first threshold above the score, e.g. {100, 300, 600} and score 350 give
		/// 250; returns -1 once every threshold is met, which GetGameStats omits.
		/// </summary>
		private int CalculateNumOfScoreToNextStar() {
			for (int i = 0; i < this.LevelData.ScoreGoalsStar.Length; ++i) {
				if (this.LevelData.ScoreGoalsStar[i] > this.ScoreManager.Score) {
					return this.LevelData.ScoreGoalsStar[i] - this.ScoreManager.Score;
				}
			}
			return -1;
		}

		private JSONNode PrepareCurrencyUsedJson() {
			JSONClass json = new JSONClass();
			// The keys match the ids that the Add* methods pass to
			// CreateCurrencyUsedAnalyticsEvent.
			json["moves"].AsInt = this.MovesBought;
			json["booster.tdc"].AsInt = this.BoosterDirectionalUsed;
			json["booster.cc"].AsInt = this.BoosterStarUsed;
			json["booster.rc"].AsInt = this.BoosterRainbowUsed;
			json["power.brc"].AsInt = this.ElementRemoverUsed;
			json["power.crc"].AsInt = this.ColorRemoverUsed;

			return json;
		}

		public void AddEnabledGameBooster (BoosterType gameBooster) {
			this.BoosterManager.AddEnabledGameBooster(gameBooster);
		}

		public BoardEvents ResolveBoosters() {
			return this.BoosterManager.ResolveBoosters();
		}

		public void ShowBottomPanel(bool show) {
			if(this.OnBucketShowEventHandler != null) {
				this.OnBucketShowEventHandler(show);
			}
		}

		/// <summary>
		/// The counter is raised before the event is sent, so the event's game stats include this
		/// purchase.
		/// </summary>
		public void AddUsedMovesAmount(int amount) {
			this.MovesBought += amount;

			this.CreateCurrencyUsedAnalyticsEvent("moves");
		}
		
		/// <summary>
		/// Sends no event; its only effect here is to let ShuffleBucket request a save-me type.
		/// </summary>
		public void AddUsedSaveMeAmount(int amount) {
			this.SaveMesBought += amount;
		}

		public void AddElementRemoverUsed(int amount) {
			ElementRemoverUsed += amount;

			this.CreateCurrencyUsedAnalyticsEvent("power.brc");
		}

		public void AddColorRemoverUsed(int amount) {
			ColorRemoverUsed += amount;

			this.CreateCurrencyUsedAnalyticsEvent("power.crc");
		}
		
		public void AddBoosterRainbowUsed(int amount) {
			this.BoosterRainbowUsed += amount;

			this.CreateCurrencyUsedAnalyticsEvent("booster.rc");
		}
		
		public void AddBoosterDirectionalUsed(int amount) {
			this.BoosterDirectionalUsed += amount;

			this.CreateCurrencyUsedAnalyticsEvent("booster.tdc");
		}

		public void AddBoosterStarUsed(int amount) {
			this.BoosterStarUsed += amount;

			this.CreateCurrencyUsedAnalyticsEvent("booster.cc");
		}

		/// <summary>
		/// Sends its own "powerbar" event without a P1; the game stats in it already count this bar
		/// in powerBarPoints.
		/// </summary>
		public void AddPowerBarsUsed(int amount) {
			this.PowerBarsUsed += amount;

			this.bqTracker.CreateBuilder("level-info", "powerbar", false)
					.SetElapsedTime((int)(Mathf.Floor(GameplayTime))).SetP2(GetUsedDifficultyPackageId())
					.SetP3(GameData.DisplayLevel).SetP4(PlayId).SetP5(mainGameLogic.Lives.ToUniString())
					.SetCustomData(GetGameStats(true)).Add();
		}
	}
}
