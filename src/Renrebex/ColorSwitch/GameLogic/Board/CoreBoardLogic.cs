using System;
using System.Collections.Generic;
using System.Linq;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Renrebex.ColorSwitch.GameLogic.Managers;
using Renrebex.ColorSwitch.GameLogic.Scoring;

namespace Renrebex.ColorSwitch.GameLogic.Board
{
    /// <summary>
    /// The board's rules. A placement or power-up changes the board at once and returns what
    /// happened as timed events for BoardController to play. A connected group of one colour
    /// (rainbow joins every colour) bursts when it holds three in a row; undertiles under bursts
    /// lose one power; in a column with emptied cells the blocks fall to the bottom and per
    /// emptied cell the trash table may drop one in from above the board; a button on its
    /// column's lowest cell falls off; this repeats while anything matches (combo rounds).
    /// Placed blocks stay on their cell until a cell below them empties.
    /// </summary>
    public class CoreBoardLogic
    {
        private static readonly PositionIndex[] Directions = {
            new PositionIndex(0, -1), new PositionIndex(1, 0), new PositionIndex(0, 1), new PositionIndex(-1, 0)
        };

        private CSLevelData Level;
        private TrashManager TrashManager;
        private AbstractScoreManager ScoreManager;
        private PowerUpManager PowerUpManager;
        private BlockTimingConfigs Timing;

        private GameBlockData[,] Blocks;
        private GameBlockData[,] Undertiles;
        private bool[,] Glass;
        private bool[,] Holes;
        /// <summary>The level's own blocks, which a CollectAll goal asks to burst.</summary>
        private HashSet<GameBlockData> CollectTargets;

        private BoardEvents Events;
        private float Time;

        public GoalManager GoalManager { get; private set; }

        public int CollectTargetsLeft { get { return CollectTargets.Count; } }
        public int UndertilePowerLeft { get { return Cells().Sum(p => At(Undertiles, p) == null ? 0 : At(Undertiles, p).Power); } }
        public int ButtonsLeft { get { return Cells().Count(p => Is(p, BlockType.Button)); } }
        public bool HasFreeCell { get { return Cells().Any(IsFree); } }

        public void Init(CSLevelData levelData, TrashManager trashManager, BucketManager bucketManager, CSUniverseData universe, AbstractScoreManager scoreManager, PowerUpManager powerUpManager) {
            Level = levelData;
            TrashManager = trashManager;
            ScoreManager = scoreManager;
            PowerUpManager = powerUpManager;
            Timing = universe.BlockTimingConfigs;
            Blocks = new GameBlockData[Level.Rows, Level.Columns];
            Undertiles = new GameBlockData[Level.Rows, Level.Columns];
            Glass = new bool[Level.Rows, Level.Columns];
            Holes = new bool[Level.Rows, Level.Columns];
            CollectTargets = new HashSet<GameBlockData>();
            foreach (var entry in Level.BlockData.Blocks) {
                var block = new GameBlockData(entry.BlockData);
                if (block.BlockType == BlockType.Hole || block.BlockType == BlockType.Void) {
                    Holes[block.Index.Row, block.Index.Column] = true;
                    continue;
                }
                Blocks[block.Index.Row, block.Index.Column] = block;
                if (block.BlockType == BlockType.Color && Level.HasGoal(GoalType.CollectAll)) {
                    CollectTargets.Add(block);
                }
            }
            foreach (var entry in Level.BlockData.UndertileLayer) {
                Undertiles[entry.Index.Row, entry.Index.Column] = new GameBlockData(entry.BlockData);
            }
            foreach (var entry in Level.BlockData.GlassLayer) {
                Glass[entry.Index.Row, entry.Index.Column] = true;
            }
            GoalManager = new GoalManager(Level, this, scoreManager);
        }

        /// <summary>
        /// Draws the level's '?' blocks from the trash table (again, up to ten times, while the
        /// draw would burst), pops every block onto the board and resolves what matches.
        /// </summary>
        public BoardEvents ApplyAndResolveInitialTrash() {
            Begin();
            foreach (var p in Cells()) {
                var block = At(Blocks, p);
                for (var i = 0; i < 10 && block != null && block.BlockType == BlockType.Color
                        && (i == 0 ? block.ColorType == ColorType.None : IsBurstGroup(GetGroup(p, block.ColorType), block.ColorType)); ++i) {
                    block.ColorType = TrashManager.NextColor(false);
                    if (block.ColorType == ColorType.None) {
                        block.ColorType = RandomItem(Level.Colors);
                    }
                }
            }
            foreach (var p in Cells()) {
                foreach (var block in new[] { At(Undertiles, p), At(Blocks, p) }.Where(b => b != null)) {
                    Add(NewCreate(CreateType.Pop, block, p, Timing.PopDuration));
                }
            }
            Time += Timing.PopDuration;
            Settle(new List<PositionIndex>());
            return Resolve();
        }

