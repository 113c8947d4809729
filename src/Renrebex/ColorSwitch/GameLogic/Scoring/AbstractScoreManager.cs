using System;

namespace Renrebex.ColorSwitch.GameLogic.Scoring
{
    /// <summary>
    /// Score and moves of the level being played. The board logic counts moves as it resolves a
    /// placement; score and power-bar UI points arrive when BoardController plays the bursts.
    /// </summary>
    public abstract class AbstractScoreManager
    {
        /// <summary>Moves left, after every change.</summary>
        public Action<int> OnMoveMade;
        /// <summary>Score and the star scores, after every change.</summary>
        public Action<int, int[]> OnScoreUpdate;
        /// <summary>Power-bar points as the logic earns them.</summary>
        public Action<int> PowerBarProgressUpdateEventHandler;
        /// <summary>Power-bar points as their bursts are shown.</summary>
        public Action<int> PowerBarProgressUiUpdateEventHandler;

        protected ScoreConfigs ScoreConfigs;
        protected PowerBarPointsConfigs PowerBarPointsConfigs;

        private int[] ScoreGoals;
        private int Moves;
        private bool MovesExtended;
        private int ScoreBeforeExtraMoves;

        public int Score { get; private set; }
        public int MovesMade { get; private set; }
        public int MovesLeft { get { return Moves - MovesMade; } }
        public bool CanMakeMove { get { return MovesLeft > 0; } }

        /// <summary>The score when the level's own moves ran out, before any bought moves.</summary>
        public int ScoreAtEnd { get { return MovesExtended ? ScoreBeforeExtraMoves : Score; } }

        public void Init(int[] scoreGoals, int moves, ScoreConfigs scoreConfigs, PowerBarPointsConfigs powerBarPointsConfigs, int level) {
            ScoreGoals = scoreGoals;
            Moves = moves;
            ScoreConfigs = scoreConfigs;
            PowerBarPointsConfigs = powerBarPointsConfigs;
            MovesExtended = false;
            Reset();
        }

        public void Reset() {
            Score = 0;
            MovesMade = 0;
            if (OnScoreUpdate != null) {
                OnScoreUpdate(Score, ScoreGoals);
            }
            if (OnMoveMade != null) {
                OnMoveMade(MovesLeft);
            }
        }

        public void AddScore(int score) {
            Score += score;
            if (OnScoreUpdate != null) {
                OnScoreUpdate(Score, ScoreGoals);
            }
        }

        public void DidMove() {
            ++MovesMade;
            if (OnMoveMade != null) {
                OnMoveMade(MovesLeft);
            }
        }

        public void AddMoves(int moves) {
            if (!MovesExtended) {
                MovesExtended = true;
                ScoreBeforeExtraMoves = Score;
            }
            Moves += moves;
            if (OnMoveMade != null) {
                OnMoveMade(MovesLeft);
            }
        }

        public void AddPowerBarPoints(int points) {
            if (PowerBarProgressUpdateEventHandler != null) {
                PowerBarProgressUpdateEventHandler(points);
            }
        }

        /// <summary>Score of one block in a burst group of the given combo round (1 for the first).</summary>
        public abstract int BurstScore(int comboRound);

        public abstract int BurstPowerBarPoints(int comboRound);

        /// <summary>Score of one block that a power-up clears.</summary>
        public abstract int ClearScore();
    }

    /// <summary>
    /// Scores from the universe's score configs: each combo round multiplies the burst score.
    /// </summary>
    public class BaseScoreManager : AbstractScoreManager
    {
        public override int BurstScore(int comboRound) {
            return ScoreConfigs.BurstScore * comboRound;
        }

        public override int BurstPowerBarPoints(int comboRound) {
            return PowerBarPointsConfigs.BurstPoints * comboRound;
        }

        public override int ClearScore() {
            return ScoreConfigs.ClearScore;
        }
    }
}
