using System.Collections.Generic;
using System.Linq;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.Hrle.Data;

namespace Renrebex.ColorSwitch.GameLogic.Managers
{
    /// <summary>
    /// Grades the colours by the board: a good colour can burst somewhere if placed now.
    /// </summary>
    public class ColorGradingManager
    {
        private readonly CSLevelData Level;
        private readonly CoreBoardLogic BoardLogic;
        private readonly HrleDifficultyPackage DifficultyPackage;

        /// <summary>difficultyPackage overrides the level's own (from its HRLE level) when given.</summary>
        public ColorGradingManager(CSLevelData levelData, CoreBoardLogic boardLogic, HrleDifficultyPackage difficultyPackage) {
            Level = levelData;
            BoardLogic = boardLogic;
            DifficultyPackage = difficultyPackage;
        }

        /// <summary>
        /// How likely (0 to 1) the bucket gives a good colour: the difficulty package's, else the
        /// level's.
        /// </summary>
        public float GoodChance {
            get {
                var package = DifficultyPackage ?? (Level.HrleLevel == null ? null : Level.HrleLevel.DifficultyPackage);
                return package != null ? package.GoodChance : Level.GoodChance / 100f;
            }
        }

        public List<ColorType> GetGoodColors(ColorType[] colors) {
            return colors.Where(color => BoardLogic.FindMatchPositions(color).Count > 0).ToList();
        }
    }
}