        /// <summary>
        /// Places the bucket's block, or uses the activated power-up, at position. Off the board
        /// or in a hole is rejected NotInBounds; glass or a taken cell RejectedByBlock. A
        /// placement counts its move (a Top creation is counted by BoardController instead).
        /// </summary>
        public BoardEvents PlaceAndResolveBoard(BucketData bucketData, PositionIndex position, PowerUpType activatedPowerUp, CreateType createType) {
            Begin();
            if (!IsCell(position)) {
                return Reject(PlaceInfo.NotInBounds, null);
            }
            if (activatedPowerUp == PowerUpType.BlockRemover || activatedPowerUp == PowerUpType.ColorRemover) {
                return UsePowerUp(activatedPowerUp == PowerUpType.BlockRemover, position);
            }
            if (At(Glass, position)) {
                return Reject(PlaceInfo.RejectedByBlock, new GameBlockData(BlockType.Glass, position, 0, 0, ColorType.None));
            }
            if (At(Blocks, position) != null) {
                return Reject(PlaceInfo.RejectedByBlock, new GameBlockData(At(Blocks, position)));
            }
            var placed = new GameBlockData(bucketData.PrimaryBlockData);
            placed.Index = (PositionIndex) position.Clone();
            Blocks[position.Row, position.Column] = placed;
            Add(NewCreate(createType, placed, position, Timing.PlaceDuration));
            if (createType != CreateType.Top) {
                ScoreManager.DidMove();
            }
            Time += Timing.PlaceDuration;
            return Resolve();
        }

        /// <summary>
        /// Pops each booster onto a block no goal asks for (or an empty cell): a rainbow; a
        /// two-directional line, which bursts its row or column when a block next to it bursts;
        /// a cross, a star of the replaced colour that bursts its row and column with its group.
        /// </summary>
        public BoardEvents PopBoosters(List<BoosterType> boosters, ColorType[] colors) {
            Begin();
            foreach (var booster in boosters) {
                var target = PickBonusCell();
                if (target == null) {
                    break;
                }
                var color = At(Blocks, target) == null ? RandomItem(colors) : At(Blocks, target).ColorType;
                var type = booster == BoosterType.CrossRemover ? BlockType.Star : BlockType.Color;
                if (booster == BoosterType.RainbowBlock) {
                    color = ColorType.Rainbow;
                }
                else if (booster == BoosterType.TwoDirectionalRemover) {
                    type = GamePlayRandom.Range(0, 2) == 0 ? BlockType.LineHorizontal : BlockType.LineVertical;
                }
                Blocks[target.Row, target.Column] = new GameBlockData(type, target, 0, 0, color);
                Add(NewCreate(CreateType.BoosterPop, At(Blocks, target), target, Timing.FlyInDuration));
            }
            Time += Timing.FlyInDuration;
            return Resolve();
        }

        /// <summary>Free cells where a block of the colour would burst.</summary>
        public List<PositionIndex> FindMatchPositions(ColorType color) {
            return Cells().Where(p => IsFree(p) && GetPlacedBurst(p, color).Count > 0).ToList();
        }

        /// <summary>
        /// The cells that would burst if a block of the colour (rainbow: of any level colour) were
        /// placed on the free cell.
        /// </summary>
        public List<PositionIndex> GetPlacedBurst(PositionIndex position, ColorType color) {
            Blocks[position.Row, position.Column] = new GameBlockData(BlockType.Color, position, 0, 0, color);
            var burst = new List<PositionIndex>();
            foreach (var groupColor in color == ColorType.Rainbow ? Level.Colors : new[] { color }) {
                var group = GetGroup(position, groupColor);
                if (IsBurstGroup(group, groupColor)) {
                    burst.AddRange(group.Except(burst));
                }
            }
            Blocks[position.Row, position.Column] = null;
            return burst;
        }

        private BoardEvents Reject(PlaceInfo placeInfo, GameBlockData blockData) {
            Add(new RejectEventData { PlaceInfo = placeInfo, BlockData = blockData, Duration = Timing.IllegalMoveAnimTime });
            return Events;
        }

