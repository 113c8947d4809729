using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Raven2dColorSwitch;
using Bradalia.Raven;
using UnityEngine;

namespace Renrebex.ColorSwitch.GameLogic.Block.Controllers
{
    /// <summary>
    /// A gem tile under the board blocks; its power is the layers left.
    /// </summary>
    public class UndertileBlockController : AbstractBlockController
    {
        public override BlockType BlockType
        {
            get { return BlockType.Undertile; }
        }

        /// <summary>
        /// Loses a layer, leaving power layers; each layer counts towards the gems goal. At 0 the
        /// tile leaves the board when its burst ends.
        /// </summary>
        public void BurstUndertile(int power)
        {
            UpdateData(new GameBlockData(BlockType.Undertile, LastPositionIndex, power, 0, Data.ColorType));
            PushSequence(BurstSequenceType);
            RavenSequence sequence = PopSequence(BurstSequenceType);
            sequence.SetIntParameter("Power", power);
            sequence.SetActorParameter(BlockRendererActorName, BlockRenderer.gameObject);
            if (power > 0)
            {
                PlaySequence(sequence);
            }
            else
            {
                PlaySequence(sequence, OnUndertileGone);
            }
            GameManager.Instance.UpdateGoalDelayed(GoalType.Gems);
            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.BurstDuration);
        }

        private void OnUndertileGone(RavenSequence sequence)
        {
            Board.CleanupBlockReference(this, LastPositionIndex);
            DestroySelf();
        }

        /// <summary>
        /// The shine is the tile's looping hint glow.
        /// </summary>
        public void PlayUndertileShineSequence()
        {
            Hint(true);
        }

        public void StopUndertileShineSequence()
        {
            StopHinting();
        }
    }

    public class FireBlockController : AbstractBlockController
    {
        /// <summary>
        /// One edge per side, in the order of the glue flag bits.
        /// </summary>
        [SerializeField]
        private GameObject[] Edges = new GameObject[0];

        public override BlockType BlockType
        {
            get { return BlockType.Fire; }
        }

        /// <summary>
        /// Shows the edge of each side whose bit is set in glueFlags.
        /// </summary>
        public void SetupSprites(int glueFlags)
        {
            for (int i = 0; i < Edges.Length; i++)
            {
                Edges[i].SetActive((glueFlags & (1 << i)) != 0);
            }
        }
    }

    public class TrashDumperBlockController : AbstractBlockController
    {
        public override BlockType BlockType
        {
            get { return BlockType.TrashDumper; }
        }

        /// <summary>
        /// Plays the dump with the dumped block as its actor. Dumps at the same moment share one
        /// dump sequence.
        /// </summary>
        public void DumpTrash(CreateEventData eventData, AbstractBlockController block)
        {
            if (IsSequenceActive(SequenceType.TrashDump))
            {
                return;
            }
            RavenSequence sequence = PopSequence(SequenceType.TrashDump);
            sequence.SetActorParameter(GraphicsHolderActorName, GraphicsHolder);
            sequence.SetActorParameter("TrashBlock", block.gameObject);
            sequence.SetVectorParameter("Destination", (Vector4)Board.TilePosition(eventData.Destination));
            PlaySequence(sequence);
            Board.SetAnimEndTimestamp(eventData.Duration);
        }
    }
}
