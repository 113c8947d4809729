using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Raven2dColorSwitch;
using Bradalia.Raven;
using UnityEngine;

namespace Renrebex.ColorSwitch.GameLogic.Block.Controllers
{
    public interface IPinnable
    {
        void Unpin(int pinCount);
    }

    /// <summary>
    /// The pin drawn over a pinned block, with its looping idle animation.
    /// </summary>
    public class PinController : MonoBehaviour
    {
        [SerializeField]
        private RavenSequence IdleSequence;

        public void PlayIdleSequence()
        {
            IdleSequence.Loop = true;
            IdleSequence.Play(false);
        }

        public void StopIdleSequence()
        {
            IdleSequence.Loop = false;
            IdleSequence.Stop();
        }
    }

    /// <summary>
    /// A block that can be pinned: its pin shows while it has pins left. Pin changes are kept in
    /// a fresh copy of the block data at the block's current cell.
    /// </summary>
    public class PinnableBlockController : MoveableBlockController, IPinnable
    {
        [SerializeField]
        private PinController Pin;

        public PinController GetPin
        {
            get { return Pin; }
        }

        public override void OnDataUpdate()
        {
            base.OnDataUpdate();
            Pin.gameObject.SetActive(Data.IsPinned);
            if (Data.IsPinned)
            {
                Pin.PlayIdleSequence();
            }
            else
            {
                Pin.StopIdleSequence();
            }
        }

        public void Unpin(int pinCount)
        {
            UpdateData(new GameBlockData(Data.BlockType, LastPositionIndex, Data.Power, Mathf.Max(0, Data.Pin - pinCount), Data.ColorType));
        }

        public void InstantlyRemovePin()
        {
            UpdateData(new GameBlockData(Data.BlockType, LastPositionIndex, Data.Power, 0, Data.ColorType));
        }
    }

    /// <summary>
    /// A block that can sit in a box; the box shows while the block has power, and a boxed block
    /// does not match.
    /// </summary>
    public class BoxableBlockController : PinnableBlockController
    {
        [SerializeField]
        private GameObject Box;

        public override void OnDataUpdate()
        {
            base.OnDataUpdate();
            Box.SetActive(Data.HasPower);
        }

        public void InstantlyRemoveBox()
        {
            UpdateData(new GameBlockData(Data.BlockType, LastPositionIndex, 0, Data.Pin, Data.ColorType));
        }
    }

    /// <summary>
    /// A coloured block; the prefab's type tells colour blocks from stars and line blocks.
    /// </summary>
    public class ColorBlockController : BoxableBlockController
    {
        /// <summary>
        /// The colour remover flies onto the block, which then disappears. A block already hit is
        /// left alone, so a removal's fly-in event and clear event do not clash.
        /// </summary>
        public void FlyInColorRemover(ColorType colorType)
        {
            if (IsSequenceActive(SequenceType.ColorRemoverFlyIn) || IsSequenceActive(SequenceType.Disappear))
            {
                return;
            }
            RavenSequence sequence = PopSequence(SequenceType.ColorRemoverFlyIn);
            sequence.SetActorParameter(RootActorName, gameObject);
            sequence.SetIntParameter("ColorType", (int)colorType);
            PlaySequence(sequence, OnColorRemoverFlyInSequenceEnd);
            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.ClearBlockDuration);
        }

        private void OnColorRemoverFlyInSequenceEnd(RavenSequence sequence)
        {
            Disappear();
        }
    }
}