        /// <summary>
        /// The bomb clears the blocks on the tapped cell (which must hold something) and the eight
        /// around it, the colour remover every colour block of the tapped one's colour. Undertiles
        /// under them lose one power, as do those the bomb hits on cells without a block.
        /// </summary>
        private BoardEvents UsePowerUp(bool bomb, PositionIndex position) {
            var tapped = At(Blocks, position);
            if (bomb ? tapped == null && At(Undertiles, position) == null
                    : tapped == null || tapped.BlockType != BlockType.Color || tapped.ColorType == ColorType.Rainbow) {
                return Reject(PlaceInfo.RejectedByBlock, null);
            }
            if (bomb) {
                Add(new BombEventData { Index = position, BlockType = (tapped ?? At(Undertiles, position)).BlockType, Duration = Timing.ClearBlockDuration });
            }
            var emptied = new List<PositionIndex>();
            foreach (var p in Cells().Where(p => bomb ? Math.Abs(p.Row - position.Row) <= 1 && Math.Abs(p.Column - position.Column) <= 1
                    : Is(p, BlockType.Color) && At(Blocks, p).ColorType == tapped.ColorType)) {
                var block = At(Blocks, p);
                if (IsBurstable(block)) {
                    Add(new ClearBlockEventData {
                        Index = p, BlockType = block.BlockType, Score = ScoreManager.ClearScore(), ClearBlock = true,
                        ColorRemover = !bomb, FlyOutType = FlyOut(block), Duration = Timing.ClearBlockDuration
                    });
                    Remove(p, emptied);
                }
                else if (block == null) {
                    HitUndertile(p);
                }
            }
            Time += Timing.ClearBlockDuration;
            Settle(emptied);
            return Resolve();
        }

        /// <summary>
        /// Bursts every matching group and settles the board, round after round, until nothing
        /// matches; then each full power bar turns a block into a rainbow, which bursts with the
        /// next move's matches.
        /// </summary>
        private BoardEvents Resolve() {
            for (var round = 1; ; ++round) {
                var groups = FindBurstGroups();
                if (groups.Count == 0) {
                    while (GivePowerBar()) {
                    }
                    return Events;
                }
                var emptied = new List<PositionIndex>();
                var combo = round > 1 ? BurstType.ComboBurst : BurstType.None;
                // Blocks that stars and lines hit, with the direction of the hit.
                var hits = new Queue<KeyValuePair<PositionIndex, BurstType>>();
                foreach (var group in groups) {
                    var big = group.Count >= 6;
                    foreach (var p in group.Where(p => At(Blocks, p) != null)) {
                        var epicenter = p == group[0] && (big || round > 1);
                        Burst(p, round, combo | (epicenter && big ? BurstType.BigComboBurst : BurstType.None), epicenter, emptied, hits);
                    }
                }
                while (hits.Count > 0) {
                    var hit = hits.Dequeue();
                    if (At(Blocks, hit.Key) != null) {
                        Burst(hit.Key, round, combo | hit.Value, false, emptied, hits);
                    }
                }
                Time += Timing.BurstDuration;
                Settle(emptied);
            }
        }

        /// <summary>
        /// A star hits its row and column, a horizontal line its row, a vertical one its column;
        /// lines next to a burst block go off too.
        /// </summary>
        private void Burst(PositionIndex p, int round, BurstType burstType, bool epicenter, List<PositionIndex> emptied, Queue<KeyValuePair<PositionIndex, BurstType>> hits) {
            var block = At(Blocks, p);
            var burst = new BurstEventData {
                Index = p, BlockType = block.BlockType, ColorType = block.ColorType, Score = ScoreManager.BurstScore(round),
                PowerBarPoints = ScoreManager.BurstPowerBarPoints(round), FlyOutType = FlyOut(block), BurstType = burstType,
                ComboEpicenter = epicenter, Duration = Timing.BurstDuration
            };
            Add(burst);
            ScoreManager.AddPowerBarPoints(burst.PowerBarPoints);
            Remove(p, emptied);
            var rowHit = block.BlockType == BlockType.Star || block.BlockType == BlockType.LineHorizontal;
            var columnHit = block.BlockType == BlockType.Star || block.BlockType == BlockType.LineVertical;
            foreach (var cell in Cells().Where(cell => IsBurstable(At(Blocks, cell)))) {
                var isLine = Is(cell, BlockType.LineHorizontal) || Is(cell, BlockType.LineVertical);
                if (rowHit && cell.Row == p.Row) {
                    hits.Enqueue(new KeyValuePair<PositionIndex, BurstType>(cell, BurstType.HorizontalCombo));
                }
                else if (columnHit && cell.Column == p.Column) {
                    hits.Enqueue(new KeyValuePair<PositionIndex, BurstType>(cell, BurstType.VerticalCombo));
                }
                else if (isLine && Math.Abs(cell.Row - p.Row) + Math.Abs(cell.Column - p.Column) == 1) {
                    hits.Enqueue(new KeyValuePair<PositionIndex, BurstType>(cell, BurstType.None));
                }
            }
        }

