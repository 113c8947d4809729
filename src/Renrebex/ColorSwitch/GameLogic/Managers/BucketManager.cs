using System;
using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.Hrle.Data;

namespace Renrebex.ColorSwitch.GameLogic.Managers
{
    /// <summary>
    /// Chooses the bucket's next block: the level's predefined blocks first, then a colour that
    /// can burst somewhere on the board with the good chance (the difficulty's, raised by failed
    /// attempts; the save-me type's once moves were bought), else any of the level's colours.
    /// </summary>
    public class BucketManager
    {
        /// <summary>Added to the good chance for each failed attempt at the level.</summary>
        private const float FailedAttemptGoodChance = 0.1f;

        private ColorType[] Colors;
        private ColorGradingManager ColorGradingManager;
        private Func<int, GameBlockData> GetPredefinedBucket;
        private int FailedAttempts;
        private int BucketCount;

        public BucketData BucketData { get; private set; }

        public void Init(CSLevelData levelData, ColorType[] colorTypes, ColorGradingManager colorGradingManager, Func<int, GameBlockData> getPredefinedBucket, int failedAttempts) {
            Colors = colorTypes;
            ColorGradingManager = colorGradingManager;
            GetPredefinedBucket = getPredefinedBucket;
            FailedAttempts = failedAttempts;
        }

        /// <summary>
        /// With ensureNextRandom the new block is a random colour other than the current one.
        /// </summary>
        public void ShuffleBucket(int movesLeft, HrleSaveMeType saveMeType, bool ensureNextRandom) {
            var block = ensureNextRandom ? null : GetPredefinedBucket(BucketCount);
            ++BucketCount;
            if (block == null) {
                var colors = new List<ColorType>(Colors);
                if (ensureNextRandom && BucketData != null && colors.Count > 1) {
                    colors.Remove(BucketData.PrimaryBlockData.ColorType);
                }
                else {
                    var goodChance = saveMeType != null ? saveMeType.GoodChance : ColorGradingManager.GoodChance + FailedAttempts * FailedAttemptGoodChance;
                    var goodColors = ColorGradingManager.GetGoodColors(Colors);
                    if (goodColors.Count > 0 && GamePlayRandom.Range(0, 100) < goodChance * 100) {
                        colors = goodColors;
                    }
                }
                block = new GameBlockData(BlockType.Color, null, 0, 0, colors[GamePlayRandom.Range(0, colors.Count)]);
            }
            BucketData = new BucketData(block);
        }
    }
}
