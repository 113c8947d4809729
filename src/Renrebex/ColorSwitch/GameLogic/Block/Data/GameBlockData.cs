using System.Collections.Generic;

namespace Renrebex.ColorSwitch.GameLogic.Block.Data
{
    /// <summary>
    /// A block as the board logic and the block views use it.
    /// </summary>
    public class GameBlockData : BlockData
    {
        public GameBlockData(BlockType blockType, PositionIndex index, int power, int pin, ColorType colorType) {
            BlockType = blockType;
            Index = index;
            Power = power;
            Pin = pin;
            ColorType = colorType;
        }

        public GameBlockData(BlockData other)
            : this(other.BlockType, other.Index == null ? null : (PositionIndex) other.Index.Clone(), other.Power, other.Pin, other.ColorType) {
        }
    }

    /// <summary>
    /// One block entry of a level file.
    /// </summary>
    public class EditorBlockData
    {
        public GameBlockData BlockData;

        public PositionIndex Index { get { return BlockData.Index; } }

        public EditorBlockData(GameBlockData blockData) {
            BlockData = blockData;
        }
    }

    /// <summary>
    /// A level's blocks by layer, and the bucket blocks it gives first.
    /// </summary>
    public class LevelBlockData
    {
        public List<EditorBlockData> Blocks = new List<EditorBlockData>();
        public List<EditorBlockData> GlassLayer = new List<EditorBlockData>();
        public List<EditorBlockData> UndertileLayer = new List<EditorBlockData>();
        public List<ColorType> PredefinedBucket = new List<ColorType>();

        /// <summary>
        /// The level's bucket block for the given bucket number, or null once the list is used up.
        /// </summary>
        public GameBlockData GetPredefinedBucket(int bucketNumber) {
            if (bucketNumber >= PredefinedBucket.Count) {
                return null;
            }
            return new GameBlockData(BlockType.Color, null, 0, 0, PredefinedBucket[bucketNumber]);
        }
    }
}
