/*
 * Drives scene 1 through its pre-game, play and dialog states, and checks UI text, saved progress,
 * lives, coins and the analytics log. The constructor sets persistent data and the current level,
 * loads scene 0 and runs enough frames to reach pre-game, then seeds GamePlayRandom. Click presses
 * a Canvas button and runs one frame, so a state change can be checked at once. StartLevel, Place
 * and RunOutOfMoves run longer to let animations settle. Active(0) reads the scene-state layer and
 * Active(1) the dialog layer.
 */
using System;
using System.IO;
using System.Linq;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.States.Dialogs;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.Logic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>The Player's scene 1 with its scene states and dialogs, on level 2 (won in three moves with its bucket's blocks).</summary>
    [Collection("Engine")]
    public class GameFlowTests : IDisposable
    {
        readonly string persistent = Path.Combine(Path.GetTempPath(), "flow-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter errors = new StringWriter();
        /// <summary>
        /// Kept so Dispose can restore it.
        /// </summary>
        readonly TextWriter consoleError = Console.Error;

        /// <summary>
        /// Resolved on every read, because the constructor clears the GameManager singleton and the
        /// scene load replaces it.
        /// </summary>
        GameManager Game { get { return GameManager.Instance; } }
        static Main M { get { return Manager<Main>.Instance; } }

        static SceneStateBehaviour Active(int layer)
        {
            return Manager<SceneStateManager>.Instance.GetActiveStateBehaviour(layer);
        }

        public GameFlowTests()
        {
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", persistent);
            Console.SetError(errors);
            Engine.Reset();
            GameManager.Instance = null;
            // Set before the scene loads, so pre-game opens on level 2.
            PlayerPrefs.SetInt("CurrentLevel", 2);
            Program.RegisterScenes();
            SceneManager.LoadScene(0);
            // The boot screen goes on to scene 1, whose first pre-game starts two frames later.
            Engine.RunFrames(112);
            // The fixed seed makes random choices during play repeat from run to run.
            GamePlayRandom.Init(3);
        }

        public void Dispose()
        {
            Console.SetError(consoleError);
            Engine.Reset();
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", null);
            if (Directory.Exists(persistent))
                Directory.Delete(persistent, true);
            // This check runs after cleanup, so an exception logged anywhere during the test fails
            // it even when every assertion passed.
            Assert.DoesNotContain("Exception", errors.ToString());
        }

        static void Click(string button)
        {
            Program.Find("Canvas/" + button).GetComponent<Button>().OnPointerClick(null);
            // The single frame lets the state machine switch before the caller reads Active.
            Engine.RunFrame();
        }

        static string Info(string panel)
        {
            return Program.Find("Canvas/" + panel + "/Info").GetComponent<Text>().text;
        }

        void StartLevel()
        {
            Click("PreGame/Start");
            // Sixty frames let the level start finish before Place asserts that play is active.
            Engine.RunFrames(60);
        }

        void Place(int row, int column)
        {
            Assert.IsType<GameSceneStateController>(Active(0));
            // PlaceBlock returns false for a rejected cell. The 90 frames let the placement
            // resolve.
            Assert.True(Game.PlaceBlock(new PositionIndex(row, column)));
            Engine.RunFrames(90);
        }

        /// <summary>Spends the moves on free cells from the top row down (a rejected cell costs no move, only its shake).</summary>
        void RunOutOfMoves()
        {
            for (int cell = 0; Game.ScoreManager.CanMakeMove; cell++)
            {
                // Cell k maps to row 3 - (k/5)%4 and column k%5. So k = 0 to 4 walk row 3, k = 5
                // to 9 walk row 2, and k = 20 wraps back to row 3.
                Game.PlaceBlock(new PositionIndex(3 - cell / 5 % 4, cell % 5));
                Engine.RunFrames(90);
            }
        }

        string[] Analytics(string eventId)
        {
            // Keeps the analytics lines whose eventId matches exactly, by looking for the quoted
            // key and value together.
            return File.ReadAllLines(Path.Combine(persistent, "analytics.jsonl")).Where(l => l.Contains("\"eventId\":\"" + eventId + "\"")).ToArray();
        }

        [Fact]
        public void PreGameStartsPlayAndAWinShowsTheStarsAndGoesOnToTheNextLevel()
        {
            Assert.IsType<PreGameSceneStateController>(Active(0));
            Assert.Equal("Level 2\nLives 5", Info("PreGame"));
            StartLevel();
            // These three placements in row 0 win level 2.
            foreach (int column in new[] { 2, 1, 2 })
                Place(0, column);

            Assert.IsType<StarAwardDialogStateController>(Active(1));
            Assert.StartsWith("Level 2 complete!\nStars 1/3\nScore 90\nLevel 3 unlocked", Info("StarAward"));
            // The level manager already points at level 3 while the star dialog is still open.
            Assert.Equal(3, M.LevelManager.CurrentLevel.DisplayLevel);
            Assert.Equal(90, MidenoSaveData.GetHighScore());
            Assert.Equal(1, MidenoSaveData.GetAllStars());
            Assert.Contains("\"p1\":\"Win\"", Analytics("finish").Single());
            Assert.Single(Analytics("move-type"));

            Click("StarAward/Continue");
            Assert.Null(Active(1));
            Assert.IsType<PreGameSceneStateController>(Active(0));
            Assert.Equal(3, Game.PlayingLevelNumber);
            // The second start event belongs to the next level, so its p3 is 3.
            Assert.Contains("\"p3\":3", Analytics("start")[1]);
        }

        [Fact]
        public void RunningOutOfMovesOffersMovesForCoinsAndBuyingThemPlaysOn()
        {
            // 150 coins pay for one +5 purchase at 100 but not for a second one. After the first
            // purchase 50 are left, so the second Buy leaves the dialog open.
            M.PurchaseHelper.GiveAdjustedCoins(150);
            StartLevel();
            RunOutOfMoves();
            Assert.IsType<GameOverDialogStateController>(Active(1));
            Assert.Equal("Out of moves!\nGoals left: CollectAll\n+5 moves for 100 coins (you have 150)", Info("GameOver"));

            Click("GameOver/Buy");
            Assert.Null(Active(1));
            Assert.Equal(50, M.PurchaseHelper.Coins);
            Assert.Equal(5, Game.ScoreManager.MovesLeft);

            RunOutOfMoves();
            Click("GameOver/Buy");
            Assert.IsType<GameOverDialogStateController>(Active(1));
            Assert.Equal(50, M.PurchaseHelper.Coins);
        }

        [Fact]
        public void GivingUpLosesALifeAndTheFailedDialogPlaysTheLevelAgain()
        {
            StartLevel();
            RunOutOfMoves();
            Click("GameOver/GiveUp");

            Assert.IsType<GameFailedDialogStateController>(Active(1));
            Assert.Equal("Level 2 failed\nGoals left: CollectAll\nLives 4", Info("GameFailed"));
            Assert.Equal(1, Game.LevelStatsData.FailCount);
            Assert.Contains("\"p1\":\"lose\"", Analytics("lost").Single());
            Assert.Contains("\"p1\":\"Lose\"", Analytics("finish").Single());

            // Retry returns to pre-game with the moves reset to the level's 8.
            Click("GameFailed/Retry");
            Assert.IsType<PreGameSceneStateController>(Active(0));
            Assert.Equal(8, Game.ScoreManager.MovesLeft);
            Assert.Contains("\"p1\":\"restart\"", Analytics("start").Last());
        }

        [Fact]
        public void QuittingBeforeAnyMoveCostsNothingAndAfterAMoveLosesALife()
        {
            StartLevel();
            // Quitting before any move costs no life, records no failure, and logs finish as Quit.
            Click("Play/Quit");
            Assert.IsType<PreGameSceneStateController>(Active(0));
            Assert.Null(Active(1));
            Assert.Equal(5, M.MainGameLogic.Lives);
            Assert.Equal(0, Game.LevelStatsData.FailCount);
            Assert.Contains("\"p1\":\"Quit\"", Analytics("finish").Single());

            StartLevel();
            Place(3, 0);
            // After one placement, quitting opens the failed dialog, costs a life and logs a lost
            // event with p1 quit.
            Click("Play/Quit");
            Assert.IsType<GameFailedDialogStateController>(Active(1));
            Assert.Equal(4, M.MainGameLogic.Lives);
            Assert.Contains("\"p1\":\"quit\"", Analytics("lost").Single());
        }

        [Fact]
        public void WithoutLivesTheLevelDoesNotStartUntilALifeComesBack()
        {
            MainGameLogic lives = M.MainGameLogic;
            // With all five lives taken, Start leaves the game in pre-game.
            lives.TakeLives(5, "test");
            Click("PreGame/Start");
            Assert.IsType<PreGameSceneStateController>(Active(0));

            long start = long.Parse(PlayerPrefs.GetString("LivesRefillStart"));
            // Moving the refill start back by two periods plus 5 seconds makes the Lives read
            // credit two lives. It moves the start forward by exactly those two periods, from
            // start - 2P - 5 to start - 5, so the 5 leftover seconds still count toward the next
            // life.
            PlayerPrefs.SetString("LivesRefillStart", (start - 2 * MainGameLogic.LifeRefillSeconds - 5).ToString());
            Assert.Equal(2, lives.Lives);
            Assert.Equal(start - 5, long.Parse(PlayerPrefs.GetString("LivesRefillStart")));
            Click("PreGame/Start");
            Assert.IsType<GameSceneStateController>(Active(0));
        }
    }
}
