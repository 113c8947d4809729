/*
 * Base class for pooled board-block views that drive every block animation through sequence
 * objects borrowed from a pool. Each animation (pop, burst, fly-in, fly-out, morph, hint, shake,
 * dissolve) goes through PopSequence, which takes a holder from SequencesPoolManager, records it
 * in ActiveSequences under its SequenceType and attaches PushSequence to its end delegate so the
 * holder can go back to the pool. End handlers usually move the block back to the board layer,
 * drop its board reference and return the block itself to BlocksPoolManager, whose push hook
 * releases every sequence still held. A fly-in links the incoming block and its target, so
 * bursting a target that has a block flying onto it fast-forwards the incoming block instead. Most
 * animations also extend the board's animation end timestamp by their duration.
 */
using System;
using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Renrebex.ColorSwitch.Pool;
using Renrebex.ColorSwitch.Pool.PoolInfos;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.ColorSwitch.Utils;
using Renrebex.Util;
using Raven2dColorSwitch;
using Bradalia.Raven;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Renrebex.ColorSwitch.GameLogic.Block.Controllers
{
    public abstract class AbstractBlockController : CSPoolObject
    {
        /// <summary>
        /// Keys passed to the sequences' Set*Parameter calls in FlyIn and FlyOut; a sequence reads
        /// its cameras, transforms and positions under these names.
        /// </summary>
        private const string StartCameraParameterName = "StartCamera";
        private const string EndCameraParameterName = "EndCamera";
        private const string StartTransformParameterName = "StartTransform";
        private const string EndPositionParameterName = "EndPosition";
        private const string EndTransformParameterName = "EndTransform";
        private const string StartPositionParameterName = "StartPosition";

        /// <summary>
        /// Actor keys bound to this block's root object, graphics holder and renderers before a
        /// sequence plays.
        /// </summary>
        protected const string RootActorName = "Root";
        protected const string GraphicsHolderActorName = "GraphicsHolder";

        protected const string BlockRendererActorName = "gpBlock";
        protected const string GlowRendererActorName = "gpGlow";
        protected const string InitialScaleParameterName = "InitialScale";

        /// <summary>
        /// Each subclass reports its own type; the LastPositionIndex setter and the fly-out goal
        /// target both read this, not Data.BlockType.
        /// </summary>
        public abstract BlockType BlockType { get; }

        /// <summary>
        /// Null until the first assignment after a pool pop, which the LastPositionIndex setter
        /// accepts without checking the column.
        /// </summary>
        private PositionIndex lastPositionIndex;

        public BlockData Data { get; private set; }

        [Header("Graphics")]
        [SerializeField]
        public BlockRenderer BlockRenderer;
        [SerializeField]
        public BlockRenderer GlowBlockRenderer;
        [SerializeField]
        public GameObject GraphicsHolder;

        [SerializeField]
        public ParticleSystem[] ParticleSystemList;

        /// <summary>
        /// Objects the BlockDissolve sequence animates; SetFireTouchedSequenceActors appends to it
        /// and OnPoolPush empties it, so entries do not pile up across reuses.
        /// </summary>
        protected List<GameObject> FireTouchActorList = new List<GameObject>();

        /// <summary>
        /// Goes through the LastPositionIndex setter, so new data that moves a non-Shifter block to
        /// another column throws before OnDataUpdate runs.
        /// </summary>
        public virtual void UpdateData(BlockData data)
        {
            Data = data;
            LastPositionIndex = Data.Index;
            OnDataUpdate();
        }

        /// <summary>
        /// Renders the block graphic and the glow variant (second argument true) from Data; either
        /// renderer may be absent on a prefab.
        /// </summary>
        public virtual void OnDataUpdate()
        {
            UpdateName(Data.Index);

            // Invisible blocks keep their name update but skip all rendering.
            if (Data.BlockType == BlockType.Invisible) return;

            if (BlockRenderer != null)
            {
                BlockRenderer.RenderBlock(Data, false);
            }

            if (GlowBlockRenderer != null)
            {
                GlowBlockRenderer.RenderBlock(Data, true);
            }
        }

        public virtual bool HasColor
        {
            get { return false; }
        }

        /// <summary>
        /// Picks the layer a block is reset to in OnPoolPush: overlay when true, board otherwise.
        /// </summary>
        protected virtual bool IsDefaultLayerOverlay
        {
            get { return false; }
        }

        /// <summary>
        /// Captured once in Awake, only when BlockRenderer exists; ResetTransform reads .Value
        /// under the same condition.
        /// </summary>
        protected Vector3? BlockRendererOriginalPosition;
        protected Vector3? BlockRendererOriginalRotation;
        protected Vector3? BlockRendererOriginalScale;

        private bool IsFlyingIn;
        private bool IsLanded;
        private bool IsWaitingToBurstOnLand;

        /// <summary>
        /// Sequence type the default SetBurstSequenceType pops; subclasses may assign another type
        /// before a burst.
        /// </summary>
        protected SequenceType BurstSequenceType = SequenceType.Burst;

        /// <summary>
        /// Sequences this block holds, keyed by the int value of their SequenceType, so at most one
        /// holder per type is active; PopSequence adds entries, PushSequence and PushAllSequences
        /// remove them.
        /// </summary>
        protected Dictionary<int, RavenSequenceHolder> ActiveSequences =
            new Dictionary<int, RavenSequenceHolder>();

        /// <summary>
        /// Tracks the block's last board cell; apart from Shifter blocks a block may change row but
        /// never column.
        /// </summary>
        public PositionIndex LastPositionIndex
        {
            get
            {
                return lastPositionIndex;
            }
            set
            {
                // First assignment after a pool pop (or on a fresh instance) is stored without
                // comparison.
                if (lastPositionIndex == null)
                {
                    lastPositionIndex = value;
                    return;
                }
                // E.g. moving from column 3 to column 4 throws for any type except Shifter, while
                // moving from row 2 to row 5 in column 3 is accepted.
                if (BlockType != BlockType.Shifter && lastPositionIndex.Column != value.Column)
                {
                    throw new Exception(string.Format(
                        "Expecting the same column! lastPositionIndex={0}, value={1}, gameObject={2}",
                        lastPositionIndex, value, gameObject.name));
                }
                lastPositionIndex = value;
            }
        }

        /// <summary>
        /// Safe when Data is null, printing an empty data part; ToStringShort below instead
        /// dereferences Data directly.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0} data={1}]", Tag, Data == null ? string.Empty : Data.ToString());
        }

        public string ToStringShort()
        {
            return string.Format("{0} {1},{2}", Data.AsciiArt(), Data.Index.Row, Data.Index.Column);
        }

        public virtual string AsciiArt
        {
            get { return Data.AsciiArt(); }
        }

        public string Tag { get { return GetType().Name; } }

        /// <summary>
        /// Set on the target by FlyIn to the block landing on it, and cleared when that fly-in ends
        /// or is fast-forwarded; CanBurst checks it.
        /// </summary>
        public AbstractBlockController FlyInComingBlock { get; private set; }
        public AbstractBlockController FlyInTargetBlock { get; private set; }

        protected bool IsReturningAllBlocks
        {
            get { return GameManager.Instance.Board.IsReturningAllBlocks; }
        }

        protected CSUniverseData Universe
        {
            get { return Logic.Manager<Main>.Instance.Universe; }
        }

        protected BoardController Board
        {
            get { return GameManager.Instance.Board; }
        }

        /// <summary>
        /// True only while a Hint sequence is both registered as active and playing.
        /// </summary>
        public bool IsBlockHinting
        {
            get
            {
                RavenSequence sequence = GetSequence(SequenceType.Hint);
                if (sequence == null)
                    return false;
                return sequence.Playing;
            }
        }

        SequencesPoolManager SequencesPoolManager
        {
            get { return Logic.Manager<Main>.Instance.Pools.SequencesPoolManager; }
        }

        protected BlocksPoolManager BlocksPoolManager
        {
            get { return Logic.Manager<Main>.Instance.Pools.BlocksPoolManager; }
        }

        protected bool IsDimmed;

        /// <summary>
        /// Records Time.time when FlyIn starts.
        /// </summary>
        protected float DebugStartFlyInTime;

        // The sequence type the running fly-in plays under, for FlyInFastforward to end it.
        SequenceType FlyInSequenceType;

        /// <summary>
        /// Stores the renderer's local position, world euler angles and local scale so
        /// ResetTransform can restore them each time the block leaves the pool.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (BlockRenderer != null)
            {
                BlockRendererOriginalPosition = BlockRenderer.transform.localPosition;
                BlockRendererOriginalRotation = BlockRenderer.transform.eulerAngles;
                BlockRendererOriginalScale = BlockRenderer.transform.localScale;
            }
        }

        public void UpdateName(PositionIndex newPosition)
        {
        }

        public void SetParent(Transform parent)
        {
            transform.SetParent(parent, false);
        }

        /// <summary>
        /// Returns the block to the block pool rather than destroying it; the pool push runs
        /// OnPoolPush.
        /// </summary>
        public void DestroySelf()
        {
            BlocksPoolManager.Push(this);
        }

        /// <summary>
        /// Morphs this block in and, when a block is being replaced, morphs the old one out;
        /// MorphOut's end handler returns the old block to the pool.
        /// </summary>
        public void Place(float duration, AbstractBlockController oldBlock)
        {
            Board.SetAnimEndTimestamp(duration);
            MorphIn();
            if (oldBlock == null)
                return;
            oldBlock.MorphOut();
        }

        /// <summary>
        /// Pop sequence animates the root object; its end handler does nothing here.
        /// </summary>
        public virtual void Pop(float duration, bool playWithDelay = false)
        {
            RavenSequence sequence = PopSequence(SequenceType.Pop);
            sequence.SetActorParameter(RootActorName, gameObject);
            // playWithDelay true passes a null bookmark, which PlaySequence treats like empty and
            // plays from the start; false starts at the "NO_DELAY" bookmark.
            PlaySequence(sequence, OnPopSequenceEnd, playWithDelay ? null : "NO_DELAY");

            Board.SetAnimEndTimestamp(duration);
        }

        /// <summary>
        /// Moves the block to the overlay layer while popping; OnBoosterPopSequenceEnd moves it
        /// back to the board layer only if it is dimmed.
        /// </summary>
        public virtual void BoosterPop(float duration)
        {
            RavenSequence sequence = PopSequence(SequenceType.BoosterPop);

            sequence.SetActorParameter(RootActorName, gameObject);
            sequence.SetActorParameter(BlockRendererActorName, BlockRenderer.gameObject);
            sequence.SetActorParameter(GlowRendererActorName, GlowBlockRenderer.gameObject);

            SetLayerToOverlay();

            PlaySequence(sequence, OnBoosterPopSequenceEnd);
            Board.SetAnimEndTimestamp(duration);
        }

        /// <summary>
        /// Particles stop before the Disappear sequence plays; its end handler updates the
        /// CollectAll goal and then does the same cleanup and pool return as a burst.
        /// </summary>
        public virtual void Disappear()
        {
            RavenSequence sequence = PopSequence(SequenceType.Disappear);

            StopAllParticles();
            sequence.SetActorParameter(RootActorName, gameObject);
            PlaySequence(sequence, OnDisappearSequenceEnd);

            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.ClearBlockDuration);
        }

        /// <summary>
        /// Plays the same Disappear effect without binding the root actor or attaching an end
        /// handler, so the block itself is neither cleaned from the board nor returned to the pool.
        /// </summary>
        public void DisappearVFXOnly()
        {
            RavenSequence sequence = PopSequence(SequenceType.Disappear);

            StopAllParticles();
            PlaySequence(sequence, null);

            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.ClearBlockDuration);
        }

        /// <summary>
        /// When a block is flying onto this one, fast-forwards it to land (and burst it when
        /// burstInfo is given) and returns false so the caller skips its own action.
        /// </summary>
        protected bool CanBurst(BurstEventData burstInfo = null)
        {
            if (FlyInComingBlock != null)
            {
                FlyInComingBlock.FlyInFastforward(burstInfo);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Bursting is redirected: if something is flying onto this block, the incoming block is
        /// snapped in and burst with the same info instead, and this block does nothing.
        /// </summary>
        public virtual void Burst(BurstEventData burstInfo, bool soundOn)
        {
            if (!CanBurst(burstInfo)) return;

            // Releases any MoveLanding sequence still held so it no longer animates the block
            // during the burst.
            PushSequence(SequenceType.MoveLanding);
            
            SetBurstSequenceType(burstInfo);
            SetBurstSequenceParameters(burstInfo);
            BurstSequence.SetActorParameter(BlockRendererActorName, BlockRenderer.gameObject);
            PlaySequence(BurstSequence, OnBurstSequenceEnd);

            // Only the combo epicenter block plays the combo explosion, so one explosion plays per
            // combo rather than one per block.
            if (burstInfo.ComboEpicenter) PlayComboExplosion(burstInfo);

            Board.SetAnimEndTimestamp(burstInfo.Duration);
        }

        /// <summary>
        /// Plays the burst effect detached from the block's lifecycle: the sequence is parented to
        /// the block's parent, placed at the block's current position, and no end handler cleans up
        /// or returns the block.
        /// </summary>
        public void BurstVFXOnly(BurstEventData burstInfo)
        {
            PushSequence(SequenceType.MoveLanding);

            SetBurstSequenceType(burstInfo, false);
            SetBurstSequenceParameters(burstInfo);
            // With parentUnderBlock false the holder sits under the parent with its local
            // transform kept, so its world position is set from the block's here.
            BurstSequence.transform.position = transform.position;
            PlaySequence(BurstSequence);

            Board.SetAnimEndTimestamp(burstInfo.Duration);
        }

        public void TriggerBombPowerUpEffect()
        {
            PopAndPlaySequence(SequenceType.BombPowerUp);
        }

        public void BombEffectDisappearSEQ()
        {
            Disappear();
        }

        private void OnBlockLandedOnSelf(AbstractBlockController flyingBlock, BurstEventData burstInfo)
        {
            flyingBlock.Burst(burstInfo, true);
        }

        protected RavenSequence BurstSequence;

        /// <summary>
        /// Virtual hook that pops the burst sequence into BurstSequence; Burst and BurstVFXOnly
        /// read that field right after calling it.
        /// </summary>
        protected virtual void SetBurstSequenceType(BurstEventData burstInfo, bool parentUnderBlock = true)
        {
            BurstSequence = PopSequence(BurstSequenceType, parentUnderBlock);
        }

        protected virtual void SetBurstSequenceParameters(BurstEventData burstInfo)
        {
            if (burstInfo.HasCombo())
            {
                //play combo text anim
                RavenSequence sequence = PopSequence(SequenceType.NormalCombo);
                // Combo counts above 8 are clamped: NormalCombo 5 passes 5, NormalCombo 12 passes
                // 8.
                sequence.SetIntParameter("NormalCombo", burstInfo.NormalCombo <= 8 ? burstInfo.NormalCombo : 8);
                PlaySequence(sequence);
            }
        }

        /// <summary>
        /// Chooses BigComboBurst for a big combo burst and ComboBurstMain otherwise, lets
        /// subclasses set parameters, then plays it.
        /// </summary>
        protected virtual void PlayComboExplosion(BurstEventData burstInfo)
        {
            RavenSequence sequence = burstInfo.IsBurstType(BurstType.BigComboBurst)
                ? PopSequence(SequenceType.BigComboBurst)
                : PopSequence(SequenceType.ComboBurstMain);

            SetComboExplosionSequenceParameters(sequence, burstInfo);

            // Rocket-triggered bursts set BurstByRocket and start at the "NO_DELAY" bookmark;
            // others play from the start.
            if (IsBurstByRocket(burstInfo))
            {
                sequence.SetBoolParameter("BurstByRocket", true);
                PlaySequence(sequence, null, "NO_DELAY");
            }
            else
            {
                sequence.SetBoolParameter("BurstByRocket", false);
                PlaySequence(sequence);
            }

        }

        protected virtual void SetComboExplosionSequenceParameters(RavenSequence sequence, BurstEventData burstInfo)
        {
            //block overrides
        }

        /// <summary>
        /// Hint is one of two types PopSequence lets a block pop again while active, finishing the
        /// running hint and replaying the same sequence.
        /// </summary>
        public virtual void Hint(bool loop = false, bool hintOnce = false)
        {
            RavenSequence sequence = PopSequence(SequenceType.Hint);

            if (loop)
            {
                sequence.Loop = true;
            }
            sequence.SetBoolParameter("HintOnce", hintOnce);

            sequence.SetActorParameter(GraphicsHolderActorName, GraphicsHolder);
            sequence.SetActorParameter(GlowRendererActorName, GlowBlockRenderer.gameObject);

            PlaySequence(sequence, OnHintSequenceEnd);
        }

        /// <summary>
        /// Clears Loop before finishing so PushSequence(SequenceType) no longer treats this hint as
        /// an ongoing looped hint.
        /// </summary>
        public virtual void StopHinting()
        {
            RavenSequence sequence = GetSequence(SequenceType.Hint);
            if (sequence != null)
            {
                sequence.Loop = false;
                FinishPlayingSequence(sequence);
            }
        }

        /// <summary>
        /// Shake can be retriggered while still shaking; the block stays on the overlay layer until
        /// OnShakeSequenceEnd moves it back to the board layer.
        /// </summary>
        public virtual void Shake()
        {
            RavenSequence sequence = PopSequence(SequenceType.Shake);
            sequence.SetActorParameter(RootActorName, gameObject);
            
            SetLayerToOverlay();
            PlaySequence(sequence, OnShakeSequenceEnd);

            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.IllegalMoveAnimTime);
        }

        /// <summary>
        /// Animates this block from a UI element (or, for BoosterPop, from the target itself) to
        /// the target block's cell, linking the two blocks until the fly-in ends.
        /// </summary>
        public void FlyIn(CreateType type, AbstractBlockController targetBlock,
                          Vector3 initScale, Action onEnd = null)
        {
            DebugStartFlyInTime = Time.time;
            FlyInTargetBlock = targetBlock;
            // The back-link lets CanBurst on the target fast-forward this block if the target is
            // burst mid-flight.
            targetBlock.FlyInComingBlock = this;
            if (targetBlock.BlockType == BlockType.Shifter)
            {
            }
            Assert.NotNull(targetBlock, "FlyIn need target block to know where to land!");
            // Later checks win: Bucket maps to BucketFlyIn, BucketFast to BucketFlyInFast,
            // PowerBar to FlyInPowerbar, BoosterPop to BoosterPop, every other type to FlyIn.
            SequenceType sequenceType = SequenceType.FlyIn;
            if (type == CreateType.PowerBar)
            {
                sequenceType = SequenceType.FlyInPowerbar;
            }
            if (type == CreateType.Bucket)
            {
                sequenceType = SequenceType.BucketFlyIn;
            }
            if (type == CreateType.BucketFast)
            {
                sequenceType = SequenceType.BucketFlyInFast;
            }
            if (type == CreateType.BoosterPop)
            {
                sequenceType = SequenceType.BoosterPop;
            }
            FlyInSequenceType = sequenceType;
            RavenSequence sequence = PopSequence(sequenceType);
            // Applies the caller's starting scale before play; the BoosterPop branch below
            // overwrites it with (0, 0, 1) on the transform while the InitialScale parameter still
            // carries initScale.
            gameObject.transform.localScale = initScale;
            Camera startCamera = GameUiController.Instance.UICamera;
            Camera endCamera = GameManager.Instance.GameCamera;
            Transform startTransform = null;

            if (type == CreateType.PowerBar)
            {
                startTransform = GameUiController.Instance.PowerBarUITargetObject;

                sequence.SetActorParameter(GlowRendererActorName, GlowBlockRenderer.gameObject);
                sequence.SetActorParameter(GraphicsHolderActorName, GraphicsHolder.gameObject);
            }
            else if (type == CreateType.Bucket || type == CreateType.BucketFast)
            {
                startTransform = GameUiController.Instance.BucketTargetObject;
                sequence.SetActorParameter("BucketBlock",
                                           GameManager.Instance.BucketController.BlockPrevious.gameObject);
            }
            else if (type == CreateType.BoosterPop)
            {
                // A booster-pop block starts flat at the target's own position, and since both
                // start and end use the game camera, no UI-to-world conversion is involved.
                transform.localScale = new Vector3(0, 0, 1);
                sequence.SetActorParameter(GraphicsHolderActorName, GraphicsHolder.gameObject);
                sequence.SetActorParameter(GlowRendererActorName, GlowBlockRenderer.gameObject);
                startTransform = targetBlock.transform;
                startCamera = endCamera;
            }
            else
            {
                startTransform = GameUiController.Instance.MovesUITargetObject;
                sequence.SetActorParameter(GlowRendererActorName, GlowBlockRenderer.gameObject);
                // Default fly-in from the moves UI tints the glow at full alpha through the
                // subclass hook.
                SetParameterGlowTintColor(sequence, 1.0f);
            }
            Assert.NotNull(startCamera, "startCamera");
            Assert.NotNull(endCamera, "endCamera");
            Assert.NotNull(startTransform, "startTransform");

            OnFlyInEndAction = onEnd;
            SetLayerToOverlay();

            sequence.SetObjectParameter(StartCameraParameterName, startCamera);
            sequence.SetObjectParameter(EndCameraParameterName, endCamera);
            sequence.SetObjectParameter(StartTransformParameterName, startTransform);
            sequence.SetObjectParameter(EndTransformParameterName, targetBlock.transform);
            sequence.SetActorParameter(RootActorName, gameObject);
            sequence.SetVectorParameter(InitialScaleParameterName, initScale);
            sequence.SetBoolParameter("TargetExistsCondition", targetBlock != null && BlockType != BlockType.Shifter);
            sequence.SetActorParameter("OldBlockGraphicHolder", targetBlock.GraphicsHolder.gameObject);

            // Both the game-over and animation end timestamps are pushed out by the sequence's own
            // duration, converted to float.
            Board.SetGameOverEndTimestamp((float)sequence.Duration);
            Board.SetAnimEndTimestamp((float)sequence.Duration);

            PlaySequence(sequence, OnFlyInSequenceEnd);
        }

        /// <summary>
        /// This snaps a flying block onto its target and ends its fly-in immediately, whichever
        /// sequence type (top, powerbar, bucket, booster pop) it flies in under.
        /// </summary>
        void FlyInFastforward(BurstEventData burstInfo = null)
        {
            // Looks up the running fly-in by the stored FlyInSequenceType; if none is active the
            // call throws.
            RavenSequenceHolder sequenceHolder;
            ActiveSequences.TryGetValue((int)FlyInSequenceType, out sequenceHolder);

            if (sequenceHolder == null)
            {
                throw new Exception("Fly in fastforward is meant to be called while " +
                                    "block is flying in! block=" + gameObject.name);
            }

            // The target is unlinked first, so a Burst call below on the target side no longer
            // sees an incoming block.
            FlyInTargetBlock.FlyInComingBlock = null;
            transform.localPosition = FlyInTargetBlock.transform.localPosition;
            transform.localScale = Vector3.one;
            transform.rotation = Quaternion.identity;

            // Uses the same play call FinishPlayingSequence makes on a playing sequence, but
            // leaves e_OnEndDelegate attached, so PushSequence and OnFlyInSequenceEnd stay
            // registered on it.
            sequenceHolder.Sequence.Play(false, true);

            // Bursts this block, not the target, when the fast-forward came from a burst of the
            // target.
            if (burstInfo != null)
            {
                Burst(burstInfo, true);
            }
        }

        /// <summary>
        /// Animates the block from its cell to the goal UI element for its type, then removes it
        /// from the board and returns it to the pool in OnFlyOutSequenceEnd.
        /// </summary>
        public virtual void FlyOut(BlockType blockType, Action onEnd = null, Action onFlyOutLanded = null)
        {
            // While the board returns all blocks, nothing happens: no sequence plays and neither
            // callback is stored or invoked.
            if (IsReturningAllBlocks) return;
            // Releases any morph and landing sequences still held so they no longer move the block
            // during the fly-out.
            PushSequence(SequenceType.MorphInOut);
            PushSequence(SequenceType.MoveLanding);
            SequenceType sequenceType;
            switch (blockType)
            {
                case BlockType.Color:
                    sequenceType = SequenceType.ColorFlyOut;
                    break;
                default:
                    sequenceType = SequenceType.FlyOut;
                    break;
            }
            RavenSequence sequence = PopSequence(sequenceType);

            Camera startCamera = GameManager.Instance.GameCamera;
            Camera endCamera = GameUiController.Instance.UICamera;
            // The goal target comes from this block's own BlockType property, while the blockType
            // argument only picks the sequence and the BlockType int parameter.
            Transform endTransform = GameUiController.Instance.GetGoalUITargetObject(BlockType);
            // Curve tangent pointing back across the horizontal gap; see GetFlyoutStartTangent.
            Vector4 startTangent = GetFlyoutStartTangent(transform.position, endTransform.position);

            Assert.NotNull(startCamera, "startCamera");
            Assert.NotNull(endCamera, "endCamera");
            Assert.NotNull(endTransform, "endTransform");

            OnFlyOutEndAction = onEnd;
            OnFlyOutLandedAction = onFlyOutLanded;

            SetLayerToOverlay();

            sequence.SetObjectParameter(StartCameraParameterName, startCamera);
            sequence.SetObjectParameter(EndCameraParameterName, endCamera);
            sequence.SetObjectParameter(EndTransformParameterName, endTransform);
            sequence.SetVectorParameter(StartPositionParameterName, transform.position);
            sequence.SetActorParameter(RootActorName, gameObject);
            sequence.SetActorParameter(GraphicsHolderActorName, GraphicsHolder);
            sequence.SetVectorParameter("StartTangent", startTangent);

            // Only Undertile (0) and Button (1) set the BlockType int; other types leave it unset.
            switch (blockType)
            {
                case BlockType.Undertile:
                    sequence.SetIntParameter("BlockType", 0);
                    break;
                case BlockType.Button:
                    sequence.SetIntParameter("BlockType", 1);
                    break;
            }

            // Uses the configured fly-out time rather than the sequence's duration for both
            // timestamps.
            Board.SetGameOverEndTimestamp(Universe.BlockTimingConfigs.BlockFlyOutAnimTime);
            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.BlockFlyOutAnimTime);
            PlaySequence(sequence, OnFlyOutSequenceEnd);
        }

        /// <summary>
        /// Scales the renderer to zero so the MORPH_IN part of the MorphInOut sequence grows it
        /// from nothing.
        /// </summary>
        public void MorphIn()
        {
            BlockRenderer.transform.localScale = Vector3.zero;
            SetLayerToOverlay();
            PopAndPlaySequence(SequenceType.MorphInOut, OnMorphInSequenceEnd, "MORPH_IN");
            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.PlaceDuration);
        }

        public void MorphOut()
        {
            SetLayerToOverlay();
            // Ends the running MorphInOut first, since PopSequence throws for any type other than
            // Shake or Hint that is still registered as active.
            FinishPlayingSequence(SequenceType.MorphInOut);
            PopAndPlaySequence(SequenceType.MorphInOut, OnMorphOutSequenceEnd, "MORPH_OUT");
            Board.SetAnimEndTimestamp(Universe.BlockTimingConfigs.PlaceDuration);
        }

        public virtual void ShowAttachment() { }

        /// <summary>
        /// Ends any landing motion, then plays the dissolve directly without an end handler; the
        /// PushSequence hook attached in PopSequence is the only one on it.
        /// </summary>
        public virtual void FireTouched(FireLineReachedEventData fireReachedInfo)
        {
            FinishPlayingSequence(SequenceType.MoveLanding);
            RavenSequence sequence = PopSequence(SequenceType.BlockDissolve);
            // Subclasses may add actors beyond the renderer to FireTouchActorList before the list
            // is bound.
            SetFireTouchedSequenceActors();
            sequence.SetActorListParameter(BlockRendererActorName, FireTouchActorList);
            sequence.SetFloatParameter("delay", GetFireTouchedDelay(fireReachedInfo.Index));
            sequence.SetBoolParameter("isSource", fireReachedInfo.IsFireReachedSource);
            StopAllParticles();
            sequence.Play();
        }

        /// <summary>
        /// Rows count from 0; the delay is (BoardHeight − row) × 1.25 / BoardHeight, e.g.
        /// BoardHeight 10 and row 2 give 8 × 0.125 = 1.0 seconds, row 0 gives 1.25.
        /// </summary>
        float GetFireTouchedDelay(PositionIndex blockIndex)
        {
            float boardHeight = Board.BoardHeight;
            float effectDuration = 1.25f / boardHeight;
            return (boardHeight - blockIndex.Row) * effectDuration;
        }

        /// <summary>
        /// Appends, so each call adds another entry; OnPoolPush clears the list.
        /// </summary>
        public virtual void SetFireTouchedSequenceActors()
        {
            FireTouchActorList.Add(BlockRenderer.gameObject);
        }

        /// <summary>
        /// Plays the trash-dump animation on the graphics holder with no end handler, leaving the
        /// block's lifecycle to the caller.
        /// </summary>
        public void TrashDump()
        {
            RavenSequence sequence = PopSequence(SequenceType.TrashDump);
            sequence.SetActorParameter(GraphicsHolderActorName, GraphicsHolder);
            sequence.Play();
        }
		
		#region sequence end handlers

		protected virtual void OnPopSequenceEnd(RavenSequence sequence)
        {
        }

        /// <summary>
        /// A dimmed block returns to the board layer after its booster pop; an undimmed one stays
        /// on the overlay layer.
        /// </summary>
        protected virtual void OnBoosterPopSequenceEnd(RavenSequence sequence)
        {
            if (IsDimmed)
            {
                SetLayerToBoard();
            }
        }

        /// <summary>
        /// Shared cleanup for burst and disappear: clears the actor list on BurstSequence, drops
        /// the board's reference at LastPositionIndex and returns the block to the pool.
        /// </summary>
        protected virtual void OnBurstSequenceEnd(RavenSequence sequence)
        {
            // Called without burst info, so a block still flying onto this one is snapped into
            // place but not burst.
            CanBurst();

            if (BurstSequence != null)
            {
                BurstSequence.ClearActorListParameter(BlockRendererActorName);
            }
            GameManager.Instance.Board.CleanupBlockReference(this, LastPositionIndex);
            DestroySelf();
        }

        protected virtual void OnDisappearSequenceEnd(RavenSequence sequence)
        {
            GameManager.Instance.UpdateGoalDelayed(GoalType.CollectAll);
            OnBurstSequenceEnd(sequence);
        }

        protected virtual void OnShakeSequenceEnd(RavenSequence sequence)
        {
            SetLayerToBoard();
        }

        protected virtual void OnHintSequenceEnd(RavenSequence sequence)
        {
        }

        /// <summary>
        /// Runs the caller's callback first, then unlinks both blocks and returns this block to the
        /// board layer.
        /// </summary>
        protected void OnFlyInSequenceEnd(RavenSequence sequence)
        {
            if (OnFlyInEndAction != null)
            {
                OnFlyInEndAction();
            }

            FlyInTargetBlock.FlyInComingBlock = null;
            FlyInTargetBlock = null;

            SetLayerToBoard();
        }

        Action OnFlyInEndAction;

        /// <summary>
        /// Runs the caller's end callback before the block's board reference is dropped and the
        /// block is returned to the pool.
        /// </summary>
        protected virtual void OnFlyOutSequenceEnd(RavenSequence sequence)
        {
            if (OnFlyOutEndAction != null)
            {
                OnFlyOutEndAction();
            }

            SetLayerToBoard();

            Board.CleanupBlockReference(this, LastPositionIndex);
            DestroySelf();
        }

        /// <summary>
        /// Invoked from outside this class when the flying block reaches the goal; it only forwards
        /// to the callback stored by FlyOut.
        /// </summary>
        public virtual void OnFlyOutLandedSEQ()
        {
            if (OnFlyOutLandedAction != null) OnFlyOutLandedAction();
        }

        Action OnFlyOutEndAction;
        Action OnFlyOutLandedAction;

        protected virtual void OnMorphInSequenceEnd(RavenSequence sequence)
        {
            SetLayerToBoard();
        }

        /// <summary>
        /// Only the outgoing block of Place reaches this handler, so morphing out always ends with
        /// the block back in the pool.
        /// </summary>
        protected virtual void OnMorphOutSequenceEnd(RavenSequence sequence)
        {
            SetLayerToBoard();
            DestroySelf();
        }

		#endregion
		
        
        Action<AbstractBlockController, BurstEventData> OnBlockLandedOnSelfAction;

        /// <summary>
        /// Dimmed true puts the block on the board layer, false on the overlay layer; IsDimmed also
        /// drives OnBoosterPopSequenceEnd.
        /// </summary>
        public virtual void SetDimmed(bool dimmed)
        {
            Assert.NotNull(BlockRenderer, "BlockRenderer");
            IsDimmed = dimmed;
            if (dimmed == false)
            {
                SetLayerToOverlay();
                return;
            }
            SetLayerToBoard();
        }

        public bool IsSequenceActive(SequenceType sequenceType)
        {
            return GetSequenceHolder(sequenceType) != null;
        }

        RavenSequenceHolder GetSequenceHolder(SequenceType sequenceType)
        {
            RavenSequenceHolder sequenceHolder;

            if (ActiveSequences.TryGetValue((int)sequenceType, out sequenceHolder))
            {
                return sequenceHolder;
            }

            return null;
        }

        RavenSequence GetSequence(SequenceType sequenceType)
        {
            RavenSequenceHolder sequenceHolder = GetSequenceHolder(sequenceType);
            if (sequenceHolder != null)
            {
                return sequenceHolder.Sequence;
            }

            return null;
        }

        /// <summary>
        /// Binds the block renderer as the gpBlock actor, which MorphIn, MorphOut and the bomb
        /// power-up use.
        /// </summary>
        protected void PopAndPlaySequence(SequenceType type,
                                          Action<RavenSequence> onEnd = null,
                                          string bookmark = "")
        {
            RavenSequence sequence = PopSequence(type);
            sequence.SetActorParameter(BlockRendererActorName, BlockRenderer.gameObject);
            PlaySequence(sequence, onEnd, bookmark);
        }

        /// <summary>
        /// onEnd is added to the sequence's end delegate alongside the PushSequence hook that
        /// PopSequence attached.
        /// </summary>
        protected void PlaySequence(RavenSequence sequence, Action<RavenSequence> onEnd = null, string bookmark = "")
        {
            if (onEnd != null)
            {
                sequence.e_OnEndDelegate += onEnd;
            }
            // A null or empty bookmark plays from the start; otherwise playback starts at the
            // named bookmark.
            if (string.IsNullOrEmpty(bookmark))
            {
                sequence.Play();
            }
            else
            {
                sequence.Play(bookmark);
            }
        }

        /// <summary>
        /// Returns the sequence for a type, reusing the active one for Shake and Hint and otherwise
        /// taking a fresh holder from the pool and registering it.
        /// </summary>
        protected RavenSequence PopSequence(SequenceType type, bool parentUnderBlock = true)
        {
            RavenSequenceHolder sequenceHolder = GetSequenceHolder(type);

            if (sequenceHolder != null)
            {
                // Any other type still registered as active is an error, since ActiveSequences
                // keeps one holder per type.
                if (type != SequenceType.Shake
                    && type != SequenceType.Hint
                    && sequenceHolder != null)
                {
                    throw new Exception("Sequence already active. Reusing supported " +
                        "only for Shake and Hint! sequence=" + sequenceHolder.Sequence.name +
                        ", block=" + gameObject.name);
                }

                // FinishPlayingSequence also clears the end delegate, including the PushSequence
                // hook added when the holder was first popped.
                FinishPlayingSequence(sequenceHolder.Sequence);
            }
            else
            {
                // Pooled holders must be idle; a playing one throws.
                sequenceHolder = SequencesPoolManager.Pop(type);
                RavenSequence sequence = sequenceHolder.Sequence;

                if (sequence.Playing)
                {
                    throw new Exception("Sequence not expected to play while in pool! sequence=" +
                  sequence + ", block=" + gameObject.name);
                }

                // Dictionary.Add would also throw on a duplicate key, which the branch above rules
                // out.
                ActiveSequences.Add((int)type, sequenceHolder);

                // Method group resolves to the RavenSequence overload, so when the sequence ends
                // its holder is removed and returned to the pool.
                sequence.e_OnEndDelegate += PushSequence;

                // Parenting with worldPositionStays false keeps the holder's local transform, so
                // by default the effect follows the block; detached effects go under the block's
                // parent instead.
                if (parentUnderBlock)
                {
                    sequenceHolder.transform.SetParent(transform, false);
                }
                else
                {
                    sequenceHolder.transform.SetParent(transform.parent, false);
                }
            }

            Assert.NotNull(sequenceHolder, "sequenceHolder");
            Assert.NotNull(sequenceHolder.Sequence, "sequenceHolder.Sequence");

            return sequenceHolder.Sequence;
        }

        /// <summary>
        /// Releases the active sequence of a type if any; a looping hint is left running.
        /// </summary>
        protected void PushSequence(SequenceType sequenceType)
        {
            RavenSequence sequence = GetSequence(sequenceType);
            if (sequence != null)
            {
                if (sequenceType == SequenceType.Hint && sequence.Loop == true)
                {
                    return; //ignore because hinting is currently active
                }

                PushSequence(sequence);
            }
        }

        /// <summary>
        /// Finds the holder by searching ActiveSequences for the sequence, ends it, unregisters it
        /// by the holder's SequenceType, resets Loop and returns the holder to the pool; a sequence
        /// not held by this block throws.
        /// </summary>
        protected void PushSequence(RavenSequence sequence)
        {
            RavenSequenceHolder sequenceHolder = null;
            foreach (RavenSequenceHolder holder in ActiveSequences.Values)
            {
                if (holder == null)
                {
                    throw new Exception("Dictionary value must exist! gameObject=" + gameObject.name);
                }
                if (holder.Sequence == null)
                {
                    throw new Exception("SequenceHolder must have RavenSequence! " +
                        "SequenceHolder=" + holder.name + " gameObject=" + gameObject.name);
                }
                if (sequence == holder.Sequence)
                {
                    sequenceHolder = holder;
                    break;
                }
            }

            if (sequenceHolder == null)
            {
                throw new Exception("Sequence holder trying to remove, must be on list of active " +
                   "sequences! sequence=" + sequence.name + " gameObject=" + gameObject.name);
            }

            // Ends playback and clears every end handler before the holder is reused.
            FinishPlayingSequence(sequence);

            ActiveSequences.Remove((int)sequenceHolder.SequenceType);
            sequence.Loop = false;
            SequencesPoolManager.Push(sequenceHolder);
        }

        /// <summary>
        /// Releases every held sequence; runs from OnPoolPush so a block never enters the pool
        /// still owning sequences.
        /// </summary>
        public void PushAllSequences()
        {
            // Iterates a copy of the values, and the dictionary is emptied once after the loop
            // rather than entry by entry.
            List<RavenSequenceHolder> sequenceHolders = new List<RavenSequenceHolder>(ActiveSequences.Values);

            foreach (RavenSequenceHolder holder in sequenceHolders)
            {
                if (holder == null)
                {
                    throw new Exception("Dictionary value must exist! gameObject=" + gameObject.name);
                }

                if (holder.Sequence == null)
                {
                    throw new Exception("SequenceHolder must have RavenSequence! " +
                        "SequenceHolder=" + holder.name + " gameObject=" + gameObject.name);
                }

                FinishPlayingSequence(holder.Sequence);
                SequencesPoolManager.Push(holder);
            }

            ActiveSequences.Clear();
        }

        protected void FinishPlayingSequence(SequenceType seqeunceType)
        {
            RavenSequence sequence = GetSequence(seqeunceType);
            if (sequence != null)
            {
                FinishPlayingSequence(sequence);
            }
        }

        /// <summary>
        /// Only a playing sequence is played to its end; the end delegate is cleared in either
        /// case.
        /// </summary>
        protected void FinishPlayingSequence(RavenSequence sequence)
        {
            if (sequence.Playing)
            {
                sequence.Play(false, true);
            }

            sequence.e_OnEndDelegate = null;
        }

        /// <summary>
        /// Clears only systems that are playing; a null list is skipped.
        /// </summary>
        void ClearAllParticles()
        {
            if (ParticleSystemList == null) return;
            for (int i = 0; i < ParticleSystemList.Length; i++)
            {
                ParticleSystem particle = ParticleSystemList[i];
                if (particle.isPlaying)
                {
                    particle.Clear();
                }
            }
        }

        /// <summary>
        /// Stops (rather than clears) every playing system in ParticleSystemList.
        /// </summary>
        protected void StopAllParticles()
        {
            for (int i = 0; i < ParticleSystemList.Length; i++)
            {
                ParticleSystem particle = ParticleSystemList[i];
                if (particle.isPlaying)
                {
                    particle.Stop();
                }
            }
        }

        protected void SetParticlesRandomSeed()
        {
            for (int i = 0; i < ParticleSystemList.Length; i++)
            {
                // The int overload excludes the upper bound, so seeds range from 0 to 9999998.
                ParticleSystemList[i].randomSeed = (uint)Random.Range(0, 9999999);
            }
        }

        #region override pool

        /// <summary>
        /// Resets per-use state when the block is taken from the pool, so links, position history
        /// and the burst sequence from a previous use do not carry over.
        /// </summary>
        internal override void OnPoolPop()
        {
            base.OnPoolPop();

            FlyInComingBlock = null;
            FlyInTargetBlock = null;
            // Sets the backing field directly, so the next LastPositionIndex assignment is
            // accepted without a column check.
            lastPositionIndex = null;
            BurstSequence = null;
            ResetTransform();
        }

        /// <summary>
        /// Releases sequences, particles and fire-touch actors before the block is stored, then
        /// restores its default layer.
        /// </summary>
        internal override void OnPoolPush()
        {
            base.OnPoolPush();

            PushAllSequences();
            ClearAllParticles();

            FireTouchActorList.Clear();

            if (IsDefaultLayerOverlay)
            {
                SetLayerToOverlay();
            }
            else
            {
                SetLayerToBoard();
            }
        }

        /// <summary>
        /// Restores root and graphics holder to identity, unit scale and origin, and the renderer
        /// to the values captured in Awake.
        /// </summary>
        private void ResetTransform()
        {
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;

            if (GraphicsHolder != null)
            {
                GraphicsHolder.transform.localScale = Vector3.one;
                GraphicsHolder.transform.localRotation = Quaternion.identity;
                GraphicsHolder.transform.localPosition = new Vector3(0, 0, 0);
            }

            if (BlockRenderer != null)
            {
                BlockRenderer.transform.localPosition = BlockRendererOriginalPosition.Value;
                BlockRenderer.transform.eulerAngles = BlockRendererOriginalRotation.Value;
                BlockRenderer.transform.localScale    = BlockRendererOriginalScale.Value;
            }
        }
        #endregion

        public virtual void SetLayerToOverlay()
        {
            SetLayerRecursively(gameObject, UtilsUI.LayerOverlay);
        }

        public virtual void SetLayerToBoard()
        {
            SetLayerRecursively(gameObject, UtilsUI.LayerBoard);
        }

        /// <summary>
        /// Depth-first: sets the layer on the object and then on every descendant; a null object or
        /// child is skipped.
        /// </summary>
        private void SetLayerRecursively(GameObject obj, int newLayer)
        {
            if (null == obj)
            {
                return;
            }

            obj.layer = newLayer;

            foreach (Transform child in obj.transform)
            {
                if (null == child)
                {
                    continue;
                }
                SetLayerRecursively(child.gameObject, newLayer);
            }
        }

        /// <summary>
        /// Moves the renderer up by pivot and the graphics holder down by the same amount, e.g.
        /// pivot 0.5 on zero positions gives renderer y 0.5 and holder y −0.5.
        /// </summary>
        public void ChangePivot(float pivot)
        {
            Vector3 blockPosition = BlockRenderer.transform.localPosition;
            Vector3 graphicsHolderPosition = GraphicsHolder.transform.localPosition;
            blockPosition.y += pivot;
            graphicsHolderPosition.y -= pivot;
            BlockRenderer.transform.localPosition = blockPosition;
            GraphicsHolder.transform.localPosition = graphicsHolderPosition;
        }

        /// <summary>
        /// Sets both local positions to zero rather than to the values captured in Awake.
        /// </summary>
        public void ResetPivot()
        {
            BlockRenderer.transform.localPosition = Vector3.zero;
            GraphicsHolder.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Tangent x is the negated horizontal offset and y is −3, e.g. start x 2 and end x −1 give
        /// (−3, −3, 0, 0); Vector3 arguments arrive with w 0.
        /// </summary>
        Vector4 GetFlyoutStartTangent(Vector4 startPosition, Vector4 endPosition)
        {
            float positionSigned = startPosition.x - endPosition.x;

            Vector4 startTangent = Vector4.zero;
            startTangent.x = -positionSigned;
            startTangent.y = -3.0f;

            return startTangent;
        }

        /// <summary>
        /// A null or empty parent list means not a rocket burst; otherwise only the first parent's
        /// type is checked.
        /// </summary>
        bool IsBurstByRocket(BurstEventData burstInfo)
        {
            if (burstInfo.BurstParents == null)
                return false;
            if (burstInfo.BurstParents.Count == 0)
                return false;
            BlockType type = burstInfo.BurstParents[0].BlockData.BlockType;

            return type == BlockType.SingleRocket || type == BlockType.BoxOfRockets;
        }

        /// <summary>
        /// Shows or hides the particle system game objects; a null list is skipped.
        /// </summary>
        protected void SetParticlesVisibility(bool visibility)
        {
            if (ParticleSystemList != null)
            {
                for (int i = 0; i < ParticleSystemList.Length; i++)
                {
                    ParticleSystemList[i].gameObject.SetActive(visibility);
                }
            }
        }

        public virtual void SetParameterGlowTintColor(RavenSequence sequence, float alpha = 1.0f)
        {

        }
    }
}
