using Renrebex.ColorSwitch.GameLogic.Block.Data;

namespace Renrebex.ColorSwitch.GameLogic.Board
{
    /// <summary>
    /// The block waiting in the bucket to be placed.
    /// </summary>
    public class BucketData
    {
        public GameBlockData PrimaryBlockData;

        public BucketData(GameBlockData primaryBlockData) {
            PrimaryBlockData = primaryBlockData;
        }
    }

    /// <summary>
    /// BlockRemover (bomb) and ColorRemover are the player's power-ups; Rainbow is what the full
    /// power bar gives.
    /// </summary>
    public enum PowerUpType
    {
        None,
        BlockRemover,
        ColorRemover,
        Rainbow
    }
}
