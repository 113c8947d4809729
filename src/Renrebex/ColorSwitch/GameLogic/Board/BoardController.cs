/*
 * Keeps a rows by columns by layers grid of block controllers in step with the game logic and
 * animates it by replaying timed board events. HandleBoardEvents fills EventsQueue; each frame
 * OnPreUpdate calls OnMyUpdate, which sends due events through HandleBoardEventHub to handlers
 * that create, move, burst and clear blocks and update the grid as they go. In fast-forward, only
 * Create and Burst events have an effect, and only on moves, score and power bar points. Setup
 * runs Init, then Prepare, then GenerateBoardMesh, whose fill maps FitCameraToBoard reads. Touch
 * handlers map screen points to cells and ask GameManager.PlaceBlock to place a block, refusing
 * while events remain.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Renrebex.Audio;
using Renrebex.ColorSwitch.GameLogic.Block.Controllers;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board.Events;
using Renrebex.ColorSwitch.Pool;
using Renrebex.ColorSwitch.States.Scene;
using Renrebex.ColorSwitch.UI;
using Renrebex.ColorSwitch.Utils;
using Renrebex.Logic;
using Renrebex.Util;
using Bradalia.Raven;
using UnityEngine;
using UnityEngine.EventSystems;

// ReSharper disable once CheckNamespace

namespace Renrebex.ColorSwitch.GameLogic.Board
{
    /// <summary>
    /// The BucketUpdateBehaviour base drives it each frame through OnPreUpdate. The grid is indexed
    /// [row][column][(int)BoardLayer], with row 0 at the bottom and column 0 at the left, matching
    /// where TilePosition places cells.
    /// </summary>
    public class BoardController : BucketUpdateBehaviour
    {
        /// <summary>
        /// Uniform scale given to blocks flying in with the Bucket or BucketFast create type, in
        /// place of Vector3.one.
        /// </summary>
        public const float BucketScale = 1.4f;

        [SerializeField]
        private CSUniverseData Universe;

        [SerializeField]
        [Header("Mesh")]
        public SquareBoardMeshController BoardMeshController;

        [SerializeField]
        private SquareBoardMeshController GlassMeshController;

        [SerializeField]
        private Material BoardMeshMaterial;

        [SerializeField]
        private RavenSequence GlassShineSequence;

        [SerializeField]
        private AudioEventObject GlassTapAudioEvent;

        /// <summary>
        /// Defaults to the runtime type name, so a subclass reports its own name unless it
        /// overrides this.
        /// </summary>
        public virtual string Tag {
            get { return GetType().Name; }
        }

        /// <summary>
        /// Arguments for OnShowScore: the amount, the board transform as parent, a colour from
        /// GlobalColors and the world position of the scoring block.
        /// </summary>
        public delegate void ShowScoreDelegate(int score, Transform parent, Color color, Vector3 position);

        #region Fields

        /// <summary>
        /// Runtime-only flag that Unity does not serialize, so it starts true on every load.
        /// </summary>
        [NonSerialized]
        public bool CanHint = true;

        private GameManager GameManager;

        private CSLevelData BoardData;

        private BlocksPoolManager BlocksPoolManager;

        /// <summary>
        /// Optional event log. Every logging statement checks it for null first, so while it is
        /// null no log text is built.
        /// </summary>
        private StringBuilder HandleEventsStringBuilder;

        /// <summary>
        /// Block grid indexed [row][column][(int)BoardLayer]. Prepare builds it from BoardData, so
        /// Prepare must run before any get or set.
        /// </summary>
        private AbstractBlockController[][][] BlockControllers;

        /// <summary>
        /// Pending events in playback order. OnMyUpdate stops at the first event still ahead, so a
        /// later event never runs before an earlier one.
        /// </summary>
        private List<BoardEventData> EventsQueue = new List<BoardEventData>();
        /// <summary>
        /// Seconds since HandleBoardEvents began the current batch, compared against each event's
        /// EventTime.
        /// </summary>
        private float PlaybackTime;

        /// <summary>
        /// Time.time values up to which animations run. The Set*Timestamp methods only ever push
        /// them later, and the *InProgress properties compare them with Time.time.
        /// </summary>
        private float LastAnimationEndTimestamp;
        private float LastAfterEventsAnimationEndTimestamp;
        private float LastGameOverDelayTimestamp;

        /// <summary>
        /// Running number for the event log, reset per batch and printed as three digits.
        /// </summary>
        private int EventCount;

        /// <summary>
        /// Per-cell 0/1 maps built by GenerateFillMaps: BoardFillMap is 1 on every cell that is not
        /// a hole or void, and GlassFillMap is 1 only on glass cells.
        /// </summary>
        private int[][] BoardFillMap;
        private int[][] GlassFillMap;

        /// <summary>
        /// Gate for WaitForSpawnDelay. Init clears it and reloads the delay from the universe
        /// config.
        /// </summary>
        private bool BlocksSpawned;
        private float BlocksSpawnDelayTime;

        /// <summary>
        /// While the hover block is idle, these turn a Place request into a bucket fly-in;
        /// BucketFast wins when both are set.
        /// </summary>
        public bool FlyInFromBucket;
        public bool FlyInFromBucketFast;

        public int MaxRainbowRowIndex = 99;

        /// <summary>
        /// Whole-cell shifts of the grid that TilePosition adds when offset is true and
        /// ScreenPointToBoardCoord removes again. BoardOffsetX is an extra horizontal shift in
        /// world units, which equal cells because BlockSize is 1.
        /// </summary>
        public int BoardBlockOffsetX;
        public int BoardBlockOffsetY;
        public float BoardOffsetX;

        /// <summary>
        /// Blocks that DimBoard singled out, kept so that UndimBoard can call SetDimmed on the same
        /// instances.
        /// </summary>
        private List<AbstractBlockController> UndimmedBlocks;

        /// <summary>
        /// Score popup listener. ProcessScore skips the popup while this is null but still adds the
        /// score.
        /// </summary>
        public ShowScoreDelegate OnShowScore;

        /// <summary>
        /// Four-neighbour steps as (row, column): left, up, right and down, where up means a higher
        /// row. GetMatchBlocks and ValidateThreeInARow walk through them.
        /// </summary>
        private PositionIndex[] NeighbourCoords = new PositionIndex[] {
            new PositionIndex(0, -1),
            new PositionIndex(1, 0),
            new PositionIndex(0, 1),
            new PositionIndex(-1, 0)
        };

        #endregion

        #region Properties

        /// <summary>
        /// A cell is one world unit, so cell and world sizes match. The half values let positions
        /// be measured from the board's centre at the transform origin.
        /// </summary>
        public float BlockSize	    { get { return 1.0f; } }
        public float BlockSizeHalf  { get { return BlockSize * 0.5f; } }
        public float BoardWidth	    { get { return BoardData.Columns * BlockSize; } }
        public float BoardHeight    { get { return BoardData.Rows * BlockSize; } }
        public float BoardWidthHalf { get { return BoardWidth * 0.5f; } }
        public float BoardHeightHalf{ get { return BoardHeight * 0.5f; } }

        /// <summary>
        /// Set by OnFastForward and cleared by OnReset. While it is set, events run regardless of
        /// time, the spawn delay is skipped and animation end times are not extended.
        /// </summary>
        public bool FastForward { get; private set; }

        public bool IsBoardDimmed { get; private set; }

        /// <summary>
        /// Set by HandleIllegalMove. Cleared on the next touch-up, but only once the event queue is
        /// empty.
        /// </summary>
        public bool IsLastMoveIllegal { get; private set; }

        /// <summary>
        /// Set by OnReset while pooled blocks are returned; Init clears it for the next board.
        /// </summary>
        public bool IsReturningAllBlocks { get; private set; }

        /// <summary>
        /// Pairs a touch-up with an earlier touch-down on this board, so a release without a
        /// matching press is ignored.
        /// </summary>
        private bool IsTouchDownHandled;

        /// <summary>
        /// Both are looked up through GameManager on every access rather than cached.
        /// </summary>
        private HoverBlockController HoverBlock                 { get { return GameManager.GameUiController.HoverBlockController; } }
        private TouchDetectionManager TouchDetectionManager     { get { return GameManager.TouchDetectionManager; } }

        #endregion

        /// <summary>
        /// First setup step. It stores the level data that every size, bounds and fill-map method
        /// reads, and rearms the spawn delay so playback waits again.
        /// </summary>
        public virtual void Init(CSLevelData boardData) {
            BoardData = boardData;
            BlocksSpawnDelayTime = Universe.BoardSpawnBlocksDelay;
            BlocksSpawned = false;
            IsReturningAllBlocks = false;
        }

        /// <summary>
        /// After base.Awake, caches the GameManager singleton and the block pool manager that
        /// CreateBlock pops from.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            GameManager = Renrebex.ColorSwitch.GameLogic.Board.GameManager.Instance;
            BlocksPoolManager = Manager<Main>.Instance.Pools.BlocksPoolManager;
        }

        /// <summary>
        /// Runs every queued event at once with only its score and move effects and removes
        /// dimming. It then clears FastForward so the next board plays normally, and returns all
        /// gameplay blocks to the pools. IsReturningAllBlocks stays true until the next Init.
        /// </summary>
        public void OnReset() {
            OnFastForward();
            UndimBoard();
            FastForward = false;
            IsReturningAllBlocks = true;
            Manager<Main>.Instance.Pools.ReturnAllGamePlayBlocks();
        }

        /// <summary>
        /// Per-frame entry from the base class; all playback work happens in OnMyUpdate.
        /// </summary>
        public override void OnPreUpdate(float deltaTime) {
            base.OnPreUpdate(deltaTime);
            OnMyUpdate(deltaTime);
        }

        /// <summary>
        /// Picks one of five background textures by type and loads it with Resources.Load from the
        /// backgrounds folder. It asserts that the texture exists, then sets it as _BackgroundTex
        /// on the board material.
        /// </summary>
        private void SetBackgroundTexture(BackgroundTextureType type) {
            string textureName = string.Empty;
            string texturePath = "UI/Textures/Backgrounds/";

            switch (type) {
                case BackgroundTextureType.A:
                    textureName = "GameBackground05_TEX_RGB";
                    break;
                case BackgroundTextureType.B:
                    textureName = "GameBackground04_TEX_RGB";
                    break;
                case BackgroundTextureType.C:
                    textureName = "GameBackground01_TEX_RGB";
                    break;
                case BackgroundTextureType.D:
                    textureName = "GameBackground03_TEX_RGB";
                    break;
                case BackgroundTextureType.E:
                    textureName = "GameBackground02_TEX_RGB";
                    break;
            }

            var backgroundTexture = Resources.Load(texturePath + textureName, typeof(Texture2D)) as Texture2D;

            Assert.NotNull(backgroundTexture, "backgroundTexture", "Background texture at path {0} does not exist", texturePath + textureName);

            BoardMeshMaterial.SetTexture("_BackgroundTex", backgroundTexture);
        }

        /// <summary>
        /// Returns true while playback must hold. During the pre-game scene state the countdown
        /// does not even start; after that, BlocksSpawnDelayTime counts down. With a 0.5 s delay
        /// and 0.2 s frames the remaining time goes 0.3, then 0.1, then -0.1; on that third frame
        /// BlocksSpawned is set and playback starts in the same frame. It never holds in
        /// fast-forward or once blocks have spawned.
        /// </summary>
        private bool WaitForSpawnDelay(float deltaTime) {
            if (FastForward) {
                return false;
            }
            if (BlocksSpawned) {
                return false;
            }
            var currentStateBehaviour = Manager<SceneStateManager>.Instance.GetActiveStateBehaviour(0);
            if (currentStateBehaviour is PreGameSceneStateController) {
                return true;
            }
            BlocksSpawnDelayTime -= deltaTime;
            if (BlocksSpawnDelayTime > 0f) {
                return true;
            }
            BlocksSpawned = true;
            return false;
        }

        /// <summary>
        /// Advances the playback clock and runs, in queue order, every event whose time has come.
        /// When an event runs, PlaybackTime snaps to its EventTime, so time left over in the frame
        /// is dropped. For example, at 0.9 with deltaTime 0.2 an event at 1.0 runs and the clock
        /// becomes 1.0, so an event at 1.05 waits one more frame.
        /// </summary>
        public void OnMyUpdate(float deltaTime) {
            if (WaitForSpawnDelay(deltaTime)) {
                return;
            }
            
            if (EventsQueue.Count == 0) {
                return;
            }

            // The clock only moves while something is queued; HandleBoardEvents resets it to 0 for
            // each new batch anyway.
            PlaybackTime += deltaTime;

            var skippedCount = 0;
            for (var i = 0; i < EventsQueue.Count; ++i) {
                // FastForward makes every event due regardless of its time.
                if (FastForward || PlaybackTime >= EventsQueue[i].EventTime) {
                    PlaybackTime = EventsQueue[i].EventTime;
                    // The log line shows the event time and the clock; after the snap both hold
                    // the same value.
                    if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("{0}) {1}, EventTime={2}, DelayTime={3}, EventData={4}", (EventCount++).ToString("D3"), EventsQueue[i].Type, EventsQueue[i].EventTime, PlaybackTime, EventsQueue[i]).AppendLine(); }
                    var currentEvent = EventsQueue[i];
                    Assert.NotNull(currentEvent, "currentEvent", "Expected event!");
                    HandleBoardEventHub(currentEvent);
                    ++skippedCount;
                }
                else {
                    break;
                }
            }

            // Handled events are removed together after the loop, so indices stay stable while
            // iterating. They are all at the front because the loop stops at the first event not
            // yet due.
            EventsQueue.RemoveRange(0, skippedCount);

            // When a batch ends, the log closes with text dumps of the three layers.
            if (EventsQueue.Count == 0) {
                if (HandleEventsStringBuilder == null) {
                    return;
                }
                HandleEventsStringBuilder.AppendFormat("***** End of board events *****\n");
                HandleEventsStringBuilder.AppendFormat(AsciArt(BoardLayer.Under));
                HandleEventsStringBuilder.AppendFormat(AsciArt(BoardLayer.Board));
                HandleEventsStringBuilder.AppendFormat(AsciArt(BoardLayer.Above));
            }
        }

        /// <summary>
        /// The flag together with float.MaxValue makes every queued event due in one call, and
        /// HandleBoardEventHub then applies only their fast-forward effects.
        /// </summary>
        public void OnFastForward() {
            FastForward = true;
            OnMyUpdate(float.MaxValue);
        }

        /// <summary>
        /// Turns a finished touch into a placement and returns GameManager.PlaceBlock's result. It
        /// returns false when a dialog is open, no touch-down came first, events are still playing,
        /// the cell is off the board or the hover block's position restriction fails. The touch and
        /// hover managers get the release before the queue check, so they see it even when
        /// placement is refused.
        /// </summary>
        public bool OnTouchUp(PointerEventData eventData) {
            
            if (SceneStateUtils.IsAnyDialogOpen) {
                return false;
            }
            
            if (!IsTouchDownHandled) {
                return false;
            }

            // Cleared before anything else, so a second release for the same touch returns false.
            IsTouchDownHandled = false;

            GameManager.TouchDetectionManager.OnTouchUp(eventData);

            var isDragEnded = HoverBlock.OnTouchUp(eventData);
            // While a batch is still playing no new move is accepted; IsLastMoveIllegal also keeps
            // its value until then.
            if (EventsQueue.Count > 0) {
                return false;
            }

            IsLastMoveIllegal = false;

            // When the release ended a drag, hoverOffset adds HoverBlock.Offset to the world point
            // before it is converted to a cell.
            var touchUpPositionIndex = GetCoordOnBoard(eventData.position, isDragEnded);
            if (touchUpPositionIndex == null) {
                return false;
            }

            if (!HoverBlock.IsPositionRestrictionSatisfied(touchUpPositionIndex)) {
                return false;
            }
            
            // Place is the default. With an idle hover block the bucket flags override it, checked
            // in order so that BucketFast wins when both are set.
            var createType = CreateType.Place;
            if (HoverBlock.IsNoneState) {
                if (FlyInFromBucket) {
                    createType = CreateType.Bucket;
                }

                if (FlyInFromBucketFast) {
                    createType = CreateType.BucketFast;
                }
            }

            return GameManager.PlaceBlock(touchUpPositionIndex, createType);
        }

        /// <summary>
        /// Raycasts from the game camera and tells the hover block and the touch detector whether
        /// the touch began on the bucket collider. The raycast's return value is not used; without
        /// a hit, hit keeps its default value and its collider is null.
        /// </summary>
        public void OnTouchDown(PointerEventData eventData) {
            IsTouchDownHandled = true;

            var ray = Renrebex.ColorSwitch.GameLogic.Board.GameManager.Instance.GameCamera.ScreenPointToRay(eventData.position);
            RaycastHit hit;
            Physics.Raycast(ray, out hit);

            var isBucketCollider = hit.collider == HoverBlock.BucketCollider;

            HoverBlock.OnTouchDown(eventData, isBucketCollider);

            TouchDetectionManager.OnTouchDown(eventData, isBucketCollider);
        }

        /// <summary>
        /// Forwards drags to the hover block and the touch detector; no board state changes here.
        /// </summary>
        public void OnTouchDrag(PointerEventData eventData) {
            HoverBlock.OnTouchDrag(eventData);

            TouchDetectionManager.OnTouchDrag(eventData);
        }

        /// <summary>
        /// Returns the Board-layer block under a screen point, or null when the point is off the
        /// board or the cell is empty.
        /// </summary>
        public AbstractBlockController GetBlockUnderPoint(Vector2 point) {
            var index = GetCoordOnBoard(point);
            if (index == null) {
                return null;
            }
            return GetBlockController(index, BoardLayer.Board);
        }

        /// <summary>
        /// Converts a screen point to a cell and returns null when that cell lies outside
        /// BoardData's rows and columns.
        /// </summary>
        public PositionIndex GetCoordOnBoard(Vector2 point, bool hoverOffset = false) {
            var index = ScreenPointToBoardCoord(point, hoverOffset);
            if (!index.IsOnBoard(BoardData.Rows, BoardData.Columns)) {
                return null;
            }
            return index;
        }

        /// <summary>
        /// Projects the screen point onto the board plane and floors it to a cell, which may lie
        /// off the board. With 8 columns and no offsets, a world x of -3.2 plus the half width 4
        /// gives 0.8, which floors to column 0. A world x of -4.1 gives -0.1, which floors to -1,
        /// off the board.
        /// </summary>
        public PositionIndex ScreenPointToBoardCoord(Vector2 screenPoint, bool hoverOffset = false) {
            var cam = GameManager.GameCamera;
            var x = screenPoint.x;
            var y = screenPoint.y;

            // The z distance from the camera to the board makes ScreenToWorldPoint land on the
            // board plane.
            var distance = cam.transform.position.z - transform.position.z;
            var worldPoint = cam.ScreenToWorldPoint(new Vector3(x, y, distance));
            // Moves the origin from the board's centre to its lower-left corner, the inverse of
            // the centring in TilePosition.
            worldPoint.x += BoardWidthHalf;
            worldPoint.y += BoardHeightHalf;

            if (hoverOffset) {
                worldPoint += (Vector3) HoverBlock.Offset;
            }

            // BoardOffsetX is taken off inside the floor and the whole-cell offsets after it,
            // undoing TilePosition with offset true.
            var column = Mathf.FloorToInt(worldPoint.x / BlockSize - BoardOffsetX) - BoardBlockOffsetX;
            var row = Mathf.FloorToInt(worldPoint.y / BlockSize) - BoardBlockOffsetY;

            return new PositionIndex(row, column);
        }

        /// <summary>
        /// Starts the flood fill from the Board-layer block at startBlockIndex.
        /// </summary>
        public List<AbstractBlockController> GetMatchBlocks(PositionIndex startBlockIndex, ColorType matchColorType, List<AbstractBlockController> matches = null) {
            return GetMatchBlocks(GetBlockController(startBlockIndex, BoardLayer.Board), matchColorType, startBlockIndex, null);
        }

        /// <summary>
        /// Recursive depth-first flood fill that collects every block reachable from sourceBlock
        /// through four-neighbour steps where DoesMatch holds. The source only enters the list if a
        /// matching neighbour leads back to it. For a source A at initPos with one same-coloured
        /// neighbour B, A adds B, B then reaches A, which DoesMatch accepts at initPos, and the
        /// result is [B, A]. With no matching neighbour the list is empty. Recursion depth grows
        /// with the size of the region.
        /// </summary>
        public List<AbstractBlockController> GetMatchBlocks(AbstractBlockController sourceBlock, ColorType matchColorType, PositionIndex initPos, List<AbstractBlockController> matches = null) {
            if (matches == null) {
                matches = new List<AbstractBlockController>();
            }

            if (sourceBlock == null) {
                return matches;
            }

            // Neighbours are found from the block's own LastPositionIndex, so that index must
            // agree with the block's grid slot.
            var currentIndex = sourceBlock.LastPositionIndex;

            for (var i = 0; i < 4; ++i) {
                var direction = NeighbourCoords[i];

                // The clone is needed because Add changes the index in place; without it, the
                // block's LastPositionIndex would move.
                var neighbourIndex = currentIndex.Clone() as PositionIndex;
                neighbourIndex.Add(direction);
                if (!IsOnBoard(neighbourIndex)) {
                    continue;
                }

                var neighbourBlock = GetBlockController(neighbourIndex, BoardLayer.Board);
                if (!DoesMatch(neighbourBlock, matchColorType, initPos)) {
                    continue;
                }

                // The visited check keeps each block once and stops the recursion from bouncing
                // between neighbours.
                if (matches.Contains(neighbourBlock)) {
                    continue;
                }

                matches.Add(neighbourBlock);
                GetMatchBlocks(neighbourBlock, matchColorType, initPos, matches);
            }

            return matches;
        }

        /// <summary>
        /// True when a block in the list starts a straight line of three matching cells in any of
        /// the four directions. The colour comes from blocks[0], so the list must not be empty. For
        /// a block at (2,2) with matching cells at (2,3) and (2,4), walking right counts 2 and then
        /// 3 and returns true. The starting block counts as the first cell without going through
        /// DoesMatch.
        /// </summary>
        public bool ValidateThreeInARow(List<AbstractBlockController> blocks, PositionIndex initPos) {
            var initColor = blocks[0].Data.ColorType;
            for (var i = 0; i < blocks.Count; i++) {
                var currBlock = blocks[i];
                for (var j = 0; j < 4; j++) {
                    // One clone per direction, then advanced in place one step at a time along
                    // that direction.
                    var neighbourPosition = currBlock.LastPositionIndex.Clone() as PositionIndex;
                    var matches = 1;
                    while (true) {
                        var direction = NeighbourCoords[j];
                        neighbourPosition.Add(direction);
                        // A line stops at the board edge or at the first non-matching cell; the
                        // next direction then starts again at 1.
                        if (!IsOnBoard(neighbourPosition)) {
                            break;
                        }
                        var neighbourBlock = GetBlockController(neighbourPosition, BoardLayer.Board);
                        if (!DoesMatch(neighbourBlock, initColor, initPos)) {
                            break;
                        }
                        ++matches;
                        if (matches == 3) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A block matches only if it is a Color, LineBurstBlock or Star block, has no power and
        /// has no Shifter above it. Its colour must then equal colorType or be Rainbow. The block
        /// standing at initPos matches whatever its colour.
        /// </summary>
        private bool DoesMatch(AbstractBlockController block, ColorType colorType, PositionIndex initPos) {
            if (block == null) {
                return false;
            }

            if (block.BlockType != BlockType.Color && block.BlockType != BlockType.LineBurstBlock && block.BlockType != BlockType.Star) {
                return false;
            }

            if (block.Data.HasPower) {
                return false;
            }

            if (IsShifter(block.LastPositionIndex)) {
                return false;
            }

            if (!block.LastPositionIndex.Equals(initPos) && block.Data.ColorType != colorType && block.Data.ColorType != ColorType.Rainbow ) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Plays the glass shine only when a sequence is assigned.
        /// </summary>
        public void PlayGlassShineSequence() {
            if (GlassShineSequence != null) {
                GlassShineSequence.Play(true, false);
            }
        }

        /// <summary>
        /// Same guard as the glass shine, for GameManager's goals wobble sequence.
        /// </summary>
        public void PlayGoalsUIWobbleSequence() {
            if (GameManager.GoalsUIWobbleSequence != null) {
                GameManager.GoalsUIWobbleSequence.Play(true, false);
            }
        }

        /// <summary>
        /// Second setup step. It allocates an empty grid for the current BoardData with one slot
        /// per BoardLayer value, so Init must have run first. Any earlier grid is replaced without
        /// touching its blocks.
        /// </summary>
        public void Prepare() {
            var rows = BoardData.Rows;
            var cols = BoardData.Columns;

            var layersCount = Enum.GetValues(typeof(BoardLayer)).Length;

            InitializeBlocksArray(rows, cols, layersCount);
        }

        /// <summary>
        /// Every slot starts null. Slots are read with (int)BoardLayer, so the layer values must
        /// run from 0 to layersCount - 1.
        /// </summary>
        private void InitializeBlocksArray(int rows, int cols, int layersCount) {
            BlockControllers = new AbstractBlockController[rows][][];
            for (var i = 0; i < rows; ++i) {
                BlockControllers[i] = new AbstractBlockController[cols][];
                for (var j = 0; j < cols; ++j) {
                    BlockControllers[i][j] = new AbstractBlockController[layersCount];
                }
            }
        }

        /// <summary>
        /// Builds the fill maps first because both meshes are made from them; the board mesh gets
        /// true and the glass mesh false as the third argument. Both meshes are then moved so the
        /// grid is centred on this transform: for 8 columns and 10 rows the local position is
        /// (-4.5, -5.5).
        /// </summary>
        public void GenerateBoardMesh(CSLevelData levelData, BackgroundTextureType backgroundTextureType) {
            GenerateFillMaps(levelData);
            
            BoardMeshController.GenerateBoardMesh(BoardFillMap, BlockSize, true);
            GlassMeshController.GenerateBoardMesh(GlassFillMap, BlockSize, false);

            var halfColumns = BlockSize * BoardData.Columns * 0.5f;
            var halfRows = BlockSize * BoardData.Rows * 0.5f;
            var halfBlock = BlockSize * 0.5f;
            BoardMeshController.transform.localPosition = new Vector3(-halfColumns - halfBlock, -halfRows - halfBlock);
            GlassMeshController.transform.localPosition = new Vector3(-halfColumns - halfBlock, -halfRows - halfBlock);
            
            SetBackgroundTexture(backgroundTextureType);
        }

        /// <summary>
        /// Builds and places an extra mesh the same way as GenerateBoardMesh, from a fill map the
        /// caller supplies, such as one from GenerateFillMap(positions).
        /// </summary>
        public void GenerateMarchingSquaresMesh(SquareBoardMeshController meshController, int[][] fillMap) {
            meshController.GenerateBoardMesh(fillMap, BlockSize, false);
            
            var halfColumns = BlockSize * BoardData.Columns * 0.5f;
            var halfRows = BlockSize * BoardData.Rows * 0.5f;
            var halfBlock = BlockSize * 0.5f;
            meshController.transform.localPosition = new Vector3(-halfColumns - halfBlock, -halfRows - halfBlock);
        }

        /// <summary>
        /// The board map marks holes and voids and is inverted, so it ends up 1 on every other
        /// cell. The glass map is 1 only on glass cells.
        /// </summary>
        public void GenerateFillMaps(CSLevelData levelData) {
            const int layerFlags = (1 << (int) BlockType.Hole) | (1 << (int) BlockType.Void);

            const int glassLayerFlags = (1 << (int) BlockType.Glass);

            BoardFillMap = GenerateFillMap(levelData.BlockData.Blocks, levelData.Columns, levelData.Rows, layerFlags, true);
            GlassFillMap = GenerateFillMap(levelData.BlockData.GlassLayer, levelData.Columns, levelData.Rows, glassLayerFlags);
        }

        /// <summary>
        /// Starts every cell at 0, or at 1 when inverted, then writes one value per block entry. A
        /// cell with no entry keeps its start value, and a later entry for the same cell overwrites
        /// an earlier one. Row and column come from the data unchecked, so they must lie on the
        /// board.
        /// </summary>
        private int[][] GenerateFillMap(List<EditorBlockData> blockData, int columns, int rows, int fillBlockTypeFlags, bool invert = false) {

            var fillMap = new int[rows][];
            for (var i = 0; i < rows; i++) {
                fillMap[i] = new int[columns];
                for (var j = 0; j < columns; ++j) {
                    fillMap[i][j] = (!invert ? 0 : 1);
                }
            }

            for (var i = 0; i < blockData.Count; ++i) {
                var data = blockData[i].BlockData;
                var doFill = false;

                var blockTypeFlag = (1 << (int) data.BlockType);
                // True only when the type's bit is already in the mask, because OR-ing in a bit
                // that is present leaves the mask unchanged. With Hole|Void and invert, a hole
                // cell becomes 0 and a colour cell becomes 1.
                if ((blockTypeFlag | fillBlockTypeFlags) == fillBlockTypeFlags) {
                    doFill = true;
                }

                if (invert) {
                    doFill = !doFill;
                }

                var row = data.Index.Row;
                var col = data.Index.Column;

                fillMap[row][col] = (!doFill ? 0 : 1);
            }

            return fillMap;
        }

        /// <summary>
        /// Sets 1 at each listed position on an all-zero map sized to the current board. Duplicate
        /// positions are harmless; every position must lie on the board.
        /// </summary>
        public int[][] GenerateFillMap(List<PositionIndex> positions) {
            var cols = BoardData.Columns;
            var rows = BoardData.Rows;

            var fillMap = new int[rows][];
            for (var i = 0; i < rows; ++i) {
                fillMap[i] = new int[cols];
                for (var j = 0; j < cols; ++j) {
                    fillMap[i][j] = 0;
                }
            }

            for (var i = 0; i < positions.Count; ++i) {
                var pos = positions[i];
                var row = pos.Row;
                var col = pos.Column;
                fillMap[row][col] = 1;
            }

            return fillMap;
        }

        /// <summary>
        /// Counts fully empty rows from the top row down, stopping at the first row with a filled
        /// cell. With 10 rows where rows 9 and 8 are all 0 and row 7 has a 1, the result is 2. A
        /// map with no filled cell returns its row count.
        /// </summary>
        private int CountRowsToIgnoreOnTop(int[][] fillMap) {
            var rowsToIgnore = 0;

            for (var i = fillMap.Length - 1; i >= 0; --i) {
                for (var j = 0; j < fillMap[i].Length; ++j) {
                    if (fillMap[i][j] == 1) {
                        return rowsToIgnore;
                    }
                }
                ++rowsToIgnore;
            }

            return rowsToIgnore;
        }

        /// <summary>
        /// Sets the camera's orthographic size and height so the board fits between the configured
        /// top and bottom padding fractions, which must sum to less than 1. The fit uses a
        /// reference box rather than the level's exact size: 11 rows high and 9 columns wide plus
        /// padding by default. A smaller tier applies when both the columns and the non-empty rows
        /// fit the first or second configured thresholds, checked in that order.
        /// </summary>
        public void FitCameraToBoard(Camera camera) {
            var topPadding = Universe.SquareBoardConfigs.TopPadding;
            var bottomPadding = Universe.SquareBoardConfigs.BottomPadding;
            var boardBlockPadding = Universe.SquareBoardConfigs.PaddingInBlockSizeUnits;
            Assert.IsTrue(topPadding + bottomPadding < 1.0f);
            var smallerBoardColumns = Universe.SquareBoardConfigs.SwitchBoardScaleAtColumn;
            var biggerBoardRows = Universe.SquareBoardConfigs.SwitchBoardScaleAtRow;
            const int smallerBoardRows = 9;
            const int minBoardRows = 1;
            const int maxBoardRows = 11;

            var rowsToIgnore = CountRowsToIgnoreOnTop(BoardFillMap);
            // Sizes are in units where the full view height is 2: top and bottom padding of 0.1
            // each leave 1.6 high, and the width is twice the aspect ratio.
            var screenHeight = (1.0f - (topPadding + bottomPadding)) * 2.0f;
            var screenWidth = 2.0f * camera.aspect;

            // Empty top rows are dropped, and the remaining row count is clamped to 1 through 11
            // before the tiers are chosen.
            var rows = Mathf.Clamp(BoardData.Rows - rowsToIgnore, minBoardRows, maxBoardRows);
            var columns = BoardData.Columns;
            var biggerBoardHeight = (maxBoardRows + boardBlockPadding) * BlockSize;
            var smallerBoardWidth = (smallerBoardRows + boardBlockPadding) * BlockSize;

            if (columns <= smallerBoardColumns[0] && rows <= biggerBoardRows[0]) {
                biggerBoardHeight = (biggerBoardRows[0] + boardBlockPadding) * BlockSize;
                smallerBoardWidth = (smallerBoardColumns[0] + boardBlockPadding) * BlockSize;
            }
            else if (columns <= smallerBoardColumns[1] && rows <= biggerBoardRows[1]) {
                biggerBoardHeight = (biggerBoardRows[1] + boardBlockPadding) * BlockSize;
                smallerBoardWidth = (smallerBoardColumns[1] + boardBlockPadding) * BlockSize;
            }

            // Example: a reference box 10 wide and 12 high on a screen 1.125 by 1.6 gives a board
            // ratio of 0.833 against a screen ratio of 0.703. Width is the limit, so the size is
            // 10 / 1.125, about 8.89.
            var newOrthographicSize = FitRatio(screenWidth, screenHeight, smallerBoardWidth, biggerBoardHeight);
            camera.orthographicSize = newOrthographicSize;

            // Shifts the camera so the board's centre sits midway between the two paddings; equal
            // paddings give no shift.
            var boardOffsetY = (topPadding - bottomPadding) * 2.0f * newOrthographicSize * 0.5f;

            // compensate for padded rows
            if (rowsToIgnore > 0) {
                // Lowers the camera by one such step for each empty top row, moving the view
                // toward the rows that hold blocks.
                var unitsPerPixel = screenHeight / biggerBoardHeight * newOrthographicSize * 0.5f;
                boardOffsetY -= unitsPerPixel * rowsToIgnore;
            }

            camera.transform.position = Vector3.up * boardOffsetY;
        }

        /// <summary>
        /// Returns the orthographic size that fits the board along its limiting axis: width when
        /// the board is relatively wider than the screen, otherwise height. The board-to-screen
        /// ratio scales the 2-unit view height so the board just fills the padded area.
        /// </summary>
        private float FitRatio(float screenWidth, float screenHeight, float boardWidth, float boardHeight) {
            var screenRatio = screenWidth / screenHeight;
            var boardRation = boardWidth / boardHeight;

            if (boardRation > screenRatio) {
                return boardWidth / screenWidth;
            }

            return boardHeight / screenHeight;
        }

        /// <summary>
        /// Marks the board dimmed. For each layer and each given position it calls SetDimmed(false)
        /// on any block there and records that block for UndimBoard. Dimming twice without
        /// UndimBoard in between asserts, and a null list only sets the flag.
        /// </summary>
        public void DimBoard(List<PositionIndex> ignorePositions = null) {
            Assert.IsTrue(!IsBoardDimmed, "Board is already dimmed. Undim before dimming again.");
            IsBoardDimmed = true;

            if (ignorePositions == null) {
                return;
            }

            if (UndimmedBlocks == null) {
                UndimmedBlocks = new List<AbstractBlockController>();
            }

            var boardLayers = Enum.GetValues(typeof(BoardLayer));
            foreach (BoardLayer boardLayer in boardLayers) {
                foreach (var ignorePosition in ignorePositions) {
                    Assert.NotNull(ignorePosition, "Position index must be defined.");
                    var block = GetBlockController(ignorePosition, boardLayer);
                    if (block == null) {
                        continue;
                    }
                    block.SetDimmed(false);
                    UndimmedBlocks.Add(block);
                }
            }
        }

        /// <summary>
        /// Does nothing when the board is not dimmed. Otherwise it clears the flag, calls
        /// SetDimmed(true) on every block DimBoard recorded, and empties the list so the next
        /// DimBoard starts fresh.
        /// </summary>
        public void UndimBoard() {
            if (!IsBoardDimmed) {
                return;
            }

            IsBoardDimmed = false;

            if (UndimmedBlocks == null) {
                return;
            }

            foreach (var block in UndimmedBlocks) {
                Assert.NotNull(block, "Block reference must exist here!");
                block.SetDimmed(true);
            }

            UndimmedBlocks.Clear();
        }

#region Block Handling

        /// <summary>
        /// Takes a pooled block of the data's type, loads the data into it and parents it under the
        /// board. The block is not placed in the grid; callers decide whether and where it goes.
        /// </summary>
        public AbstractBlockController CreateBlock(GameBlockData blockData) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tCreateBlockController() - blockData={0}", blockData).AppendLine(); }
            Assert.NotNull(blockData, "blockData", "Block data missing!");
            var newBlock = BlocksPoolManager.Pop(blockData.BlockType);
            Assert.NotNull(newBlock, "newBlock", "Getting block from not successful!");
            newBlock.UpdateData(blockData);
            newBlock.SetParent(transform);
            return newBlock;
        }

        /// <summary>
        /// Stores the new block in the grid slot for its index and layer, overwriting any block
        /// already there without destroying it. The block is then placed at the tile centre with
        /// the board offsets included.
        /// </summary>
        public AbstractBlockController CreateBlockOnBoard(GameBlockData blockData) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tAddBlockToBoard() - {0}", blockData).AppendLine(); }
            Assert.NotNull(blockData, "blockData", "Block data missing!");

            var block = CreateBlock(blockData);
            SetBlockController(blockData.Index, block);

            block.transform.position = TilePosition(blockData.Index, true);

            return block;
        }

        /// <summary>
        /// Destroys the current occupant of the new block's layer first, so the overwrite in
        /// CreateBlockOnBoard does not leave the old block alive outside the grid.
        /// </summary>
        public void ReplaceBlockOnBoard(GameBlockData newBlockData) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tReplaceBlockOnBoard() - {0}", newBlockData).AppendLine(); }
            var blockLayer = BlockTypeToLayer(newBlockData.BlockType);
            DestroyBlockController(newBlockData.Index, blockLayer);
            CreateBlockOnBoard(newBlockData);
        }

        /// <summary>
        /// Creates the block in place at zero x and y scale, and Pop then grows it over the event's
        /// duration. A pinned block created under a shifter has its pin idle animation stopped. The
        /// casts expect the created block to match its data's type.
        /// </summary>
        public void AddNewBlockWithPop(CreateEventData eventData) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tAddNewBlockToBoardWithPop() - {0}", eventData).AppendLine(); }
            Assert.NotNull(eventData, "eventData", "Event data missing!");
            Assert.NotNull(eventData.BlockData, "eventData.BlockData", "Event data missing block data!");

            var block = CreateBlockOnBoard(eventData.BlockData);
            if (eventData.BlockData.Pin > 0) {
                var shifter = GetBlockController(eventData.BlockData.Index, BoardLayer.Above) as ShifterBlockController;
                if (shifter != null) {
                    (block as PinnableBlockController).GetPin.StopIdleSequence();
                }
            }
            if (eventData.BlockData.BlockType == BlockType.Fire) {
                (block as FireBlockController).SetupSprites(eventData.GlueFlags);
            }
            block.transform.localScale = new Vector3(0, 0, 1);
            // The second Pop argument is true only on levels with undertiles, and only before the
            // first move.
            var isEffectPower = BoardData.BlockData.UndertileLayer.Count > 0;
            var movesMade = GameManager.ScoreManager.MovesMade > 0;
            block.Pop(eventData.Duration, isEffectPower && !movesMade);
        }

        /// <summary>
        /// A trash block is created outside the grid at the Source tile, without board offset, and
        /// then moved like any other block. MoveBlock puts it in the grid at Destination when that
        /// cell is on the board. Shifters are not allowed here.
        /// </summary>
        public void AddNewBlockWithTrash(CreateEventData eventData) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tAddNewBlockToDropdown() - {0}", eventData.Destination).AppendLine(); }
            Assert.NotNull(eventData, "eventData", "Event data missing!");
            Assert.NotNull(eventData.BlockData, "eventData.BlockData", "Event data missing block data!");

            var block = CreateBlock(eventData.BlockData);
            
            Assert.IsTrue(block.BlockType != BlockType.Shifter, "@Robin: Shifter not expected to be in trash!");
            
            block.transform.position = TilePosition(eventData.Source, false);
            MoveBlock(block as MoveableBlockController, eventData, true);
        }

        /// <summary>
        /// Works like the trash path, but a TrashDumper must occupy the Above layer at Source. The
        /// dumper receives the event and the block before the block plays its dump effect and
        /// moves.
        /// </summary>
        public void AddNewBlockWithTrashDumper(CreateEventData eventData) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tAddNewBlockToDropdown() - {0}", eventData.Destination).AppendLine(); }
            Assert.NotNull(eventData, "eventData", "Event data missing!");
            Assert.NotNull(eventData.BlockData, "eventData.BlockData", "Event data missing block data!");

            var block = CreateBlock(eventData.BlockData);
            
            Assert.IsTrue(block.BlockType != BlockType.Shifter, "@Robin: Shifter not expected to be in trash!");
            
            var sourcePosition = eventData.Source;
            var trashDumper = GetBlockController(sourcePosition, BoardLayer.Above) as TrashDumperBlockController;
            Assert.NotNull(trashDumper, "TrashDumperBlock on trash dump");
            trashDumper.DumpTrash(eventData, block);

            block.transform.position = TilePosition(eventData.Source, false);
            block.TrashDump();
            MoveBlock(block as MoveableBlockController, eventData, true);
        }

        /// <summary>
        /// Animates a new block flying onto the Board-layer block at its index, then taking over
        /// that cell. On an empty cell an Invisible placeholder is created to land on. When a block
        /// is already flying to the target, the FlyInComingBlock chain is followed to its end and
        /// the last block there becomes the target.
        /// </summary>
        private void AddNewBlockWithFlyIn(CreateEventData eventData) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tAddNewBlockToBoardWithFlyIn() - {0}", eventData).AppendLine(); }
            Assert.NotNull(eventData, "eventData", "Event data missing!");
            Assert.NotNull(eventData.BlockData, "eventData.BlockData", "Event data missing block data!");

            var targetBlock = (GetBlockController(eventData.BlockData.Index, BoardLayer.Board)) as MoveableBlockController;
            var flyingBlock = CreateBlock(eventData.BlockData) as MoveableBlockController;
            if (targetBlock == null) {
                // Skipping step, let's create invisible block on destination
                targetBlock = CreateBlockOnBoard(new GameBlockData(BlockType.Invisible, eventData.BlockData.Index, 0, 0, ColorType.None)) as MoveableBlockController;
            }
            else {
                while (targetBlock.FlyInComingBlock != null) {
                    targetBlock = targetBlock.FlyInComingBlock as MoveableBlockController;
                }
            }
            Assert.NotNull(targetBlock, "targetBlock");
            Assert.NotNull(flyingBlock, "flyingBlock");
            // The flyer starts 100 units above its parent before FlyIn animates it down.
            flyingBlock.transform.localPosition = Vector3.up * 100f;

            // A power bar creation also plays the bar's drain animation.
            if (eventData.CreateType == CreateType.PowerBar) {
				PowerBarUiController.Instance.PlayPowerBarDrainAnimation();
			}

			var targetScale = Vector3.one;
			if (eventData.CreateType == CreateType.Bucket || eventData.CreateType == CreateType.BucketFast) {
				targetScale = new Vector3(BucketScale, BucketScale, BucketScale);
			}
			// Landing callback. If the target is still moving, the flyer takes the same move so
			// both end in the same cell. The callback then clears any Destination slot that holds
			// the flyer itself and takes over the target's slot, index and position. It calls
			// PushAllSequences on the target and destroys the target unless the flyer is a
			// shifter. A shifter is stored in the Above layer, so the Board-layer target keeps its
			// slot.
			flyingBlock.FlyIn(eventData.CreateType, targetBlock, targetScale, () => {
					if (targetBlock.IsMoving) {
						flyingBlock.MoveBlock(targetBlock.MoveData, targetBlock.LastPositionIndex, null, targetBlock.MoveTime);
					}

				CleanupBlockReference(flyingBlock, eventData.Destination);

				SetBlockController(targetBlock.LastPositionIndex, flyingBlock);
				flyingBlock.LastPositionIndex = targetBlock.LastPositionIndex;
				flyingBlock.transform.position = targetBlock.transform.position;
				targetBlock.PushAllSequences();

				if (flyingBlock.BlockType != BlockType.Shifter) {
					targetBlock.DestroySelf();			
				}             
			});
        }

        /// <summary>
        /// Clears the slot in blockToCleanup's layer, but only when that slot holds the same
        /// GameObject, so a block that has since moved in is kept. Lookups go through
        /// GameManager.Board.
        /// </summary>
        public void CleanupBlockReference(AbstractBlockController blockToCleanup, PositionIndex cleanupPosition) {
            var boardLayer = GameManager.Board.BlockTypeToLayer(blockToCleanup.BlockType);
            var block = GameManager.Board.GetBlockController(cleanupPosition, boardLayer);
            if (block != null && block.gameObject == blockToCleanup.gameObject) {
                GameManager.Board.UnsetBlockController(cleanupPosition, boardLayer);
            }
        }

        /// <summary>
        /// Reads the current Board-layer block before CreateBlockOnBoard overwrites its slot, then
        /// passes it to Place together with the duration. The old block is not destroyed here.
        /// </summary>
        private void AddNewBlockWithMorph(CreateEventData eventData) {
            Assert.NotNull(eventData, "eventData", "Event data missing!");
            Assert.NotNull(eventData.BlockData, "eventData.BlockData", "Event data missing block data!");

            var sourceBlock = GetBlockController(eventData.BlockData.Index, BoardLayer.Board);
            var targetBlock = CreateBlockOnBoard(eventData.BlockData);
            targetBlock.Place(eventData.Duration, sourceBlock);
        }

        #endregion

        #region Board Events Handling

        /// <summary>
        /// Starts a new batch: the previous one must be finished and the new one must not be empty.
        /// Events are copied in the order given, and PlaybackTime restarts at 0, so each EventTime
        /// counts from this call.
        /// </summary>
        public void HandleBoardEvents(BoardEvents boardEvents) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.Length = 0; }
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.Append("\n\n***** Board creates these events: *****\n").AppendLine(); }
            Assert.NotNull(boardEvents, "boardEvents");
            Assert.IsTrue(boardEvents.Events.Count > 0);
            Assert.IsTrue(EventsQueue.Count == 0);
            EventCount = 0;
            for (var i = 0; i < boardEvents.Events.Count; ++i) {
                EventsQueue.Add(boardEvents.Events[i]);
            }
            PlaybackTime = 0.0f;
        }

        /// <summary>
        /// In fast-forward, events other than Create and Burst are dropped, and those two only
        /// update moves, score and the power bar.
        /// </summary>
        private void HandleBoardEventHub(BoardEventData boardEvent) {
            if (FastForward) {
                switch (boardEvent.Type) {
                    case BoardEventType.Create:
                        HandleCreateEventFastForward(boardEvent as CreateEventData);
                        break;
                    case BoardEventType.Burst:
                        HandleBurstEventFastForward(boardEvent as BurstEventData);
                        break;
                }
            }
            else {
                HandleBoardEvent(boardEvent);
            }
        }

        /// <summary>
        /// Routes each event by type. Shift reuses the move handler, which detects ShiftEventData
        /// itself, and unknown types throw ArgumentException.
        /// </summary>
        private void HandleBoardEvent(BoardEventData boardEvent) {
            switch (boardEvent.Type) {
                case BoardEventType.Create:
                    HandleCreateEvent(boardEvent as CreateEventData);
                    break;
                case BoardEventType.Move:
                    HandleMoveEvent(boardEvent as MoveEventData);
                    break;
                case BoardEventType.Shift:
                    HandleMoveEvent(boardEvent as ShiftEventData);
                    break;
                case BoardEventType.Burst:
                    HandleBurstEvent(boardEvent as BurstEventData);
                    break;
                case BoardEventType.BurstUndertile:
                    HandleUndertileBurstEvent(boardEvent as UndertileBurstEventData);
                    break;
                case BoardEventType.GlueReached:
					HandleFireReachedEvent(boardEvent as FireLineReachedEventData);
                    break;
                case BoardEventType.Reject:
					HandleIllegalMove(boardEvent as RejectEventData);
                    break;
                case BoardEventType.Ink:
                    HandleInkEvent(boardEvent as InkEventData);
                    break;
                case BoardEventType.Clear:
                    HandleClearEvent(boardEvent as ClearBlockEventData);
                    break;
                case BoardEventType.ColorRemoverFlyIn:
                    HandleColorRemoverFlyInEvent(boardEvent as ColorRemoverFlyInEventData);
                    break;
                case BoardEventType.Bomb:
                    HandleBombEvent(boardEvent as BombEventData);
                    break;
                case BoardEventType.RockerFlyOut:
                    HandleRocketFlyOut(boardEvent as RocketFlyOutEventData);
                    break;
                default:
                    throw new ArgumentException("Unknown type or BoardEventType.BoardEvents! boardEvent=" + boardEvent);
            }
        }

        /// <summary>
        /// Flags the move as illegal and gives feedback by reason. Out-of-bounds gets none. A
        /// rejection by glass plays the glass shine, which is not restarted while it plays, plus
        /// the tap sound. Any other rejection shakes the top-most block at the index, which must
        /// exist.
        /// </summary>
        private void HandleIllegalMove(RejectEventData rejectEventData) {
            IsLastMoveIllegal = true;

            if (rejectEventData.PlaceInfo == PlaceInfo.NotInBounds) {
                return;
            }

            if (rejectEventData.PlaceInfo == PlaceInfo.RejectedByBlock) {
                if (rejectEventData.BlockData == null) {
                    return;
                }

                if (rejectEventData.BlockData.BlockType == BlockType.Glass) {
                    if (!GlassShineSequence.Playing) {
                        GlassShineSequence.Play("NO_DELAY", false);
                    }
                    GlassTapAudioEvent.Play();

                    return;
                }
            }

            var index = rejectEventData.BlockData.Index;
            var block = GetBlockOnTopLayer(index);

            Assert.NotNull(block, "block", "Reject event sent for empty position! position={0}, gameObject={1}, reject_reason={2}", index, gameObject.name, rejectEventData.PlaceInfo);

            block.Shake();
        }

        /// <summary>
        /// Chooses the creation animation by CreateType. Only a Top creation counts as a player
        /// move, and not when the block is a shifter.
        /// </summary>
        private void HandleCreateEvent(CreateEventData createEvent) {
            Assert.NotNull(createEvent, "createInfo");
            Assert.NotNull(createEvent.BlockData, "createInfo.BlockData");

            switch (createEvent.CreateType) {
                case CreateType.Pop:
                    AddNewBlockWithPop(createEvent);
                    break;
                case CreateType.Place:
                    AddNewBlockWithMorph(createEvent);
                    break;
                case CreateType.Trash:
                    AddNewBlockWithTrash(createEvent);
                    break;
                case CreateType.TrashDumper:
                    AddNewBlockWithTrashDumper(createEvent);
                    break;
                case CreateType.Top:
                    if (createEvent.BlockData.BlockType != BlockType.Shifter) {
                        GameManager.ScoreManager.DidMove();
                    }
                    AddNewBlockWithFlyIn(createEvent);
                    break;
                case CreateType.Bucket:
                case CreateType.BucketFast:
                case CreateType.PowerBar:
                case CreateType.BoosterPop:
                    AddNewBlockWithFlyIn(createEvent);
                    break;
                default:
                    throw new ArgumentException("Unknown CreateType! createType=" + createEvent.CreateType);
            }

            // The listener fires as soon as the animation has started, not when it ends, and
            // receives a fresh object.
            if (createEvent.OnEndListener != null) {
                createEvent.OnEndListener(new object());
            }
        }

        /// <summary>
        /// Looks up the block at Source in its type's layer. A plain move animates the landing; a
        /// shift does not and goes through the shifter path.
        /// </summary>
        private void HandleMoveEvent(MoveEventData moveEventData) {
            Assert.NotNull(moveEventData, "moveEvent");

            var boardLayer = BlockTypeToLayer(moveEventData.BlockData.BlockType);
            var block = GetBlockController(moveEventData.Source, boardLayer);
            var doShift = moveEventData is ShiftEventData;
            MoveBlock(block as MoveableBlockController, moveEventData, !doShift, doShift);
        }

        /// <summary>
        /// Bursts the block recorded at the event's index and layer. The block must exist there;
        /// both this method and Burst assert it.
        /// </summary>
        private void HandleBurstEvent(BurstEventData burstInfo) {
            var powerUpped = false;
            var horPowerUpped = false;
            var starPowerUpped = false;
            var rockPowerUpped = false;
            var game_play_burst = false;

            // Any one of the three combo bits is enough to post the message.
            if ( ( burstInfo.BurstType & (BurstType.ComboBurst | BurstType.HorizontalCombo | BurstType.VerticalCombo) ) != 0) {
                Manager<MessageEventManager>.Instance.Post(-1736305249, 0);
            }

            var boardLayer = BlockTypeToLayer(burstInfo.BlockType);
            var block = GetBlockController(burstInfo.Index, boardLayer);
            if (block == null) {
                Assert.NotNull(block, "block", "Trying to burst block where it doesn't exist! burstInfo.Index={0} parent block={1} boardLayer={2}", burstInfo.Index, burstInfo.ParentBlockData, boardLayer);
            }

            var isLineBlock = block.BlockType == BlockType.LineHorizontal || block.BlockType == BlockType.LineVertical;
            if (isLineBlock && !horPowerUpped) {
                game_play_burst = true;
                horPowerUpped = true;
            }
            else if (block.BlockType == BlockType.Star && !starPowerUpped) {
                game_play_burst = true;
                starPowerUpped = true;
            }
            else if (block.BlockType == BlockType.Rock && !rockPowerUpped) {
                game_play_burst = true;
                rockPowerUpped = true;
            }
            else if (!powerUpped) {
                game_play_burst = true;
                powerUpped = true;
            }

            Burst(block, burstInfo, game_play_burst);
        }

		private void HandleTrashEvent(CreateEventData trashEvent) {
            Assert.NotNull(trashEvent, "trashEvent");
            if (trashEvent.BlockData == null) {
                return;
            }
            Assert.IsTrue(trashEvent.Destination.Row >= 0);

            AddNewBlockWithTrash(trashEvent);
        }

        /// <summary>
        /// UndertilePower is the power before this hit, and the grid slot is freed when one less
        /// reaches 0. Power 1 is removed from the grid, while power 2 stays with 1 left. The burst
        /// animation runs on the block either way, and afterwards all undertile shine sequences are
        /// stopped.
        /// </summary>
        private void HandleUndertileBurstEvent(UndertileBurstEventData undertileEventData) { 
            var block = GetBlockController(undertileEventData.Index, BoardLayer.Under) as UndertileBlockController;
            if (undertileEventData.UndertilePower - 1 == 0) {
				UnsetBlockController(undertileEventData.Index, BoardLayer.Under);
			}
			block.BurstUndertile(undertileEventData.UndertilePower - 1);
            StopUndertileShineSequnece();
        }

        /// <summary>
        /// Passes the fire-line event to the block at its index in the layer for its type.
        /// </summary>
        private void HandleFireReachedEvent(FireLineReachedEventData eventData) {
            var boardLayer = BlockTypeToLayer(eventData.BlockType);
            var block = GetBlockController(eventData.Index, boardLayer);
            block.FireTouched(eventData);
        }

        /// <summary>
        /// Spreads ink from a source block to a target cell. The new Ink block starts at the source
        /// tile, with its pivot at 0.5 and on the overlay layer, and it takes the target's Board
        /// slot immediately. The block being covered is captured before that overwrite so it can
        /// still be handled when the spread finishes.
        /// </summary>
        private void HandleInkEvent(InkEventData inkEventData) {
            var sourceInkIndex = inkEventData.ParentBlockData.Index;
            var targetInkIndex = inkEventData.Index;

            var newInkBlock = CreateBlock(new GameBlockData(BlockType.Ink, targetInkIndex, 0, 0, ColorType.None));
            Assert.NotNull(newInkBlock, "newInkBlock", "New ink block expected to be created succesfully! targetInkPosition={0}", targetInkIndex);
			newInkBlock.transform.position = TilePosition(sourceInkIndex, false);

            newInkBlock.ChangePivot(0.5f);
            newInkBlock.SetLayerToOverlay();

            // An InkSpreader parent sits in the Above layer; any other ink source is a Board-layer
            // block.
            var boardLayer = inkEventData.ParentBlockData.BlockData.BlockType != BlockType.InkSpreader ? BoardLayer.Board : BoardLayer.Above;
            var sourceInkBlock = GetBlockController(sourceInkIndex, boardLayer) as InkBlockController;
            Assert.NotNull(sourceInkBlock, "sourceInkBlock", "Source ink block expected to be referenced succesfully! sourceInkPosition={0} layer={1}", sourceInkIndex, boardLayer);
            sourceInkBlock.SetLayerToOverlay();

            var targetBlock = GetBlockController(targetInkIndex, BoardLayer.Board);
            Assert.NotNull(targetInkIndex, "targetInkPosition", "Target ink block expected to be referenced succesfully! targetInkPosition={0}", targetInkIndex);
            SetBlockController(targetInkIndex, newInkBlock);

			// On completion, a ClearBoxes goal update is queued if the covered block had power.
			// The covered block is then destroyed, and both ink blocks go back to the board layer.
			sourceInkBlock.Spread(newInkBlock, targetBlock.gameObject, TilePosition(targetInkIndex, false), () => {
                if (targetBlock.Data.HasPower) {
                    GameManager.UpdateGoalDelayed(GoalType.ClearBoxes);
                }
                targetBlock.DestroySelf();
                newInkBlock.ResetPivot();
                //sets layer back to active
                sourceInkBlock.SetLayerToBoard();
                newInkBlock.SetLayerToBoard();
            });
        }

        /// <summary>
        /// Applies the clear flags for one cell in a fixed order: score, pin, board block, Above
        /// block, undertile. Each requested clear throws if its layer is empty, and no grid slot is
        /// cleared here.
        /// </summary>
        private void HandleClearEvent(ClearBlockEventData clearEventData) {
            var index = clearEventData.Index;
            var blockBoard = GetBlockController(index, BoardLayer.Board);
            var blockUnder = GetBlockController(index, BoardLayer.Under) as UndertileBlockController;

            // The score popup comes from the board block, or from the undertile when the cell has
            // no board block.
            if (clearEventData.Score > 0 && blockBoard != null) {
                ProcessScore(blockBoard, clearEventData.Score);
            } else if (clearEventData.Score > 0 && blockUnder != null) {
                ProcessScore(blockUnder, clearEventData.Score);
            }

            // The pin or box is removed instantly only while the block still holds more than the
            // event's remaining value.
            if (clearEventData.ClearPins && blockBoard != null && blockBoard.Data.Pin > clearEventData.Pin) {
                (blockBoard as PinnableBlockController).InstantlyRemovePin();
            }

            if (clearEventData.ClearBlock) {
                if (blockBoard == null) {
                    throw new Exception(string.Format("Expected block on clear position! clearPosition={0}", index));
                }
                if (blockBoard.Data.Power > clearEventData.Power) {
                    (blockBoard as BoxableBlockController).InstantlyRemoveBox();
                }
                // The colour-remover case requires a ColorBlockController. Otherwise a non-button
                // block flies to the goals if it can, and simply disappears if not.
                if (clearEventData.ColorRemover) {
                    var blockColor = blockBoard as ColorBlockController;
                    if (blockColor == null) {
                        throw new Exception(string.Format("Clear event excepts ColorBlockController in case when ColorRemover is set to true! gameObject={0}, clearEventData={1}", blockBoard.gameObject.name, clearEventData));
                    }
                    blockColor.FlyInColorRemover(blockColor.Data.ColorType);
                }
                else {
					if (clearEventData.BlockType != BlockType.Button) {
						if (TryFlyOut(blockBoard, clearEventData)) {
							blockBoard.DisappearVFXOnly();
						}
						else {
							blockBoard.Disappear();
						}
					}
                }
            }

            if (clearEventData.ClearAbove) {
                var blockAbove = GetBlockController(index, BoardLayer.Above);
                if (blockAbove == null) {
                    throw new Exception(string.Format("Expected block above on clear position! clearPosition={0}", index));
                }
                blockAbove.Disappear();
            }

            if (clearEventData.ClearUndertile) {
                if (blockUnder == null) {
                    throw new Exception(string.Format("Expected undertile on clear position! clearPosition={0}", index));
                }

                // BurstUndertile is passed 0 as its remaining power.
                blockUnder.BurstUndertile(0);
            }
        }

        /// <summary>
        /// Triggers the bomb effect on the top-most block at the epicenter; an empty cell throws.
        /// </summary>
        private void HandleBombEvent(BombEventData bombEventData) {
            var index = bombEventData.Index;
            var block = GetBlockOnTopLayer(index);
            if (block == null) {
                throw new Exception(string.Format("Expected block on epicenter position! epicenter={0}", index));
            }
            block.TriggerBombPowerUpEffect();
        }


		/// <summary>
		/// Starts the rocket launch on the single rocket or the rocket box at the index; other
		/// block types are ignored.
		/// </summary>
		private void HandleRocketFlyOut(RocketFlyOutEventData rocketFlyoutEventData) {
			Assert.NotNull(rocketFlyoutEventData, "rocketFlyoutEvent");

			var boardLayer = BlockTypeToLayer(rocketFlyoutEventData.BlockType);
			switch (rocketFlyoutEventData.BlockType) {
				case BlockType.SingleRocket: {
						var source = (GetBlockController(rocketFlyoutEventData.Index, boardLayer)) as SingleRocketBlockController;
						Assert.NotNull(source, "SingleRocket source");
						source.RocketsFlyout(rocketFlyoutEventData);
						break;
					}
				case BlockType.BoxOfRockets: {
						var source = (GetBlockController(rocketFlyoutEventData.Index, boardLayer)) as BoxOfRocketsBlockController;
						Assert.NotNull(source, "BoxOfRockets source");
						source.RocketsFlyout(rocketFlyoutEventData);
						break;
					}
			}
		}

        private void HandleInkEventFastForward(InkEventData inkEvent) {
            Assert.NotNull(inkEvent, "inkEvent");

            var inkParentEventDataClone = new GameBlockData(inkEvent.ParentBlockData.BlockData);
            ReplaceBlockOnBoard(inkParentEventDataClone);
        }

        private void HandleCreateEventFastForward(CreateEventData createEvent) {
            // As in normal playback, only Top creations of non-shifter blocks count as a move.
            if (createEvent.CreateType == CreateType.Top && createEvent.BlockData.BlockType != BlockType.Shifter) {
                GameManager.ScoreManager.DidMove();
            }
        }

        /// <summary>
        /// Adds the score without a popup and forwards the power bar points. With show set to
        /// false, ProcessScore never reads the block, so an empty cell does no harm.
        /// </summary>
        private void HandleBurstEventFastForward(BurstEventData burstEvent) {
            ProcessScore(GetBlockController(burstEvent.Index, BoardLayer.Board), burstEvent.Score, false);
            ProcessPowerBarPoints(burstEvent.PowerBarPoints);
        }

        /// <summary>
        /// Starts the colour remover fly-in on the colour block at the target, keeping the block's
        /// current colour.
        /// </summary>
        private void HandleColorRemoverFlyInEvent(ColorRemoverFlyInEventData eventData) {
            var index = eventData.TargetIndex;
            var block = GetBlockController(index, BoardLayer.Board) as ColorBlockController;
            Assert.NotNull(block, "colorBlock", "ColorBlock expected at target index! targetIndex={0}, gameObject={1}", index, gameObject.name);
            block.FlyInColorRemover(block.Data.ColorType);
        }

#endregion

        #region Moving Blocks

        /// <param name="block">If block is null, blockMoveData.BlockDatas block type must yield BlockType.Burst</param>
        /// <param name="blockMoveData">Block move data</param>
        private void MoveBlock(MoveableBlockController block, MoveEventData blockMoveData, bool animateLanding = true, bool doShift = false) {
            if (block == null) {
                if (blockMoveData.BlockData.BlockType != BlockType.Burst) {
                    throw new Exception(string.Format("only bursted (empty) blocks can avoid moving. blockData={0}, blockMoveData={1}", blockMoveData.BlockData, blockMoveData));
                }
                return;
            }
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tMoveBlock() - block={0} Source={1} Destination={2}", block.gameObject.name, blockMoveData.Source, blockMoveData.Destination).AppendLine(); }
            Assert.NotNull(blockMoveData, "blockMoveData");

            // Off-board cells are allowed at either end: an off-board source is never unset and an
            // off-board destination is never set.
            var isSourceOnBoard = blockMoveData.Source.IsOnBoard(BoardData.Rows, BoardData.Columns);
            var isDestinationOnBoard = blockMoveData.Destination.IsOnBoard(BoardData.Rows, BoardData.Columns);

            // The grid changes at once; the animation below only shows the move afterwards.
            if (isSourceOnBoard) {
                UnsetBlockController(blockMoveData.Source, BlockTypeToLayer(block.BlockType));
            }
            
            if (isDestinationOnBoard) {
                SetBlockController(blockMoveData.Destination, block);
            }

            var sourcePosition = TilePosition(blockMoveData.Source, false);
            var destinationPosition = TilePosition(blockMoveData.Destination, false);
            // Only the row difference counts toward distance, so a drop from row 7 to row 3 gives
            // 4, and column changes add nothing.
            var distance = Mathf.Abs(blockMoveData.Destination.Row - blockMoveData.Source.Row);
            block.UpdateName(blockMoveData.Destination);
            // Extends the animation end time so AnimationInProgress stays true for the length of
            // this move.
            SetAnimEndTimestamp(blockMoveData.Duration);

            var moveData = new MoveData(distance, sourcePosition, destinationPosition, animateLanding);
            if (isDestinationOnBoard) {
                block.LastPositionIndex = blockMoveData.Destination;
                // On a shift, a pinned block at the source starts its pin idle animation right
                // away. A pinned block at the destination stops its idle animation when the shift
                // completes.
                if (doShift) {
                    var sourcePosBlock = GetBlockController(blockMoveData.Source, BoardLayer.Board) as PinnableBlockController;
					var destPosBlock = GetBlockController(blockMoveData.Destination, BoardLayer.Board) as PinnableBlockController;
                    if (sourcePosBlock != null && sourcePosBlock.Data.IsPinned) { 
                        sourcePosBlock.GetPin.PlayIdleSequence();
                    }
                    (block as ShifterBlockController).ShiftBlock(moveData, () => {
                        if (destPosBlock != null && destPosBlock.Data.IsPinned) {
                            destPosBlock.GetPin.StopIdleSequence();
                        }
                    });
                }
                else {
                    block.MoveBlock(moveData, blockMoveData.Destination);
                }
            }
            else {
                // Only buttons may leave the board. They fall out with MoveData rebuilt from the
                // original and add the configured button score.
                Assert.IsTrue(block.BlockType == BlockType.Button, "Moving off board is supported only for ButtonBlockController.");
                moveData = new MoveData(moveData, true);
                (block as ButtonBlockController).FallDownOutOfBoard(moveData, blockMoveData.Destination);
				// Last button falling off the board must also count towards the goal score.
				ProcessScore(block, Universe.ScoreConfigs.ButtonScore);
            }
        }

        #endregion

        /// <summary>
        /// Applies a burst: the score with a popup when positive, then the power bar points, then
        /// one of three outcomes. When pins are hit and the block is pinnable, it only loses pins
        /// and is not burst. Otherwise a fly-out to the goals is tried; if it starts, its callback
        /// updates the goal, and the burst effect plays only when GameManager.ShowFlyoutBurst is
        /// set. Failing that, the block bursts with soundOn.
        /// </summary>
        private void Burst(AbstractBlockController block, BurstEventData burstInfo, bool soundOn) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tBurst() - index={0} matchInfo={1} block={2}", burstInfo.Index, burstInfo, block.gameObject.name).AppendLine(); }
            Assert.NotNull(burstInfo, "burstInfo");
            Assert.NotNull(block, "block", "Trying to burst block at empty position.");

            if (burstInfo.Score > 0) {
                ProcessScore(block, burstInfo.Score);
            }

            ProcessPowerBarPoints(burstInfo.PowerBarPoints);

			if (burstInfo.PinCount > 0) {
				var pinBlock = block as IPinnable;
                if (pinBlock != null) {
                    pinBlock.Unpin(burstInfo.PinCount);
                    if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.Append("Unpin:" + AsciArt(block.BlockType)).AppendLine(); }
					return;
				}
			}
			if (TryFlyOut(block, burstInfo)) {
				if (GameManager.ShowFlyoutBurst)
					block.BurstVFXOnly(burstInfo);
			}
			else {
				// A CollectAll goal update is queued for blocks without power, except rocket
				// boxes.
				if (burstInfo.Power == 0 && block.BlockType != BlockType.BoxOfRockets) {
					GameManager.UpdateGoalDelayed(GoalType.CollectAll);
				}
				block.Burst(burstInfo, soundOn);
			}
        }

		/// <summary>
		/// Null-safe wrapper that forwards the clear event's FlyOutType.
		/// </summary>
		private bool TryFlyOut(AbstractBlockController block, ClearBlockEventData burstData) {
			if (block == null) {
				return false;
			}
			if (burstData == null) {
				return false;
			}
			return TryFlyOut(block, burstData.FlyOutType);
		}

		/// <summary>
		/// Null-safe wrapper that forwards the burst event's FlyOutType.
		/// </summary>
		private bool TryFlyOut(AbstractBlockController block, BurstEventData burstData) {
			if (block == null) {
				return false;
			}
			if (burstData == null) {
				return false;
			}
			return TryFlyOut(block, burstData.FlyOutType);
		}

		/// <summary>
		/// Only FlyToGoals starts a fly-out, and only while the top panel is not hidden. The
		/// CollectAll goal is updated in the completion callback, once the flight ends.
		/// </summary>
		private bool TryFlyOut(AbstractBlockController block, FlyOutType flyOutType) {
			if (flyOutType != FlyOutType.FlyToGoals) {
				return false;
			}
			if (GameManager.GameUiController.TopPanelController.IsHidden) {
				return false;
			}
			block.FlyOut(block.BlockType, null, () => {
				Renrebex.ColorSwitch.GameLogic.Board.GameManager.Instance.UpdateGoal(GoalType.CollectAll);
			});
			return true;
		}

        private bool IsGoalAchievedView(GoalType goalType) {
            var currentValue = GameManager.GameUiController.TopPanelController.GetGoalValue(goalType);
            var conditionValue = GameManager.BoardLogic.GoalManager.GoalAchivedConditionValue(goalType);
            return currentValue == conditionValue;
        }

        #region Time Management

        /// <summary>
        /// Animation counts as running while events are still queued or while the latest end time
        /// is ahead of Time.time.
        /// </summary>
        public bool AnimationInProgress                 { get { return (LastAnimationEndTimestamp > Time.time) || (EventsQueue.Count > 0); } }
        public bool AfterEventsAnimationInProgress      { get { return (LastAfterEventsAnimationEndTimestamp > Time.time); } }
        public bool GameOverDelayTimerInProgress        { get { return (LastGameOverDelayTimestamp > Time.time); } }

        #endregion

        #region Block Controllers

        /// <summary>
        /// Stores the block in the layer its type maps to, replacing any occupant without
        /// destroying it. The index must lie on the board.
        /// </summary>
        private void SetBlockController(PositionIndex index, AbstractBlockController block) {
            var boardLayer = BlockTypeToLayer(block.BlockType);
            BlockControllers[index.Row][index.Column][(int) boardLayer] = block;
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tSetBlockController() - {0} block={1}", index, block.gameObject.name).AppendLine(); }
        }

        /// <summary>
        /// Clears one layer's slot and leaves the block itself untouched.
        /// </summary>
        public void UnsetBlockController(PositionIndex index, BoardLayer boardLayer) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tUnsetBlockController() - {0} block={1}", index, BlockControllers[index.Row][index.Column]).AppendLine(); }
            BlockControllers[index.Row][index.Column][(int) boardLayer] = null;
        }

        public AbstractBlockController GetBlockController(PositionIndex index, BoardLayer boardLayer) {
            return GetBlockController(index.Row, index.Column, boardLayer);
        }

        /// <summary>
        /// No bounds check: an index off the board throws IndexOutOfRangeException, so callers test
        /// IsOnBoard first where needed.
        /// </summary>
        public AbstractBlockController GetBlockController(int row, int column, BoardLayer boardLayer) {
            return BlockControllers[row][column][(int) boardLayer];
        }

        /// <summary>
        /// Returns the grid array itself, not a copy, so writes by callers change the board.
        /// </summary>
        public AbstractBlockController[][][] GetAllBlockControllers() {
            return BlockControllers;
        }

        /// <summary>
        /// Returns the occupied slots of one layer, bottom row first and left to right within each
        /// row.
        /// </summary>
        public List<AbstractBlockController> GetAllBlocksFromLayer(BoardLayer layer) {
            var blocks = new List<AbstractBlockController>();

            var rows = BoardData.Rows;
            var columns = BoardData.Columns;

            for (var i = 0; i < rows; ++i) {
                for (var j = 0; j < columns; ++j) {
                    var block = BlockControllers[i][j][(int)layer];
                    if (block != null) {
                        blocks.Add(block);
                    }
                }
            }

            return blocks;
        }

        /// <summary>
        /// Returns the occupants of one cell ordered by layer index, skipping empty layers.
        /// </summary>
        public List<AbstractBlockController> GetAllBlocksFromAllLayers(PositionIndex index) {
            BoardLayer[] boardLayers = Enum.GetValues(typeof (BoardLayer)) as BoardLayer[];
            int boardLayerCount = boardLayers.Length;

            List<AbstractBlockController> blocks = new List<AbstractBlockController>();

            for (var layer = 0; layer < boardLayerCount; ++layer) {
                var block = BlockControllers[index.Row][index.Column][layer];
                if (block == null) {
                    continue;
                }
                blocks.Add(block);
            }

            return blocks;
        }

        /// <summary>
        /// Only logs when the slot is empty. Otherwise it unlinks the block from the grid before
        /// destroying it.
        /// </summary>
        private void DestroyBlockController(PositionIndex index, BoardLayer boardLayer) {
            if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tDestroyBlockController() - {0}", index).AppendLine(); }
            var block = GetBlockController(index, boardLayer);
            if (block == null) {
                if (HandleEventsStringBuilder != null) { HandleEventsStringBuilder.AppendFormat("\tDestroyBlockController() - Trying to destroy BlockController at index where it doesn't exist.").AppendLine(); }
                return;
            }
            UnsetBlockController(index, boardLayer);
            block.DestroySelf();
        }

        /// <summary>
        /// Maps each block type to the grid layer it lives in. Types not listed, such as Glass,
        /// Hole and Void, throw ArgumentException, so blocks of those types must never reach the
        /// grid methods.
        /// </summary>
        public BoardLayer BlockTypeToLayer(BlockType type) {
            switch (type) {
                case BlockType.Undertile:
                    return BoardLayer.Under;
                case BlockType.NONE:
                case BlockType.Color:
                case BlockType.Rock:
                case BlockType.Button:
                case BlockType.LineHorizontal:
                case BlockType.LineVertical:
                case BlockType.Star:
                case BlockType.Ink:
                case BlockType.ColorRemover:
                case BlockType.Burst:
				case BlockType.SingleRocket:
				case BlockType.BoxOfRockets:
                case BlockType.LineBurstBlock:
                case BlockType.Invisible:
                    return BoardLayer.Board;
                case BlockType.Fire:
                case BlockType.InkSpreader:
                case BlockType.Shifter:
                case BlockType.TrashDumper:
                    return BoardLayer.Above;
                default: 
                    throw new ArgumentException(type.ToString());
            }
        }

        /// <summary>
        /// Searches from the highest layer index down and returns the first occupant, or null for
        /// an empty cell.
        /// </summary>
        private AbstractBlockController GetBlockOnTopLayer(PositionIndex index) {
            BoardLayer[] boardLayers = Enum.GetValues(typeof(BoardLayer)) as BoardLayer[];
            var boardLayerCount = boardLayers.Length;
            for(var i = boardLayerCount - 1; i >= 0; --i) {
                if (BlockControllers[index.Row][index.Column][i] == null) {
                    continue;
                }
                return BlockControllers[index.Row][index.Column][i];
            }
            return null;
        }

        /// <summary>
        /// Scans the level data's glass list, not the grid.
        /// </summary>
        public bool IsGlass(PositionIndex index) {
            for (var i = 0; i < BoardData.BlockData.GlassLayer.Count; ++i) {
                if (BoardData.BlockData.GlassLayer[i].Index.Equals(index)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when a Shifter occupies the Above layer at the index; DoesMatch uses this to
        /// exclude blocks under a shifter.
        /// </summary>
        public bool IsShifter(PositionIndex index) {
            var blockAbove = GetBlockController(index, BoardLayer.Above);
            return blockAbove != null && blockAbove.BlockType == BlockType.Shifter;
        }

        #endregion

        /// <summary>
        /// Toggles the board and glass mesh colliders together.
        /// </summary>
        public void EnableMeshCollider(bool enabled) {
            BoardMeshController.EnableMeshCollider(enabled);
            GlassMeshController.EnableMeshCollider(enabled);
        }

        /// <summary>
        /// Returns the world position of a cell's centre relative to the board's centre. With 8
        /// columns, column 0 gives 0 + 0.5 - 4 = -3.5 and column 7 gives 3.5. Passing offset true
        /// adds the whole-cell and sub-cell board offsets.
        /// </summary>
        public Vector3 TilePosition(int row, int column, bool offset) {
            var offsetX = !offset ? 0f : BoardBlockOffsetX * BlockSize + BoardOffsetX;
            var offsetY = !offset ? 0f : BoardBlockOffsetY * BlockSize;
            return new Vector3(column * BlockSize + BlockSizeHalf - BoardWidthHalf + offsetX,
                                row * BlockSize + BlockSizeHalf - BoardHeightHalf + offsetY, 0);
        }

        public Vector3 TilePosition(PositionIndex index, bool offset = false) {
            return TilePosition(index.Row, index.Column, offset);
        }

		/// <summary>
		/// Extends the end time but never shortens it: if it is 5.0 and a call at time 4.0 passes
		/// 0.5, the max keeps 5.0. Calls are ignored in fast-forward.
		/// </summary>
		public void SetAnimEndTimestamp(float timeDelay) {
			if (FastForward) {
				return;
			}
            LastAnimationEndTimestamp = Mathf.Max(LastAnimationEndTimestamp, Time.time + timeDelay);
        }

		/// <summary>
		/// Same max rule for the after-events timer.
		/// </summary>
		public void SetAfterEventsAnimEndTimestamp(float timeDelay) {
			if (FastForward) {
				return;
			}
            LastAfterEventsAnimationEndTimestamp = Mathf.Max(LastAfterEventsAnimationEndTimestamp, Time.time + timeDelay);
        }

		/// <summary>
		/// Same max rule for the game-over delay timer.
		/// </summary>
		public void SetGameOverEndTimestamp(float timeDelay) {
			if (FastForward) {
				return;
			}
            LastGameOverDelayTimestamp = Mathf.Max(LastGameOverDelayTimestamp, Time.time + timeDelay);
        }

        /// <summary>
        /// Always adds the score; the popup needs show to be true and a listener to be set. Colour
        /// blocks pop in their own colour and every other type in the Special colour.
        /// </summary>
        private void ProcessScore(AbstractBlockController block, int score, bool show = true) {
            GameManager.ScoreManager.AddScore(score);
            if (!show) {
                return;
            }

            if (OnShowScore == null) {
                return;
            }

            var colorType = ColorType.Special;
            if (block.BlockType == BlockType.Color) {
                colorType = block.Data.ColorType;
            }
			var color = Universe.GlobalColors.GetColor(colorType);
            OnShowScore(score, transform, color, block.transform.position);
        }

        /// <summary>
        /// Zero or negative points are ignored; positive points go to the power bar handler when
        /// one is registered.
        /// </summary>
        private void ProcessPowerBarPoints(int powerBarPoints) {
            if (powerBarPoints <= 0) {
                return;
            }

            if (GameManager.ScoreManager.PowerBarProgressUiUpdateEventHandler != null) {
                GameManager.ScoreManager.PowerBarProgressUiUpdateEventHandler(powerBarPoints);
            }
        }

        /// <summary>
        /// Dumps the whole layer that the given type belongs to.
        /// </summary>
        public string AsciArt(BlockType type) {
            return AsciArt(BlockTypeToLayer(type));
        }

        /// <summary>
        /// Builds a text dump of one layer with the top row first. A header of column numbers comes
        /// first, then each row from rows - 1 down to 0 with its number on the right. Empty cells
        /// print [ ] and filled cells print the block's AsciiArt. For 2 rows and 2 columns the
        /// output is the header, then row 1, then row 0. The outer loop only locates the requested
        /// layer.
        /// </summary>
        public string AsciArt(BoardLayer layer) {
            var builder = new StringBuilder(BoardData.BlockCount * 3);
            var cols = BoardData.Columns;
            var rows = BoardData.Rows;
            var layers = Enum.GetValues(typeof(BoardLayer));
            for (var l = 0; l < layers.Length; l++) {
                if (layer != (BoardLayer)layers.GetValue(l)) {
                    continue;
                }

                builder.Append("\n\n[AsciArt] layer=" + layer);
                for (var row = rows; row >= 0; row--) {
                    builder.AppendLine();
                    for (var col = 0; col < cols + 1; col++) {
                        // The header row skips the corner cell, so column numbers line up with the
                        // cells below.
                        if (row == rows && col == cols) { continue; }
                        if (row == rows) { builder.AppendFormat(" {0} ", col); }
                        else if (col == cols) { builder.AppendFormat(" {0}", row); }
                        else {
                            var block = GetBlockController(row, col, layer);
                            if (block == null) { builder.Append("[ ]"); }
                            else { builder.Append(block.AsciiArt); }
                         }
                    }
                }                
            }
            builder.Append("\n");

            return builder.ToString();
        }
        
        private bool IsOnBoard(PositionIndex index) {
            return index.IsOnBoard(BoardData.Rows, BoardData.Columns);
        }

        /// <summary>
        /// Lists the undertiles through GameManager.Board and starts the shine sequence on each
        /// one.
        /// </summary>
        public void PlayUndertileShineSequence() {
            var undertileBlocks = this.GameManager.Board.GetAllBlocksFromLayer(BoardLayer.Under);
            foreach (var block in undertileBlocks) {
                var undertileBlock = block as UndertileBlockController;
                if (undertileBlock != null) {
                    undertileBlock.PlayUndertileShineSequence();
                }
            }
        }

        /// <summary>
        /// Mirror of PlayUndertileShineSequence that stops the shine on every undertile.
        /// </summary>
        public void StopUndertileShineSequnece() {
            var undertileBlocks = this.GameManager.Board.GetAllBlocksFromLayer(BoardLayer.Under);
            foreach (var block in undertileBlocks) {
                var undertileBlock = block as UndertileBlockController;
                if (undertileBlock != null) {
                    undertileBlock.StopUndertileShineSequence();
                }
            }
        }
    }
}