        private void Remove(PositionIndex p, List<PositionIndex> emptied) {
            CollectTargets.Remove(At(Blocks, p));
            Blocks[p.Row, p.Column] = null;
            emptied.Add(p);
            HitUndertile(p);
        }

        private void HitUndertile(PositionIndex p) {
            var undertile = At(Undertiles, p);
            if (undertile == null) {
                return;
            }
            Add(new UndertileBurstEventData { Index = p, BlockType = BlockType.Undertile, UndertilePower = undertile.Power, Duration = Timing.BurstDuration });
            if (--undertile.Power == 0) {
                Undertiles[p.Row, p.Column] = null;
            }
        }

        /// <summary>
        /// Buttons on their column's lowest cell fall off; columns with emptied cells fall and get
        /// their trash; again while buttons fall off.
        /// </summary>
        private void Settle(List<PositionIndex> emptied) {
            while (true) {
                for (var column = 0; column < Level.Columns; ++column) {
                    var bottom = ColumnCells(column).FirstOrDefault();
                    if (bottom != null && Is(bottom, BlockType.Button)) {
                        Add(NewMove(At(Blocks, bottom), new PositionIndex(-1, column)));
                        Blocks[bottom.Row, bottom.Column] = null;
                        emptied.Add(bottom);
                    }
                }
                if (emptied.Count == 0) {
                    return;
                }
                for (var column = 0; column < Level.Columns; ++column) {
                    var cells = ColumnCells(column);
                    if (!cells.Any(emptied.Contains)) {
                        continue;
                    }
                    var kept = cells.Where(p => !emptied.Contains(p) && At(Blocks, p) != null).Select(p => At(Blocks, p)).ToList();
                    var stackHeight = kept.Count;
                    for (var i = cells.Count(emptied.Contains); i > 0; --i) {
                        // Trash starts stacked above the board, the first at row Rows.
                        var color = TrashManager.NextColor(true);
                        if (color != ColorType.None) {
                            kept.Add(new GameBlockData(BlockType.Color, new PositionIndex(Level.Rows + kept.Count - stackHeight, column), 0, 0, color));
                        }
                    }
                    for (var i = 0; i < cells.Count; ++i) {
                        var block = i < kept.Count ? kept[i] : null;
                        Blocks[cells[i].Row, cells[i].Column] = block;
                        if (block != null && block.Index.Row >= Level.Rows) {
                            var source = block.Index;
                            block.Index = cells[i];
                            Add(NewCreate(CreateType.Trash, block, source, Timing.FallDuration));
                        }
                        else if (block != null && !block.Index.Equals(cells[i])) {
                            Add(NewMove(block, cells[i]));
                        }
                    }
                }
                emptied.Clear();
                Time += Timing.FallDuration;
            }
        }

        /// <summary>A full power bar turns a block no goal asks for (or a free cell) into a rainbow.</summary>
        private bool GivePowerBar() {
            var target = PowerUpManager.IsPowerBarFull ? PickBonusCell() : null;
            if (target == null) {
                return false;
            }
            PowerUpManager.UsePowerBar();
            Blocks[target.Row, target.Column] = new GameBlockData(BlockType.Color, target, 0, 0, ColorType.Rainbow);
            Add(NewCreate(CreateType.PowerBar, At(Blocks, target), target, Timing.FlyInDuration));
            Time += Timing.FlyInDuration;
            return true;
        }

        private PositionIndex PickBonusCell() {
            var cells = Cells().Where(p => Is(p, BlockType.Color) && At(Blocks, p).ColorType != ColorType.Rainbow && !CollectTargets.Contains(At(Blocks, p))).ToList();
            if (cells.Count == 0) {
                cells = Cells().Where(IsFree).ToList();
            }
            return cells.Count == 0 ? null : RandomItem(cells.ToArray());
        }

