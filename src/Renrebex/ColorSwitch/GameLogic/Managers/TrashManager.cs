using System.Collections.Generic;
using System.Linq;

namespace Renrebex.ColorSwitch.GameLogic.Managers
{
    /// <summary>
    /// The level's trash table: weighted colours of the blocks that drop in from above the board
    /// into emptied top cells, and fill the level's '?' cells at the start. The None weight is the
    /// chance that an emptied cell stays empty.
    /// </summary>
    public class TrashManager
    {
        private readonly Dictionary<ColorType, int> Table;

        public TrashManager(CSLevelData levelData) {
            Table = levelData.Trash;
        }

        /// <summary>
        /// A weighted draw; None means no block. Without allowEmpty the None weight is left out,
        /// and a table with no colour gives None.
        /// </summary>
        public ColorType NextColor(bool allowEmpty) {
            var entries = Table.Where(entry => entry.Value > 0 && (allowEmpty || entry.Key != ColorType.None)).ToList();
            var roll = GamePlayRandom.Range(0, entries.Sum(entry => entry.Value));
            foreach (var entry in entries) {
                roll -= entry.Value;
                if (roll < 0) {
                    return entry.Key;
                }
            }
            return ColorType.None;
        }

        public string ConfigToString() {
            return string.Join(",", Table.Select(entry => entry.Key + ":" + entry.Value));
        }
    }
}
