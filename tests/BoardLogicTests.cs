/*
 * Tests that drive the board logic without a scene. Start turns a compact '/'-separated board into
 * level JSON, seeds the gameplay random generator and builds fresh score, power-up and logic
 * objects, then resolves the level's initial trash. Place and Pop produce board events, and those
 * events are run through Show, which checks that event times never go backwards and adds the
 * burst, clear and button scores. Of, Cells and Moves filter the events by type and turn positions
 * into strings that can be compared. Start must run before Place or Pop, because both use the
 * fields that Start sets.
 */
using System.Collections.Generic;
using System.Linq;
using Renrebex.ColorSwitch;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Renrebex.ColorSwitch.GameLogic.Managers;
using Renrebex.ColorSwitch.GameLogic.Scoring;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit does not run tests in the same named collection in parallel, so these tests and the
    /// view tests never overlap on the static random generator or engine state.
    /// </summary>
    [Collection("Engine")]
    public class BoardLogicTests
    {
        private readonly CSUniverseData Universe = new CSUniverseData();
        /// <summary>
        /// Reassigned on every Start call, so a test that calls Start twice continues on the second
        /// board only.
        /// </summary>
        private CoreBoardLogic Logic;
        private BaseScoreManager Score;
        private PowerUpManager PowerUps;

        /// <summary>
        /// Turns "Rx./..." into the JSON array ["Rx.","..."]. The first segment is the top row, so
        /// the last segment becomes row 0, the bottom row that Place addresses.
        /// </summary>
        private static string Rows(string rows) {
            return "[\"" + string.Join("\",\"", rows.Split('/')) + "\"]";
        }

        /// <summary>A level whose layers' rows are given top row first, separated by '/'.</summary>
        private BoardEvents Start(string board, string goals = "\"Star1\"", string trash = "", string under = null, string glass = null, int powerBar = 0, int moves = 5) {
            // Every level gets star thresholds of 30, 60 and 90, the colors Red and Blue, and one
            // use each of BlockRemover and ColorRemover. The Under and Glass layers are written
            // only when given. The trash argument is the body of a JSON object, such as
            // "\"Blue\":1".
            var json = "{\"Moves\":" + moves + ",\"Goals\":[" + goals + "],\"ScoreGoalsStar\":[30,60,90],\"PowerBarPoints\":" + powerBar
                + ",\"GoodChance\":100,\"Background\":\"A\",\"Colors\":[\"Red\",\"Blue\"],\"Trash\":{" + trash + "},"
                + "\"PowerUps\":{\"BlockRemover\":1,\"ColorRemover\":1},\"Board\":" + Rows(board)
                + (under == null ? "" : ",\"Under\":" + Rows(under)) + (glass == null ? "" : ",\"Glass\":" + Rows(glass)) + "}";
            return Start(CSLevelData.FromJson("test", json));
        }

        private BoardEvents Start(CSLevelData level) {
            // The fixed seed makes any random choice made during the run repeat from one run to
            // the next.
            GamePlayRandom.Init(7);
            Score = new BaseScoreManager();
            PowerUps = new PowerUpManager();
            // Subscribed before anything scores. Without it, points added in Show would never
            // reach the power bar, and the power-bar tests could not fill it.
            Score.PowerBarProgressUpdateEventHandler += PowerUps.OnPowerBarProgressUpdateCallback;
            Score.Init(level.ScoreGoalsStar, level.Moves, Universe.ScoreConfigs, Universe.PowerBarPointsConfigs, 1);
            PowerUps.Init(level);
            Logic = new CoreBoardLogic();
            Logic.Init(level, new TrashManager(level), new BucketManager(), Universe, Score, PowerUps);
            // The initial trash events pass through Show, so any score they carry is counted
            // before the first move.
            return Show(Logic.ApplyAndResolveInitialTrash());
        }

        private BoardEvents Place(ColorType color, int row, int column, PowerUpType powerUp = PowerUpType.None) {
            // The bucket holds a single Color block of the given color, so each call places
            // exactly one block.
            var bucket = new BucketData(new GameBlockData(BlockType.Color, null, 0, 0, color));
            return Show(Logic.PlaceAndResolveBoard(bucket, new PositionIndex(row, column), powerUp, CreateType.Place));
        }

        /// <summary>Adds the score as BoardController does when it plays the events.</summary>
        private BoardEvents Show(BoardEvents events) {
            var time = 0f;
            foreach (var e in events.Events) {
                // Fails the test if any event is timed earlier than the one before it.
                Assert.True(e.EventTime >= time);
                time = e.EventTime;
                if (e is BurstEventData burst) Score.AddScore(burst.Score);
                if (e is ClearBlockEventData clear) Score.AddScore(clear.Score);
                // CreateEventData is also a MoveEventData, so created blocks are excluded. Only a
                // real move whose destination row is below 0, meaning it fell off the bottom,
                // earns the button score.
                if (e is MoveEventData move && !(e is CreateEventData) && move.Destination.Row < 0) Score.AddScore(Universe.ScoreConfigs.ButtonScore);
            }
            return events;
        }

        private CreateEventData Pop(BoosterType booster) {
            var boosters = new GameBoardBoosterManager();
            // Red is the only color passed in. The test then expects exactly one created block;
            // Single throws if there are none or several.
            boosters.Init(Logic, new[] { ColorType.Red }, null);
            boosters.AddEnabledGameBooster(booster);
            return Of<CreateEventData>(Show(boosters.ResolveBoosters())).Single();
        }

        private static List<T> Of<T>(BoardEvents events) where T : BoardEventData {
            return events.Events.OfType<T>().ToList();
        }

        private static string Cells(IEnumerable<IndexEventData> events) {
            // Sorted as strings, so the order of the events does not matter. This works because
            // every board here has fewer than ten rows and columns.
            return string.Join(" ", events.Select(e => e.Index.Row + "," + e.Index.Column).OrderBy(s => s));
        }

        private static string Moves(IEnumerable<MoveEventData> events) {
            // Unlike Cells, this keeps the order of the events, so it also checks the order in
            // which the moves happen.
            return string.Join(" ", events.Select(e => e.Source.Row + "," + e.Source.Column + ">" + e.Destination.Row + "," + e.Destination.Column));
        }

        [Fact]
        public void TheShippedCollectLevelIsWonWithTheBucketsBlocks() {
            var level = CSLevelData.LoadLevels()[1];
            Assert.Equal(6, Of<CreateEventData>(Start(level)).Count(e => e.CreateType == CreateType.Pop));
            var bucket = new BucketManager();
            // The bucket draws from the level's predefined bucket, so the three placements below
            // use known blocks.
            bucket.Init(level, level.Colors, new ColorGradingManager(level, Logic, null), level.BlockData.GetPredefinedBucket, 0);
            Assert.Equal(6, Logic.GoalManager.GoalValue(GoalType.CollectAll));

            foreach (var column in new[] { 2, 1, 2 }) {
                // Draws the next bucket before each placement, passing the current moves left.
                bucket.ShuffleBucket(Score.MovesLeft, null, false);
                Show(Logic.PlaceAndResolveBoard(bucket.BucketData, new PositionIndex(0, column), PowerUpType.None, CreateType.Bucket));
            }

            Assert.Equal(0, Logic.GoalManager.GoalValue(GoalType.CollectAll));
            Assert.Equal(GoalStatus.Achieved, Logic.GoalManager.GoalAchievedStatus(GoalType.CollectAll));
            Assert.True(Logic.GoalManager.AreAllGoalsAchieved);
            Assert.Equal(5, Score.MovesLeft);
            Assert.Equal(90, Score.Score);
        }

        [Fact]
        public void OffBoardHolesTakenCellsAndGlassAreRejectedWithoutAMove() {
            // The x in the top row is a hole at (1,1). The glass sits at (1,2), because "..#" is
            // the top row.
            Start("Rx./...", glass: "..#/...");
            var offBoard = Of<RejectEventData>(Place(ColorType.Red, 5, 0)).Single();
            Assert.Equal(PlaceInfo.NotInBounds, offBoard.PlaceInfo);
            Assert.Equal(PlaceInfo.NotInBounds, Of<RejectEventData>(Place(ColorType.Red, 1, 1)).Single().PlaceInfo);
            var taken = Of<RejectEventData>(Place(ColorType.Blue, 1, 0)).Single();
            Assert.Equal(PlaceInfo.RejectedByBlock, taken.PlaceInfo);
            Assert.Equal(ColorType.Red, taken.BlockData.ColorType);
            // A placement on glass is rejected by the glass block itself, not treated as out of
            // bounds.
            Assert.Equal(BlockType.Glass, Of<RejectEventData>(Place(ColorType.Blue, 1, 2)).Single().BlockData.BlockType);
            // None of the four rejected placements used a move.
            Assert.Equal(5, Score.MovesLeft);

            // Cast throws on any event that is not a create, so this also checks that the
            // placement produced nothing but the new block.
            var placed = Place(ColorType.Blue, 0, 0).Events.Cast<CreateEventData>().Single();
            Assert.Equal(CreateType.Place, placed.CreateType);
            Assert.Equal(4, Score.MovesLeft);
        }

        [Fact]
        public void AGroupWithThreeInARowBurstsWholeAndRainbowJoinsIt() {
            // The bottom row is R W . B and the top row is R . . . . Blue at (1,3) only pairs with
            // the B below it, so nothing bursts.
            Start("R.../RW.B");
            Assert.Empty(Of<BurstEventData>(Place(ColorType.Blue, 1, 3)));

            var bursts = Of<BurstEventData>(Place(ColorType.Red, 0, 2));
            // Red at (0,2) makes R-Rainbow-R along the bottom row, and the R at (1,0) joins that
            // group. The blue pair at column 3 stays.
            Assert.Equal("0,0 0,1 0,2 1,0", Cells(bursts));
            Assert.Equal(ColorType.Rainbow, bursts.Single(b => b.Index.Column == 1 && b.Index.Row == 0).ColorType);
            Assert.Equal(40, Score.Score);
            Assert.Equal(40, Logic.GoalManager.GoalValue(GoalType.Star1));
            // 30 is the first value of ScoreGoalsStar, so the 40 points scored reach it.
            Assert.Equal(30, Logic.GoalManager.GoalAchivedConditionValue(GoalType.Star1));
            Assert.Equal(GoalStatus.Achieved, Logic.GoalManager.GoalAchievedStatus(GoalType.Star1));
            Assert.True(Logic.GoalManager.IsScoreGoalAchived);
        }

        [Fact]
        public void BlocksFallDownTheirColumnAndTheTrashDropsInFromAbove() {
            // Column 3 has no emptied cell, so its block stays above the gap.
            Start("B.../Y..Y/RR..", trash: "\"Blue\":1");
            var events = Place(ColorType.Red, 0, 2);
            Assert.Equal("0,0 0,1 0,2", Cells(Of<BurstEventData>(events)));
            // In column 0, the Y drops from (1,0) to (0,0) and the B drops from (2,0) to (1,0).
            Assert.Equal("1,0>0,0 2,0>1,0", Moves(Of<MoveEventData>(events).Where(e => !(e is CreateEventData))));
            var trash = Of<CreateEventData>(events).Where(e => e.CreateType == CreateType.Trash).ToList();
            // Trash enters from row 3, just above the three-row board, and fills the topmost empty
            // cell of each column that lost a block.
            Assert.Equal("3,0>2,0 3,1>0,1 3,2>0,2", Moves(trash));
            Assert.All(trash, e => Assert.Equal(ColorType.Blue, e.BlockData.ColorType));
            Assert.True(trash[0].EventTime > Of<BurstEventData>(events)[0].EventTime);
        }

        [Fact]
        public void WhatFallsIntoAMatchBurstsAsACombo() {
            // Yellow at (1,2) completes Y Y Y in row 1, plus the Y below it at (0,2). After the
            // four burst, the R from (2,2) falls to (0,2) and completes R R R in the bottom row.
            Start("YBR../BY.YR/RRYBB");
            var bursts = Of<BurstEventData>(Place(ColorType.Yellow, 1, 2));
            Assert.Equal("0,2 1,1 1,2 1,3", Cells(bursts.Where(b => b.BurstType == BurstType.None)));
            var combo = bursts.Where(b => b.IsBurstType(BurstType.ComboBurst)).ToList();
            Assert.Equal("0,0 0,1 0,2", Cells(combo));
            // The three combo blocks give 3 × 20 = 60 points. The 100 in total leaves 40 for the
            // first burst.
            Assert.All(combo, b => Assert.Equal(20, b.Score));
            Assert.Equal(100, Score.Score);
        }

        [Fact]
        public void TheBombClearsAroundTheCellAndUndertilesLosePower() {
            // The undertile at (0,0) has power 2, so the Gems goal starts at 2.
            Start("YRB/RBY/YRB", goals: "\"Gems\"", under: ".../.../2..");
            // Row 3 is off this three-row board, so even a power-up placement there is rejected.
            Assert.Single(Of<RejectEventData>(Place(ColorType.Red, 3, 0, PowerUpType.BlockRemover)));
            Assert.Equal(2, Logic.GoalManager.GoalValue(GoalType.Gems));

            var events = Place(ColorType.Red, 0, 0, PowerUpType.BlockRemover);
            Assert.Equal(0, Of<BombEventData>(events).Single().Index.Row);
            // Around the corner cell (0,0), only the 2×2 block of cells inside the board is
            // cleared.
            Assert.Equal("0,0 0,1 1,0 1,1", Cells(Of<ClearBlockEventData>(events)));
            Assert.Equal(2, Of<UndertileBurstEventData>(events).Single().UndertilePower);
            Assert.Equal(1, Logic.GoalManager.GoalValue(GoalType.Gems));
            Assert.Equal(40, Score.Score);
            // The power-up cleared blocks without using a move.
            Assert.Equal(5, Score.MovesLeft);
        }

        [Fact]
        public void TheColorRemoverClearsEveryBlockOfTheTappedColour() {
            Start("B.R./RBRW");
            // Tapping (0,3), which holds the rainbow, is rejected.
            Assert.Single(Of<RejectEventData>(Place(ColorType.Red, 0, 3, PowerUpType.ColorRemover)));
            var clears = Of<ClearBlockEventData>(Place(ColorType.Red, 0, 0, PowerUpType.ColorRemover));
            // Every red block is cleared: the two in the bottom row and the one above at (1,2).
            // The rainbow at (0,3) is untouched.
            Assert.Equal("0,0 0,2 1,2", Cells(clears));
            Assert.All(clears, c => Assert.True(c.ColorRemover && c.ClearBlock));
        }

        [Fact]
        public void AFullPowerBarTurnsABlockIntoARainbow() {
            Start("RR.B", powerBar: 3);
            var events = Place(ColorType.Red, 0, 2);
            var rainbow = Of<CreateEventData>(events).Single(e => e.CreateType == CreateType.PowerBar);
            // The rainbow replaces the blue block left at (0,3) after R R R bursts.
            Assert.Equal("0,3", rainbow.Destination.Row + "," + rainbow.Destination.Column);
            Assert.Equal(ColorType.Rainbow, rainbow.BlockData.ColorType);
            Assert.Equal(0, PowerUps.PowerBarProgress);

            // Each full bar gives its rainbow once the board rests, and the rainbows burst with the
            // next move's matches, so the move adds no points past them.
            Start("R.R/BRR/R..", powerBar: 2, moves: 9);
            events = Place(ColorType.Red, 0, 2);
            var rainbows = Of<CreateEventData>(events).Where(e => e.CreateType == CreateType.PowerBar).ToList();
            Assert.Equal(2, rainbows.Count);
            // No burst is timed at or after the first rainbow, so the rainbows stay on the board
            // through this move.
            Assert.DoesNotContain(Of<BurstEventData>(events), b => b.EventTime >= rainbows[0].EventTime);
            Assert.False(PowerUps.IsPowerBarFull);
            Assert.Contains(Of<BurstEventData>(Place(ColorType.Blue, 0, 1)), b => b.ColorType == ColorType.Rainbow);
        }

        [Fact]
        public void BoostersPopOntoTheBoardAndBurstTheirShape() {
            Start(".../.../R..", moves: 9);
            var rainbow = Pop(BoosterType.RainbowBlock);
            Assert.Equal(CreateType.BoosterPop, rainbow.CreateType);
            Assert.Equal(ColorType.Rainbow, rainbow.BlockData.ColorType);

            Start("R...", moves: 9);
            // Only one row is left, where the line block must act.
            var line = Pop(BoosterType.TwoDirectionalRemover);
            Assert.Contains(line.BlockData.BlockType, new[] { BlockType.LineHorizontal, BlockType.LineVertical });
            Place(ColorType.Blue, 0, 1);
            Place(ColorType.Blue, 0, 2);
            // Filling the row with blue bursts all four cells, including the red at (0,0).
            Assert.Equal("0,0 0,1 0,2 0,3", Cells(Of<BurstEventData>(Place(ColorType.Blue, 0, 3))));

            Start(".../.../R..", moves: 9);
            var cross = Pop(BoosterType.CrossRemover);
            Assert.Equal(BlockType.Star, cross.BlockData.BlockType);
            Place(ColorType.Blue, 1, 0);
            Place(ColorType.Blue, 2, 0);
            Place(ColorType.Red, 0, 1);
            var blast = Of<BurstEventData>(Place(ColorType.Red, 0, 2));
            // The blast reaches along row 0 and up column 0. The two blue cells above are the ones
            // marked VerticalCombo.
            Assert.Equal("0,0 0,1 0,2 1,0 2,0", Cells(blast));
            Assert.Equal(2, blast.Count(b => b.IsBurstType(BurstType.VerticalCombo)));
        }

        [Fact]
        public void ButtonsFallOffTheBottomAndUnmetGoalsFailWhenTheMovesRunOut() {
            // Gems starts at 3 because the two undertiles have powers 1 and 2. The b at (1,2) is
            // the single button.
            Start("..b/RR.", goals: "\"Gems\",\"Buttons\"", under: ".../1.2", moves: 2);
            Assert.Equal(3, Logic.GoalManager.GoalValue(GoalType.Gems));
            Assert.Equal(1, Logic.GoalManager.GoalValue(GoalType.Buttons));

            // The bottom row R R R bursts. Each burst takes one power from the undertile below it,
            // so Gems goes from 3 to 1. The button falls to (0,2) and then off the board to row
            // -1.
            var events = Place(ColorType.Red, 0, 2);
            Assert.Contains("0,2>-1,2", Moves(Of<MoveEventData>(events)));
            Assert.Equal(0, Logic.GoalManager.GoalValue(GoalType.Buttons));
            Assert.Equal(GoalStatus.Achieved, Logic.GoalManager.GoalAchievedStatus(GoalType.Buttons));
            Assert.Equal(1, Logic.GoalManager.GoalValue(GoalType.Gems));
            Assert.Equal(GoalStatus.NONE, Logic.GoalManager.GoalAchievedStatus(GoalType.Gems));
            Assert.Equal(80, Score.Score);

            // This uses the second and last move, so no move is left and the unmet Gems goal turns
            // from NONE to Failed.
            Place(ColorType.Blue, 0, 0);
            Assert.False(Score.CanMakeMove);
            Assert.Equal(GoalStatus.Failed, Logic.GoalManager.GoalAchievedStatus(GoalType.Gems));
            Assert.False(Logic.GoalManager.AreAllGoalsAchieved);
            Assert.Equal(new[] { GoalType.Gems }, Logic.GoalManager.GetGameLostStateData(null, null).FailedGoals);
            Assert.Equal(3, Logic.GoalManager.GetGoalStats(GoalType.Gems).First);
            Assert.False(Logic.GoalManager.IsNonSaveableGameOver);

            // A new board of one row whose two cells are both already taken.
            Start("RB");
            Assert.True(Logic.GoalManager.IsNonSaveableGameOver);
        }

    }
}