        private List<List<PositionIndex>> FindBurstGroups() {
            var groups = new List<List<PositionIndex>>();
            // Lazy: a cell already in a group found earlier in the loop is skipped.
            foreach (var p in Cells().Where(p => IsMatchable(At(Blocks, p)) && At(Blocks, p).ColorType != ColorType.Rainbow && !groups.Any(g => g.Contains(p)))) {
                var group = GetGroup(p, At(Blocks, p).ColorType);
                if (IsBurstGroup(group, At(Blocks, p).ColorType)) {
                    groups.Add(group);
                }
            }
            return groups;
        }

        /// <summary>The start cell and the cells joined to it through blocks of the colour or rainbow.</summary>
        private List<PositionIndex> GetGroup(PositionIndex start, ColorType color) {
            var group = new List<PositionIndex> { start };
            for (var i = 0; i < group.Count; ++i) {
                foreach (var direction in Directions) {
                    var next = new PositionIndex(group[i].Row + direction.Row, group[i].Column + direction.Column);
                    if (Matches(next, color) && !group.Contains(next)) {
                        group.Add(next);
                    }
                }
            }
            return group;
        }

        /// <summary>BoardController.ValidateThreeInARow: three of the group in a row or a column.</summary>
        private bool IsBurstGroup(List<PositionIndex> group, ColorType color) {
            return group.Any(p => Directions.Skip(1).Take(2).Any(d =>
                    Matches(new PositionIndex(p.Row + d.Row, p.Column + d.Column), color) && Matches(new PositionIndex(p.Row + 2 * d.Row, p.Column + 2 * d.Column), color)));
        }

        /// <summary>BoardController.DoesMatch: a matchable block of the colour or rainbow.</summary>
        private bool Matches(PositionIndex p, ColorType color) {
            var block = IsCell(p) ? At(Blocks, p) : null;
            return IsMatchable(block) && (block.ColorType == color || block.ColorType == ColorType.Rainbow);
        }

        /// <summary>Colour, line-burst and star blocks without power.</summary>
        private static bool IsMatchable(GameBlockData block) {
            return block != null && !block.HasPower
                && (block.BlockType == BlockType.Color || block.BlockType == BlockType.LineBurstBlock || block.BlockType == BlockType.Star);
        }

        private static bool IsBurstable(GameBlockData block) {
            return IsMatchable(block) || (block != null && (block.BlockType == BlockType.LineHorizontal || block.BlockType == BlockType.LineVertical));
        }

        private FlyOutType FlyOut(GameBlockData block) {
            return CollectTargets.Contains(block) ? FlyOutType.FlyToGoals : FlyOutType.None;
        }

        private bool IsCell(PositionIndex p) {
            return p.IsOnBoard(Level.Rows, Level.Columns) && !At(Holes, p);
        }

        private bool IsFree(PositionIndex p) {
            return At(Blocks, p) == null && !At(Glass, p);
        }

        private bool Is(PositionIndex p, BlockType type) {
            return At(Blocks, p) != null && At(Blocks, p).BlockType == type;
        }

        private static T At<T>(T[,] layer, PositionIndex p) {
            return layer[p.Row, p.Column];
        }

        private static T RandomItem<T>(T[] items) {
            return items[GamePlayRandom.Range(0, items.Length)];
        }

        /// <summary>Every board cell but holes, bottom row first.</summary>
        private IEnumerable<PositionIndex> Cells() {
            for (var row = 0; row < Level.Rows; ++row) {
                for (var column = 0; column < Level.Columns; ++column) {
                    if (!Holes[row, column]) {
                        yield return new PositionIndex(row, column);
                    }
                }
            }
        }

        private List<PositionIndex> ColumnCells(int column) {
            return Cells().Where(p => p.Column == column).ToList();
        }

        private void Begin() {
            Events = new BoardEvents();
            Time = 0f;
        }

        private void Add(BoardEventData eventData) {
            eventData.EventTime = Time;
            Events.Events.Add(eventData);
        }

        private CreateEventData NewCreate(CreateType createType, GameBlockData block, PositionIndex source, float duration) {
            return new CreateEventData {
                CreateType = createType, BlockData = new GameBlockData(block), Source = (PositionIndex) source.Clone(),
                Destination = (PositionIndex) block.Index.Clone(), Duration = duration
            };
        }

        private MoveEventData NewMove(GameBlockData block, PositionIndex destination) {
            var move = new MoveEventData { Source = block.Index, Destination = (PositionIndex) destination.Clone(), Duration = Timing.FallDuration };
            block.Index = (PositionIndex) destination.Clone();
            move.BlockData = new GameBlockData(block);
            return move;
        }
    }
}
