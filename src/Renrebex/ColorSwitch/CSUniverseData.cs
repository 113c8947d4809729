using Renrebex.ColorSwitch.GameLogic;
using UnityEngine;

namespace Renrebex.ColorSwitch
{
    /// <summary>
    /// The game's tuning, kept by Unity in an asset; here the values are field initialisers.
    /// </summary>
    public class CSUniverseData
    {
        /// <summary>Seconds after pre-game ends before the first board events play.</summary>
        public float BoardSpawnBlocksDelay = 0.3f;
        /// <summary>Seconds before a goal's panel shows a change.</summary>
        public float GoalUIUpdateDelay = 0.4f;

        public SquareBoardConfigs SquareBoardConfigs = new SquareBoardConfigs();
        public GlobalColors GlobalColors = new GlobalColors();
        public ScoreConfigs ScoreConfigs = new ScoreConfigs();
        public PowerBarPointsConfigs PowerBarPointsConfigs = new PowerBarPointsConfigs();
        public BlockTimingConfigs BlockTimingConfigs = new BlockTimingConfigs();
    }

    public class SquareBoardConfigs
    {
        /// <summary>Screen fractions kept free above and below the board.</summary>
        public float TopPadding = 0.15f;
        public float BottomPadding = 0.2f;
        public float PaddingInBlockSizeUnits = 1f;
        /// <summary>Board size tiers (columns, rows) that the camera framing snaps to.</summary>
        public int[] SwitchBoardScaleAtColumn = { 6, 8 };
        public int[] SwitchBoardScaleAtRow = { 8, 10 };
    }

    public class GlobalColors
    {
        /// <summary>Indexed by ColorType.</summary>
        public Color[] Colors = {
            new Color(0.5f, 0.5f, 0.5f, 1f),
            new Color(0.93f, 0.2f, 0.25f, 1f),
            new Color(1f, 0.84f, 0.15f, 1f),
            new Color(0.3f, 0.8f, 0.3f, 1f),
            new Color(0.2f, 0.5f, 0.95f, 1f),
            new Color(0.65f, 0.3f, 0.85f, 1f),
            new Color(1f, 1f, 1f, 1f),
            new Color(1f, 0.95f, 0.6f, 1f)
        };

        public Color GetColor(ColorType colorType) {
            return Colors[(int) colorType];
        }
    }

    public class ScoreConfigs
    {
        /// <summary>Per block in a burst group, multiplied by the combo round.</summary>
        public int BurstScore = 10;
        /// <summary>Per block a power-up clears.</summary>
        public int ClearScore = 10;
        /// <summary>Per button that falls off the board.</summary>
        public int ButtonScore = 50;
    }

    public class PowerBarPointsConfigs
    {
        /// <summary>Power-bar points per burst block.</summary>
        public int BurstPoints = 1;
    }

    /// <summary>
    /// Seconds that board events and block animations take.
    /// </summary>
    public class BlockTimingConfigs
    {
        public float PopDuration = 0.3f;
        public float PlaceDuration = 0.25f;
        public float BurstDuration = 0.3f;
        public float FallDuration = 0.3f;
        public float FlyInDuration = 0.5f;
        public float ClearBlockDuration = 0.3f;
        public float IllegalMoveAnimTime = 0.3f;
        public float BlockFlyOutAnimTime = 0.6f;
    }
}
