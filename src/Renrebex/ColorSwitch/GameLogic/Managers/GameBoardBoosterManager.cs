using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Board.Events;

namespace Renrebex.ColorSwitch.GameLogic.Managers
{
    /// <summary>
    /// The boosters chosen before a level; they pop onto the board when play starts.
    /// </summary>
    public class GameBoardBoosterManager
    {
        private CoreBoardLogic BoardLogic;
        private ColorType[] Colors;
        private readonly List<BoosterType> EnabledBoosters = new List<BoosterType>();

        public void Init(CoreBoardLogic boardLogic, ColorType[] colorTypes, List<BoosterType> enabledBoosters) {
            BoardLogic = boardLogic;
            Colors = colorTypes;
            EnabledBoosters.Clear();
            if (enabledBoosters != null) {
                EnabledBoosters.AddRange(enabledBoosters);
            }
        }

        public void AddEnabledGameBooster(BoosterType booster) {
            if (!EnabledBoosters.Contains(booster)) {
                EnabledBoosters.Add(booster);
            }
        }

        /// <summary>
        /// Pops the enabled boosters onto the board (their use is recorded where they are chosen);
        /// the events are empty when none was enabled.
        /// </summary>
        public BoardEvents ResolveBoosters() {
            var events = BoardLogic.PopBoosters(EnabledBoosters, Colors);
            EnabledBoosters.Clear();
            return events;
        }
    }
}
