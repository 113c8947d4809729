/*
 * Works out each of the level's two goals from live data: the score manager's score and the
 * board's counters, checked against the level's star scores. The constructor records each goal's
 * starting value, which later gives counted goals their total in the stats. Achieved or failed
 * status is recomputed on every query rather than stored. IsDone, which treats None as done, feeds
 * both the all-goals check and the list of failed goals for the lost dialog.
 */
using System;
using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Scoring;
using Renrebex.ColorSwitch.States.Dialogs;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.Logic;
using Renrebex.Util;

namespace Renrebex.ColorSwitch.GameLogic.Board
{
    /// <summary>
    /// The level's goals. A star goal's value is the score and it is achieved at that star's
    /// score; CollectAll (the level's own blocks), Gems (undertile power) and Buttons count down
    /// to 0. A goal not achieved once no move is left has failed.
    /// </summary>
    public class GoalManager
    {
        private readonly CSLevelData Level;
        private readonly CoreBoardLogic BoardLogic;
        private readonly AbstractScoreManager ScoreManager;
        /// <summary>
        /// Holds entries only for Goal1 and Goal2, so GetGoalStats works only for a star goal or
        /// one of the level's own goals.
        /// </summary>
        private readonly Dictionary<GoalType, int> StartValues = new Dictionary<GoalType, int>();

        public GoalManager(CSLevelData level, CoreBoardLogic boardLogic, AbstractScoreManager scoreManager) {
            Level = level;
            BoardLogic = boardLogic;
            ScoreManager = scoreManager;
            // The indexer overwrites an existing key, so a level with the same goal twice keeps a
            // single entry, and None stores 0.
            foreach (var goal in new[] { Level.Goal1, Level.Goal2 }) {
                StartValues[goal] = GoalValue(goal);
            }
        }

        public int GoalValue(GoalType type) {
            switch (type) {
                case GoalType.None:
                    return 0;
                case GoalType.Star1:
                case GoalType.Star2:
                case GoalType.Star3:
                    return ScoreManager.Score;
                case GoalType.CollectAll:
                    return BoardLogic.CollectTargetsLeft;
                case GoalType.Gems:
                    return BoardLogic.UndertilePowerLeft;
                case GoalType.Buttons:
                    return BoardLogic.ButtonsLeft;
                default:
                    // Any unlisted goal type throws here, and so does every status or stats query
                    // that reaches this method.
                    throw new NotSupportedException("No rule for goal " + type);
            }
        }

        /// <summary>The star's score for star goals, 0 for the counted goals.</summary>
        public int GoalAchivedConditionValue(GoalType type) {
            switch (type) {
                case GoalType.Star1:
                case GoalType.Star2:
                case GoalType.Star3:
                    // The offset from Star1 picks the entry, so Star1 to Star3 must be consecutive
                    // enum values in that order.
                    return Level.ScoreGoalsStar[type - GoalType.Star1];
                default:
                    return 0;
            }
        }

        public GoalStatus GoalAchievedStatus(GoalType type) {
            if (type == GoalType.None) {
                return GoalStatus.NONE;
            }
            var condition = GoalAchivedConditionValue(type);
            var value = GoalValue(type);
            // A positive condition is compared with the score, e.g. Star2 at 500 with a score of
            // 480 is not achieved; otherwise the goal is achieved once its counter reaches exactly
            // 0.
            if (condition > 0 ? value >= condition : value == 0) {
                return GoalStatus.Achieved;
            }
            // An unmet goal stays NONE while a move can still be made and turns Failed once none
            // can.
            return ScoreManager.CanMakeMove ? GoalStatus.NONE : GoalStatus.Failed;
        }

        public bool AreAllGoalsAchieved {
            get { return IsDone(Level.Goal1) && IsDone(Level.Goal2); }
        }

        public bool IsScoreGoalAchived {
            // Always checks the first star's score, whichever goal types the level uses.
            get { return ScoreManager.Score >= Level.ScoreGoalsStar[0]; }
        }

        /// <summary>
        /// With no free cell left to place on, bought moves could not be used.
        /// </summary>
        public bool IsNonSaveableGameOver {
            get { return !BoardLogic.HasFreeCell; }
        }

        /// <summary>The goal's target and what is left of it.</summary>
        public Pair<int, int> GetGoalStats(GoalType type) {
            var condition = GoalAchivedConditionValue(type);
            if (condition > 0) {
                // With a 1000 target and a score of 750 this gives (1000, 250); a score past the
                // target clamps the remainder to 0.
                return new Pair<int, int>(condition, Math.Max(0, condition - ScoreManager.Score));
            }
            // With CollectAll started at 12 and 5 left this gives (12, 5).
            return new Pair<int, int>(StartValues[type], GoalValue(type));
        }

        public GameLostDialogStateData GetGameLostStateData(GameData gameData, LevelTreeSceneStateControllerData sceneControllerData) {
            var failedGoals = new List<GoalType>();
            foreach (var goal in new[] { Level.Goal1, Level.Goal2 }) {
                if (!IsDone(goal)) {
                    failedGoals.Add(goal);
                }
            }
            return new GameLostDialogStateData(gameData, sceneControllerData, failedGoals);
        }

        private bool IsDone(GoalType type) {
            // Because None counts as done, a level with only one goal is finished by that goal
            // alone.
            return type == GoalType.None || GoalAchievedStatus(type) == GoalStatus.Achieved;
        }
    }
}
