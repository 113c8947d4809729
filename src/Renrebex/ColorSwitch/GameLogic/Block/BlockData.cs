namespace Renrebex.ColorSwitch.GameLogic.Block
{
    /// <summary>
    /// What a board block is: its kind, cell, colour, power (layers of an undertile or box) and
    /// pins.
    /// </summary>
    public class BlockData
    {
        public BlockType BlockType;
        public PositionIndex Index;
        public ColorType ColorType;
        public int Power;
        public int Pin;

        public bool HasPower { get { return Power > 0; } }
        public bool IsPinned { get { return Pin > 0; } }

        /// <summary>
        /// Three characters for BoardController.AsciArt, e.g. [R] a red block, &lt;B&gt; a blue
        /// cross, -G- and |G| green lines, [b] a button, [2] an undertile of power 2.
        /// </summary>
        public string AsciiArt() {
            var color = ColorType == ColorType.Rainbow ? 'W' : ColorType.ToString()[0];
            switch (BlockType) {
                case BlockType.Color: return "[" + color + "]";
                case BlockType.Star: return "<" + color + ">";
                case BlockType.LineHorizontal: return "-" + color + "-";
                case BlockType.LineVertical: return "|" + color + "|";
                case BlockType.Button: return "[b]";
                case BlockType.Undertile: return "[" + Power + "]";
                case BlockType.Glass: return "[#]";
                case BlockType.Invisible: return "[ ]";
                default: return "[?]";
            }
        }

        public override string ToString() {
            return string.Format("{0} {1} {2} power={3} pin={4}", BlockType, Index, ColorType, Power, Pin);
        }
    }
}
