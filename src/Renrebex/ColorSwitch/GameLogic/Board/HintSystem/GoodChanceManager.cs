using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Block.Controllers;
using Renrebex.ColorSwitch.GameLogic.Managers;

namespace Renrebex.ColorSwitch.GameLogic.Board.HintSystem
{
    /// <summary>
    /// Hints a good chance: the blocks that would burst if the bucket's block were placed on the
    /// first cell where it can burst.
    /// </summary>
    public class GoodChanceManager
    {
        private readonly GameManager GameManager;
        private readonly CoreBoardLogic BoardLogic;
        private readonly BucketManager BucketManager;
        private readonly List<AbstractBlockController> HintedBlocks = new List<AbstractBlockController>();
        private bool DimmedBoard;

        public GoodChanceManager(GameManager gameManager, TutorialLineController tutorialLineController, CoreBoardLogic boardLogic, CSLevelData levelData, BucketManager bucketManager, CSUniverseData universe) {
            GameManager = gameManager;
            BoardLogic = boardLogic;
            BucketManager = bucketManager;
        }

        /// <summary>
        /// Hints the given cells' blocks, or the bucket block's good chance when positions is null
        /// (nothing when it has none). hintBucket also hints the bucket; dimBoard dims the rest of
        /// the board.
        /// </summary>
        public void StartHinting(bool loop, bool hintOnce, bool hintBucket, List<PositionIndex> positions, bool dimBoard) {
            StopHinting(true);
            if (positions == null) {
                var color = BucketManager.BucketData.PrimaryBlockData.ColorType;
                var spots = BoardLogic.FindMatchPositions(color);
                if (spots.Count == 0) {
                    return;
                }
                positions = BoardLogic.GetPlacedBurst(spots[0], color);
            }
            foreach (var position in positions) {
                var block = GameManager.Board.GetBlockController(position, BoardLayer.Board);
                if (block != null) {
                    block.Hint(loop, hintOnce);
                    HintedBlocks.Add(block);
                }
            }
            if (hintBucket) {
                GameManager.BucketController.HintBucket();
            }
            if (dimBoard && !GameManager.Board.IsBoardDimmed) {
                GameManager.Board.DimBoard(positions);
                DimmedBoard = true;
            }
        }

        /// <summary>
        /// Stops every hint; the blocks' hint sequences end at once either way.
        /// </summary>
        public void StopHinting(bool instant) {
            foreach (var block in HintedBlocks) {
                block.StopHinting();
            }
            HintedBlocks.Clear();
            if (DimmedBoard) {
                GameManager.Board.UndimBoard();
                DimmedBoard = false;
            }
        }

        public void OnBlockPlaced() {
            StopHinting(true);
        }
    }
}
