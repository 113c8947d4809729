using System;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Raven2dColorSwitch;
using Bradalia.Raven;
using UnityEngine;

namespace Renrebex.ColorSwitch.GameLogic.Block.Controllers
{
    /// <summary>
    /// A move between two world positions; Distance is in rows. OutOfBoard marks a move that
    /// leaves the board (a button falling off the bottom row).
    /// </summary>
    public class MoveData
    {
        public int Distance;
        public Vector3 Source;
        public Vector3 Destination;
        public bool AnimateLanding;
        public bool OutOfBoard;

        public MoveData(int distance, Vector3 source, Vector3 destination, bool animateLanding)
        {
            Distance = distance;
            Source = source;
            Destination = destination;
            AnimateLanding = animateLanding;
        }

        public MoveData(MoveData other, bool outOfBoard)
            : this(other.Distance, other.Source, other.Destination, other.AnimateLanding)
        {
            OutOfBoard = outOfBoard;
        }
    }

    /// <summary>
    /// A board block that falls and moves. A move runs over the fall duration in the block's own
    /// Update and ends with the landing sequence, unless it leaves the board. Blocks without a
    /// class of their own (the invisible placeholder) use this class with their type set on the
    /// prefab.
    /// </summary>
    public class MoveableBlockController : AbstractBlockController
    {
        [SerializeField]
        protected BlockType Type = BlockType.Invisible;

        private Action OnMoveEndAction;
        private bool IsFlyOutLanded;

        public override BlockType BlockType
        {
            get { return Type; }
        }

        public MoveData MoveData { get; private set; }

        public bool IsMoving
        {
            get { return MoveData != null; }
        }

        /// <summary>
        /// Seconds since the current move started.
        /// </summary>
        public float MoveTime { get; private set; }

        /// <summary>
        /// Starts at moveData.Source, or moveTime seconds into the move, so a block that replaces
        /// a falling block carries on its fall. onEnd runs when the block arrives.
        /// </summary>
        public void MoveBlock(MoveData moveData, PositionIndex destination, Action onEnd = null, float moveTime = 0f)
        {
            UpdateName(destination);
            PushSequence(SequenceType.MoveLanding);
            MoveData = moveData;
            MoveTime = moveTime;
            OnMoveEndAction = onEnd;
            UpdateMove(0f);
        }

        protected virtual void Update()
        {
            if (IsMoving)
            {
                UpdateMove(Time.deltaTime);
            }
        }

        private void UpdateMove(float deltaTime)
        {
            MoveTime += deltaTime;
            float duration = Universe.BlockTimingConfigs.FallDuration;
            float progress = duration > 0f ? Mathf.Clamp01(MoveTime / duration) : 1f;
            // Eased in, like a fall gathering speed.
            transform.position = Vector3.Lerp(MoveData.Source, MoveData.Destination, progress * progress);
            if (progress < 1f)
            {
                return;
            }

            MoveData moveData = MoveData;
            Action onEnd = OnMoveEndAction;
            MoveData = null;
            OnMoveEndAction = null;
            if (moveData.AnimateLanding && !moveData.OutOfBoard)
            {
                PopAndPlaySequence(SequenceType.MoveLanding);
            }
            if (onEnd != null)
            {
                onEnd();
            }
        }

        public override void OnFlyOutLandedSEQ()
        {
            IsFlyOutLanded = true;
            base.OnFlyOutLandedSEQ();
        }

        /// <summary>
        /// A fly-out sequence without a landing event (blank art) lands when it ends.
        /// </summary>
        protected override void OnFlyOutSequenceEnd(RavenSequence sequence)
        {
            if (!IsFlyOutLanded)
            {
                OnFlyOutLandedSEQ();
            }
            base.OnFlyOutSequenceEnd(sequence);
        }

        internal override void OnPoolPop()
        {
            base.OnPoolPop();
            MoveData = null;
            OnMoveEndAction = null;
            IsFlyOutLanded = false;
        }
    }

    public class ButtonBlockController : MoveableBlockController
    {
        public override BlockType BlockType
        {
            get { return BlockType.Button; }
        }

        /// <summary>
        /// Falls below the board, counts towards the buttons goal and goes back to the pool.
        /// </summary>
        public void FallDownOutOfBoard(MoveData moveData, PositionIndex destination)
        {
            MoveBlock(moveData, destination, () =>
            {
                GameManager.Instance.UpdateGoal(GoalType.Buttons);
                DestroySelf();
            });
        }
    }

    public class ShifterBlockController : MoveableBlockController
    {
        public override BlockType BlockType
        {
            get { return BlockType.Shifter; }
        }

        /// <summary>
        /// Slides to the cell the board has already given it, then runs onEnd.
        /// </summary>
        public void ShiftBlock(MoveData moveData, Action onEnd)
        {
            MoveBlock(moveData, LastPositionIndex, onEnd);
        }
    }

    /// <summary>
    /// Ink, or an ink spreader when the prefab's type says so.
    /// </summary>
    public class InkBlockController : MoveableBlockController
    {
        /// <summary>
        /// The new ink block slides from this block onto the target cell, over the target block,
        /// while the spread sequence plays; onEnd runs when it arrives. Several spreads at once
        /// share one spread sequence.
        /// </summary>
        public void Spread(AbstractBlockController newInkBlock, GameObject targetBlock, Vector3 targetPosition, Action onEnd)
        {
            if (!IsSequenceActive(SequenceType.InkSpread))
            {
                RavenSequence sequence = PopSequence(SequenceType.InkSpread);
                sequence.SetActorParameter(RootActorName, gameObject);
                sequence.SetActorParameter("TargetBlock", targetBlock);
                sequence.SetActorParameter("NewInk", newInkBlock.gameObject);
                PlaySequence(sequence);
            }

            MoveableBlockController ink = (MoveableBlockController)newInkBlock;
            ink.MoveBlock(new MoveData(1, ink.transform.position, targetPosition, false), ink.LastPositionIndex, onEnd);
            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.FallDuration);
        }
    }

    public class SingleRocketBlockController : MoveableBlockController
    {
        public override BlockType BlockType
        {
            get { return BlockType.SingleRocket; }
        }

        /// <summary>
        /// The rockets leave the block; the blocks they reach burst through their own events.
        /// </summary>
        public void RocketsFlyout(RocketFlyOutEventData eventData)
        {
            RavenSequence sequence = PopSequence(SequenceType.RocketFlyOut);
            sequence.SetActorParameter(RootActorName, gameObject);
            sequence.SetIntParameter("BlockType", (int)BlockType);
            PlaySequence(sequence);
            Board.SetAnimEndTimestamp(eventData.Duration);
        }
    }

    public class BoxOfRocketsBlockController : SingleRocketBlockController
    {
        public override BlockType BlockType
        {
            get { return BlockType.BoxOfRockets; }
        }
    }
}
