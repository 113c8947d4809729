/*
 * End-to-end tests of the game scene. The constructor points persistent data at a new temporary
 * folder and captures Console.Error. It then resets the engine and the static GameManager,
 * registers and loads scene 0, presses the start button and runs frames until the tutorial
 * appears. xUnit builds a new instance for each test, so every test starts from this same setup.
 * Dispose undoes that setup and fails the test if the captured error output contains "Exception".
 * Tests read HUD text by path through UI and TextOf, and call the UI controllers and the
 * GameManager directly.
 */
using System;
using System.IO;
using System.Reflection;
using Bradalia.Raven;
using Raven2dColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Block.Controllers;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.ColorSwitch.UI;
using Renrebex.Logic;
using Renrebex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Scene 1 as the Player builds it, entered through the boot screen, with level 1 started and run until its blocks are on
    /// the board and the tutorial shows; an engine exception fails the test.
    /// </summary>
    [Collection("Engine")]
    public class BoardViewTests : IDisposable
    {
        /// <summary>
        /// Collects everything written to Console.Error during setup and the test. Dispose searches
        /// it for exceptions.
        /// </summary>
        private readonly StringWriter Errors = new StringWriter();
        /// <summary>
        /// The console's own error writer, kept so that Dispose can put it back.
        /// </summary>
        private readonly TextWriter ConsoleError = Console.Error;
        /// <summary>
        /// A fresh GUID per instance, so two tests never share saved data.
        /// </summary>
        private readonly string Persistent = Path.Combine(Path.GetTempPath(), "view-" + Guid.NewGuid().ToString("N"));

        public BoardViewTests() {
            // Set before the scene loads, so the game does not use a folder left over from another
            // test.
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Persistent);
            Console.SetError(Errors);
            Engine.Reset();
            // Clears the static instance left by an earlier test, so the newly loaded scene sets
            // up its own.
            GameManager.Instance = null;
            Program.RegisterScenes();
            SceneManager.LoadScene(0);
            // Runs a fixed number of frames on the boot screen before the start button is pressed.
            Engine.RunFrames(112);
            Program.Find("Canvas/PreGame/Start").GetComponent<Button>().onClick.Invoke();
            // Capped at 600 frames, so a tutorial that never shows ends the wait and the test's
            // checks fail instead of hanging.
            for (var frame = 0; frame < 600 && !Program.Find("Canvas/Play/Tutorial").gameObject.activeSelf; frame++) {
                Engine.RunFrame();
            }
        }

        public void Dispose() {
            // Console.Error is restored first and the exception check comes last, so the engine is
            // reset and the folder deleted even when that check fails.
            Console.SetError(ConsoleError);
            Engine.Reset();
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", null);
            if (Directory.Exists(Persistent)) Directory.Delete(Persistent, true);
            Assert.DoesNotContain("Exception", Errors.ToString());
        }

        /// <summary>The HUD's object at path below Game/UI, as the Player's scene 1 holds it.</summary>
        private static Transform UI(string path) { return Program.Find("Game/UI/" + path); }

        /// <summary>
        /// Throws if the object has no Text component, so a wrong path fails the test.
        /// </summary>
        private static string TextOf(string path) { return UI(path).GetComponent<Text>().text; }

        [Fact]
        public void TheGoalsPanelShowsGameModeUiDataThroughItsGoalControllers() {
            // Before the goals are set, the header is the singular "Goal".
            Assert.Equal("Goal", TextOf("Top/Goals/Header"));
            Assert.Equal("Level 1", TextOf("Top/Level"));
            var data = GameUiController.Instance.TopPanelController.GameModeUIController.GameModeUiData;
            data.UpdateGameMode(GoalType.CollectAll, GoalType.Star1);
            data.SetGoalValue(GoalType.CollectAll, 12);
            data.SetGoalValue(GoalType.Star1, 1500);
            data.UpdateReset(true);
            Engine.RunFrame();
            Assert.Equal("Goals", TextOf("Top/Goals/Header"));
            Assert.Equal("12", TextOf("Top/Goals/Goal1/Count"));
            Assert.Equal("Clear <color=#fffc18>12</color> blocks", TextOf("Top/Goals/Goal1/Description"));
            // 1500 is shown with a hair space as the thousands separator.
            Assert.Equal("1\u200A500", TextOf("Top/Goals/Goal2/Count"));
            Assert.False(UI("Top/Goals/Goal1/Progress").gameObject.activeSelf);
            Assert.True(UI("Top/Goals/Goal2/Progress").gameObject.activeSelf);

            data.UpdateGoalValue(GoalType.CollectAll, 9);
            data.UpdateGoal2Achieved(GoalStatus.Achieved);
            Engine.RunFrame();
            // After one frame the count shows 11, not yet the 9 it was given.
            Assert.Equal("11", TextOf("Top/Goals/Goal1/Count"));
            Assert.Equal("GoalReachedIcon_UI_TEX", UI("Top/Goals/Goal2/Mark").GetComponent<AtlasImage>().SpriteName);
            // Goal 2 is Achieved and shows the reached mark, while Goal 1 has no sprite.
            Assert.Null(UI("Top/Goals/Goal1/Mark").GetComponent<AtlasImage>().SpriteName);
        }

        [Fact]
        public void TheBottomPanelShowsBottomPanelDataAndThePowerUpHint() {
            var panel = GameUiController.Instance.BottomPanelController;
            Assert.Equal("[Y]", TextOf("Bottom/Bucket/Next"));
            Assert.Equal("1", TextOf("Bottom/BombSlot/Bomb/Uses"));
            var powerUps = GameManager.Instance.PowerUpManager;
            // The callback takes an amount to add: 4 now, then 6 more to reach 10 out of 10.
            powerUps.OnPowerBarProgressUiUpdateCallback(4);
            panel.UpdateBucketBlock(new BucketData(new GameBlockData(BlockType.Color, null, 0, 0, ColorType.Blue)));
            panel.UpdateView();
            Engine.RunFrame();
            Assert.Equal("4/10", TextOf("Bottom/PowerBar/Bar/Value"));
            Assert.Equal("[B]", TextOf("Bottom/Bucket/Next"));
            // An exact fill shows full, then the drained bar shows nothing carried past it.
            powerUps.OnPowerBarProgressUiUpdateCallback(6);
            Engine.RunFrame();
            Assert.Equal("10/10", TextOf("Bottom/PowerBar/Bar/Value"));
            // The drain shows 0 at once, and the next frame keeps it at 0.
            PowerBarUiController.Instance.PlayPowerBarDrainAnimation();
            Assert.Equal("0/10", TextOf("Bottom/PowerBar/Bar/Value"));
            Engine.RunFrame();
            Assert.Equal("0/10", TextOf("Bottom/PowerBar/Bar/Value"));
            // A burst that crosses the full bar carries its rest past the drain.
            powerUps.OnPowerBarProgressUiUpdateCallback(9);
            // 9 + 2 = 11 passes the bar's 10. The drain then shows the 1 that is left over.
            powerUps.OnPowerBarProgressUiUpdateCallback(2);
            PowerBarUiController.Instance.PlayPowerBarDrainAnimation();
            Assert.Equal("1/10", TextOf("Bottom/PowerBar/Bar/Value"));
            // From then on the bar shows the data as it changes.
            powerUps.OnPowerBarProgressUiUpdateCallback(3);
            Engine.RunFrame();
            Assert.Equal("4/10", TextOf("Bottom/PowerBar/Bar/Value"));

            var button = UI("Bottom/ColorRemoverSlot/ColorRemover");
            // The first click moves the button into the hint slot, turns hover off and activates
            // the Color Remover. The second click undoes all three.
            button.GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Tap a block to remove every block of its colour", TextOf("Bottom/Hint/Text"));
            Assert.Equal(UI("Bottom/Hint/ColorRemoverSlot"), button.parent);
            Assert.False(GameUiController.Instance.HoverBlockController.IsHoverEnabled);
            Assert.Equal(PowerUpType.ColorRemover, GameManager.Instance.PowerUpManager.GetActivatedPowerUp());
            button.GetComponent<Button>().onClick.Invoke();
            Assert.True(GameUiController.Instance.HoverBlockController.IsHoverEnabled);
            Assert.Equal(UI("Bottom/ColorRemoverSlot"), button.parent);
        }

        [Fact]
        public void TheTutorialHintsTheBucketBlocksGoodChanceUntilABlockIsPlaced() {
            var board = GameManager.Instance.Board;
            // These three cells hint because the tutorial's bucket block would burst them. The
            // check on (0,0) confirms that other cells do not hint.
            var bursting = new[] { new PositionIndex(1, 1), new PositionIndex(1, 3), new PositionIndex(0, 2) };
            foreach (var position in bursting) {
                Assert.True(board.GetBlockController(position, BoardLayer.Board).IsBlockHinting);
            }
            Assert.False(board.GetBlockController(new PositionIndex(0, 0), BoardLayer.Board).IsBlockHinting);
            Assert.True(UI("Bottom/Bucket/BucketHintSequence").GetComponent<RavenSequence>().Playing);

            // Any placement, here at (2,3), ends the hints.
            Assert.True(GameManager.Instance.PlaceBlock(new PositionIndex(2, 3)));
            foreach (var position in bursting) {
                Assert.False(board.GetBlockController(position, BoardLayer.Board).IsBlockHinting);
            }
        }

        [Fact]
        public void APlacementsEventsEmptyTheQueueAndLeaveTheViewLikeTheLogic() {
            var game = GameManager.Instance;
            // The seed is set before the placement, so the random outcome of its events repeats
            // from one run to the next.
            GamePlayRandom.Init(3);
            // Maps tile (1,2) to screen pixels. The world offset from the camera is divided by the
            // orthographic half-width (orthographicSize × aspect) or half-height
            // (orthographicSize) to get a value from -1 to 1, then shifted by 1 and scaled by half
            // the screen size. The camera's centre maps to (width/2, height/2).
            var world = game.Board.transform.TransformPoint(game.Board.TilePosition(1, 2, true));
            var camera = game.GameCamera;
            world -= camera.transform.position;
            var touch = new PointerEventData(null) { position = new Vector2((world.x / (camera.orthographicSize * camera.aspect) + 1) * Screen.width / 2,
                (world.y / camera.orthographicSize + 1) * Screen.height / 2) };
            // The pointer goes down and up on the same point, which the UI treats as a tap that
            // places the block.
            GameUiController.Instance.OnPointerDown(touch);
            GameUiController.Instance.OnPointerUp(touch);
            Assert.True(game.Board.AnimationInProgress);
            // The moves counter drops as soon as the tap places the block, before any animation
            // has played.
            Assert.Equal("19", TextOf("Top/Moves"));
            // Blank sequences end a frame after the last event: checked once none is left on the board.
            for (var frame = 0; frame < 600 && (game.Board.AnimationInProgress || game.Board.GetComponentsInChildren<RavenSequenceHolder>().Length > 0); frame++) {
                Engine.RunFrame();
            }

            Assert.False(game.Board.AnimationInProgress);
            Assert.IsType<GameSceneStateController>(Manager<SceneStateManager>.Instance.GetActiveStateBehaviour(0));
            Assert.NotEqual("0", TextOf("Top/Score"));
            // Reads the logic's private Blocks array by reflection, so the view can be compared
            // cell by cell with the logic's result.
            var logic = (GameBlockData[,])typeof(CoreBoardLogic).GetField("Blocks", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.BoardLogic);
            var views = game.Board.GetAllBlockControllers();
            var shown = 0;
            for (var row = 0; row < logic.GetLength(0); row++) {
                for (var column = 0; column < logic.GetLength(1); column++) {
                    var view = views[row][column][(int)BoardLayer.Board];
                    Assert.Equal(logic[row, column] == null, view == null);
                    if (view == null) continue;
                    shown++;
                    Assert.Equal(new PositionIndex(row, column), view.LastPositionIndex);
                    Assert.Equal(logic[row, column].ColorType, view.Data.ColorType);
                    Assert.True((view.transform.position - game.Board.TilePosition(row, column, false)).magnitude < 1e-4f);
                }
            }
            // The total count of block controllers matches the cells shown, so no stray block
            // object stays under the board.
            Assert.Equal(shown, game.Board.GetComponentsInChildren<AbstractBlockController>().Length);
        }

        [Fact]
        public void ABlockBurstingUnderAPowerBarFlyInBurstsTheIncomingRainbowInItsPlace() {
            var board = GameManager.Instance.Board;
            var index = new PositionIndex(0, 0);
            var target = board.GetBlockController(index, BoardLayer.Board);
            var events = new BoardEvents();
            // Hand-built events: a power-bar rainbow flies into (0,0), and a rainbow burst at the
            // same cell follows it.
            events.Events.Add(new CreateEventData { CreateType = CreateType.PowerBar, Destination = index,
                BlockData = new GameBlockData(BlockType.Color, index, 0, 0, ColorType.Rainbow) });
            events.Events.Add(new BurstEventData { Index = index, BlockType = BlockType.Color, ColorType = ColorType.Rainbow, Duration = 0.1f });
            board.HandleBoardEvents(events);
            Engine.RunFrame();
            // After one frame the old block no longer holds an incoming block, and the cell shows
            // the rainbow.
            Assert.Null(target.FlyInComingBlock);
            Assert.Equal(ColorType.Rainbow, board.GetBlockController(index, BoardLayer.Board).Data.ColorType);
        }

        [Fact]
        public void QuittingWhileAPlacementPlaysCountsOnlyThatMove() {
            Assert.True(GameManager.Instance.PlaceBlock(new PositionIndex(2, 3)));
            Assert.True(GameManager.Instance.Board.AnimationInProgress);
            // Quit is pressed while the placement's animation is still running.
            Program.Find("Canvas/Play/Quit").GetComponent<Button>().onClick.Invoke();
            Engine.RunFrame();
            // Only the one placement is counted, so the moves counter shows 19.
            Assert.Equal("19", TextOf("Top/Moves"));
        }
    }
}
