/*
 * Defines the data for board events: BoardEvents holds a list of BoardEventData, and each subclass
 * adds the fields one kind of event needs. Every subclass with a parameterless constructor passes
 * its own BoardEventType to the base. That lets a reader of the list tell the subclass from Type.
 * Move events carry a source and destination cell. IndexEventData subclasses carry a single cell
 * with its block type. Burst events also carry score, combo and flag data.
 */
using System;
using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Block.Data;

namespace Renrebex.ColorSwitch.GameLogic.Board.Events
{
    public enum BoardEventType
    {
        Create, Move, Shift, Burst, BurstUndertile, GlueReached,
        Reject, Ink, Clear, ColorRemoverFlyIn, Bomb, RockerFlyOut
    }

    /// <summary>
    /// Why a placement failed: the cell is off the board, or a block there refused it.
    /// RejectEventData carries this value.
    /// </summary>
    public enum PlaceInfo { NotInBounds, RejectedByBlock }

    public enum FlyOutType { None, FlyToGoals }

    /// <summary>
    /// The values are distinct powers of two, so one burst can carry several at once. For example,
    /// HorizontalCombo | VerticalCombo is 6.
    /// </summary>
    [Flags]
    public enum BurstType { None = 0, ComboBurst = 1, HorizontalCombo = 2, VerticalCombo = 4, BigComboBurst = 8 }

    /// <summary>
    /// What one placement (or the level start) does to the board, as events sorted by EventTime,
    /// which BoardController plays back.
    /// </summary>
    public class BoardEvents
    {
        public List<BoardEventData> Events = new List<BoardEventData>();
    }

    public class BoardEventData
    {
        public BoardEventType Type;
        /// <summary>Seconds from the start of the batch.</summary>
        public float EventTime;
        public float Duration;

        public BoardEventData(BoardEventType type) {
            Type = type;
        }
    }

    public class MoveEventData : BoardEventData
    {
        public GameBlockData BlockData;
        public PositionIndex Source;
        public PositionIndex Destination;

        /// <summary>
        /// The type defaults to Move, while ShiftEventData and CreateEventData pass Shift and
        /// Create. The same move fields then serve all three kinds.
        /// </summary>
        public MoveEventData(BoardEventType type = BoardEventType.Move) : base(type) { }
    }

    public class ShiftEventData : MoveEventData
    {
        public ShiftEventData() : base(BoardEventType.Shift) { }
    }

    public class CreateEventData : MoveEventData
    {
        public CreateType CreateType;
        public Action<object> OnEndListener;
        public int GlueFlags;

        public CreateEventData() : base(BoardEventType.Create) { }
    }

    /// <summary>
    /// Base of the events about the block at one cell.
    /// </summary>
    public class IndexEventData : BoardEventData
    {
        public PositionIndex Index;
        public BlockType BlockType;
        public EditorBlockData ParentBlockData;

        public IndexEventData(BoardEventType type) : base(type) { }
    }

    public class BurstEventData : IndexEventData
    {
        public ColorType ColorType;
        public int Score;
        public int PowerBarPoints;
        public int PinCount;
        public int Power;
        public FlyOutType FlyOutType;
        public BurstType BurstType;
        /// <summary>Combo number, set by GameManager.PreHandler on the first burst of each round.</summary>
        public int NormalCombo;
        public bool ComboEpicenter;
        public List<EditorBlockData> BurstParents;

        public BurstEventData() : base(BoardEventType.Burst) { }

        /// <summary>
        /// A NormalCombo of 0 (never set) or 1 is not a combo; a combo needs at least 2.
        /// </summary>
        public bool HasCombo() {
            return NormalCombo > 1;
        }

        /// <summary>
        /// True when any bit of type is set in BurstType, not only when all are. With BurstType 6,
        /// IsBurstType(VerticalCombo) gives 6 &amp; 4 = 4, which is true.
        /// IsBurstType(HorizontalCombo | BigComboBurst) is also true, through the shared bit 2.
        /// IsBurstType(None) is always false.
        /// </summary>
        public bool IsBurstType(BurstType type) {
            return (BurstType & type) != 0;
        }
    }

    public class ClearBlockEventData : IndexEventData
    {
        public int Score;
        public bool ClearBlock;
        public bool ClearPins;
        public int Pin;
        public int Power;
        public bool ColorRemover;
        public bool ClearAbove;
        public bool ClearUndertile;
        public FlyOutType FlyOutType;

        public ClearBlockEventData() : base(BoardEventType.Clear) { }
    }

    public class UndertileBurstEventData : IndexEventData
    {
        /// <summary>The undertile's power before this burst.</summary>
        public int UndertilePower;

        public UndertileBurstEventData() : base(BoardEventType.BurstUndertile) { }
    }

    public class BombEventData : IndexEventData
    {
        public BombEventData() : base(BoardEventType.Bomb) { }
    }

    public class FireLineReachedEventData : IndexEventData
    {
        public bool IsFireReachedSource;

        public FireLineReachedEventData() : base(BoardEventType.GlueReached) { }
    }

    public class InkEventData : IndexEventData
    {
        public InkEventData() : base(BoardEventType.Ink) { }
    }

    public class RocketFlyOutEventData : IndexEventData
    {
        public RocketFlyOutEventData() : base(BoardEventType.RockerFlyOut) { }
    }

    public class ColorRemoverFlyInEventData : BoardEventData
    {
        /// <summary>
        /// The cell the color remover flies to. It is kept apart from IndexEventData's Index
        /// because this event derives directly from BoardEventData.
        /// </summary>
        public PositionIndex TargetIndex;

        public ColorRemoverFlyInEventData() : base(BoardEventType.ColorRemoverFlyIn) { }
    }

    public class RejectEventData : BoardEventData
    {
        public PlaceInfo PlaceInfo;
        public GameBlockData BlockData;

        public RejectEventData() : base(BoardEventType.Reject) { }
    }
}
