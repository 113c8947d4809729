using System;

namespace Renrebex.ColorSwitch.GameLogic
{
    /// <summary>
    /// Kinds of board blocks. The numbers are bit positions in BoardController.GenerateFillMaps:
    /// Hole (11) and Void (23) cut the board mesh, Glass (13) fills the glass mesh.
    /// </summary>
    public enum BlockType
    {
        NONE, Color, Rock, Button, LineHorizontal, LineVertical, Star, Ink, ColorRemover, Burst, Undertile,
        Hole = 11, Fire, Glass = 13, InkSpreader, Shifter, TrashDumper, SingleRocket, BoxOfRockets,
        LineBurstBlock, Invisible, Void = 23
    }

    public enum ColorType { None, Red, Yellow, Green, Blue, Purple, Rainbow, Special }

    /// <summary>
    /// How a block arrives on the board. Pop is the default: fast-forwarded creations of any other
    /// kind count as a move (BoardController.HandleCreateEventFastForward).
    /// </summary>
    public enum CreateType { Pop, Place, Bucket, BucketFast, Top, Trash, TrashDumper, PowerBar, BoosterPop }

    /// <summary>
    /// Board slots per cell, lowest first: the top layer is the one with the highest value.
    /// </summary>
    public enum BoardLayer { Under, Board, Above }

    public enum GoalType
    {
        None, Star1, Star2, Star3, CollectAll, Buttons,
        Glue, Gems, ClearBoxes, CleanInk, RemoveShifters
    }

    public enum GoalStatus { NONE, Achieved, Failed }

    public enum BackgroundTextureType { A, B, C, D, E }

    public enum BoosterType { RainbowBlock, TwoDirectionalRemover, CrossRemover, BlockRemover, ColorRemover }

    /// <summary>
    /// A board cell. Rows grow upward from 0 at the bottom.
    /// </summary>
    public class PositionIndex : ICloneable
    {
        public int Row;
        public int Column;

        public PositionIndex(int row, int column) {
            Row = row;
            Column = column;
        }

        public bool IsOnBoard(int rows, int columns) {
            return Row >= 0 && Row < rows && Column >= 0 && Column < columns;
        }

        public void Add(PositionIndex offset) {
            Row += offset.Row;
            Column += offset.Column;
        }

        public object Clone() {
            return new PositionIndex(Row, Column);
        }

        public override bool Equals(object obj) {
            var other = obj as PositionIndex;
            return other != null && other.Row == Row && other.Column == Column;
        }

        public override int GetHashCode() {
            return Row * 1000 + Column;
        }

        public override string ToString() {
            return string.Format("({0},{1})", Row, Column);
        }
    }
}
