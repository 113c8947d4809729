using Renrebex.ColorSwitch.States.Scene;
using Renrebex.ColorSwitch.UI;
using Renrebex.ColorSwitch.UI.Controller.Boosters;
using Renrebex.ColorSwitch.Utils;
using Renrebex.Logic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Renrebex.ColorSwitch.GameLogic.Board
{
    /// <summary>
    /// The game screen's HUD. It passes what GameManager reports to the top and bottom panels,
    /// keeps the goals panel's data, holds the UI points that blocks fly from and to, and hands
    /// the player's touches to the board while a level is played.
    /// </summary>
    public class GameUiController : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public static GameUiController Instance { get; private set; }

        [SerializeField]
        public Camera UICamera;

        [SerializeField]
        public TopPanelController TopPanelController;

        [SerializeField]
        public BottomPanelController BottomPanelController;

        [SerializeField]
        public HoverBlockController HoverBlockController;

        [SerializeField]
        [Header("Fly targets")]
        public Transform MovesUITargetObject;

        [SerializeField]
        public Transform BucketTargetObject;

        [SerializeField]
        public Transform PowerBarUITargetObject;

        [SerializeField]
        private Transform Goal1UITargetObject;

        [SerializeField]
        private Transform Goal2UITargetObject;

        private readonly GameModeUiData GameModeUiData = new GameModeUiData();

        private void Awake()
        {
            Instance = this;
            TopPanelController.GameModeUIController.SetData(GameModeUiData);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        #region GameManager events

        public void UpdateMoves(int movesLeft)
        {
            TopPanelController.SetMoves(movesLeft);
        }

        public void UpdateScore(int score, int[] scoreGoals)
        {
            TopPanelController.SetScore(score);
        }

        public void UpdateLevel(int level)
        {
            BottomPanelController.UpdateLevel(level);
            TopPanelController.SetLevel(level);
        }

        /// <summary>
        /// New goal types rebuild the goals panel on its next frame.
        /// </summary>
        public void UpdateGameMode(GoalType goal1, GoalType goal2)
        {
            GameModeUiData.UpdateGameMode(goal1, goal2);
            GameModeUiData.UpdateReset(true);
        }

        public void SetGoalValue(GoalType type, int value, GoalStatus status)
        {
            GameModeUiData.SetGoalValue(type, value);
            UpdateGoalStatus(type, status);
        }

        /// <summary>
        /// A count going down moves one step per update, so each block landing on the goal
        /// counts it down by one.
        /// </summary>
        public void UpdateGoal(GoalType type, int value, GoalStatus status)
        {
            GameModeUiData.UpdateGoalValue(type, value);
            UpdateGoalStatus(type, status);
        }

        public void UpdateBucketBlock(BucketData bucketData)
        {
            BottomPanelController.UpdateBucketBlock(bucketData);
            BottomPanelController.UpdateView();
        }

        /// <summary>
        /// A hidden bucket panel takes no input.
        /// </summary>
        public void OnShowBucketCallback(bool show)
        {
            BottomPanelController.ShowBottomPanel(show);
            BottomPanelController.SetEnabled(show);
        }

        public void OnPowerUpUpdateCallback(PowerUpType type, int usesLeft)
        {
            BottomPanelController.UpdatePowerUpUsage(type, usesLeft);
            if (type == PowerUpType.BlockRemover)
            {
                BottomPanelController.BombPowerUp.SetUsesLeft(usesLeft);
            }
            else if (type == PowerUpType.ColorRemover)
            {
                BottomPanelController.ColorRemoverPowerUp.SetUsesLeft(usesLeft);
            }
        }

        public void OnPowerBarUpdateCallback(PowerUpType type, int progress, int maxProgress)
        {
            BottomPanelController.UpdatePowerBarProgress(type, progress, maxProgress);
        }

        /// <summary>
        /// Shows the activated power-up's hint; None hides it and puts the buttons back.
        /// </summary>
        public void OnPowerUpActivatedCallback(PowerUpType type)
        {
            BottomPanelController.ShowPowerUpActivatedHint(type);
            if (type == PowerUpType.None)
            {
                BottomPanelController.SetOriginalPowerupParent();
            }
        }

        #endregion

        private void UpdateGoalStatus(GoalType type, GoalStatus status)
        {
            if (type == GoalType.None)
            {
                return;
            }
            if (type == GameModeUiData.Goal1Type)
            {
                GameModeUiData.UpdateGoal1Achieved(status);
            }
            else if (type == GameModeUiData.Goal2Type)
            {
                GameModeUiData.UpdateGoal2Achieved(status);
            }
        }

        public void SetMeshGO(GameObject edgeMeshGO)
        {
            BottomPanelController.SetMeshGo(edgeMeshGO);
        }

        /// <summary>
        /// Readies the HUD for a new level: the goals panel is rebuilt, the bottom panel and the
        /// hover block go back to their start, and the power-up buttons show from level 2 once
        /// their unlock level has been reached.
        /// </summary>
        public void ResetUI()
        {
            GameModeUiData.UpdateReset(true);
            BottomPanelController.ResetUI();
            HoverBlockController.ResetHover();

            int level = GameManager.Instance.PlayingLevelNumber;
            int latestUnlockedLevel = Manager<Main>.Instance.LevelManager.CurrentLevel.DisplayLevel;
            BottomPanelController.ShowBombPowerUp(true, latestUnlockedLevel, level);
            BottomPanelController.ShowColorRemoverPowerUp(true, latestUnlockedLevel, level);
        }

        /// <summary>
        /// Marks the score goal failed.
        /// </summary>
        public void OnScoreGoalFailed()
        {
            if (IsScoreGoal(GameModeUiData.Goal1Type))
            {
                GameModeUiData.UpdateGoal1Achieved(GoalStatus.Failed);
            }
            if (IsScoreGoal(GameModeUiData.Goal2Type))
            {
                GameModeUiData.UpdateGoal2Achieved(GoalStatus.Failed);
            }
        }

        public void UpdateGameModeGameOver(bool gameOver)
        {
            GameModeUiData.UpdateGameOver(gameOver);
        }

        /// <summary>
        /// The goal icon a block of the type flies to: the gems goal for undertiles, the buttons
        /// goal for buttons, the collect goal for the rest.
        /// </summary>
        public Transform GetGoalUITargetObject(BlockType blockType)
        {
            GoalType goalType = blockType == BlockType.Undertile ? GoalType.Gems
                : blockType == BlockType.Button ? GoalType.Buttons : GoalType.CollectAll;
            return GameModeUiData.Goal2Type == goalType ? Goal2UITargetObject : Goal1UITargetObject;
        }

        private static bool IsScoreGoal(GoalType type)
        {
            return type == GoalType.Star1 || type == GoalType.Star2 || type == GoalType.Star3;
        }

        #region Touches

        /// <summary>
        /// Touches reach the board only while a level is played with no dialog open; otherwise the
        /// pre-game panel or the dialog covers it.
        /// </summary>
        private bool IsBoardTouchable
        {
            get
            {
                return Manager<SceneStateManager>.Instance.GetActiveStateBehaviour(SceneStateManager.SceneLayer) is GameSceneStateController
                    && !SceneStateUtils.IsAnyDialogOpen;
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (IsBoardTouchable)
            {
                GameManager.Instance.Board.OnTouchDown(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (IsBoardTouchable)
            {
                GameManager.Instance.Board.OnTouchDrag(eventData);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (IsBoardTouchable)
            {
                GameManager.Instance.Board.OnTouchUp(eventData);
            }
        }

        #endregion
    }
}
