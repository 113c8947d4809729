using System;
using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Board;

namespace Renrebex.ColorSwitch.GameLogic.Managers
{
    /// <summary>
    /// The level's power-ups: the bomb and colour remover the player activates (each with the
    /// uses the level gives), and the power bar, which fills with burst points and when full
    /// gives a rainbow block.
    /// </summary>
    public class PowerUpManager
    {
        /// <summary>A power-up and its uses left.</summary>
        public Action<PowerUpType, int> OnPowerUpUpdateEventHandler;
        /// <summary>The power bar's power-up, its shown progress and its size.</summary>
        public Action<PowerUpType, int, int> OnPowerBarUpdateEventHandler;
        /// <summary>The power-up now activated (None when it is put away or used).</summary>
        public Action<PowerUpType> OnPowerUpActivatedEventHandler;

        private readonly Dictionary<PowerUpType, int> UsesLeft = new Dictionary<PowerUpType, int>();
        private PowerUpType ActivatedPowerUp;
        private int PowerBarSize;
        private int PowerBarUiProgress;

        /// <summary>Points earned towards the next power-bar rainbow.</summary>
        public int PowerBarProgress { get; private set; }
        public bool IsPowerBarFull { get { return PowerBarSize > 0 && PowerBarProgress >= PowerBarSize; } }
        /// <summary>An activated power-up shows its info until it is used or put away.</summary>
        public bool IsPowerUpInfoOpened { get { return ActivatedPowerUp != PowerUpType.None; } }

        public void Init(CSLevelData levelData) {
            PowerBarSize = levelData.PowerBarPoints;
            foreach (var type in new[] { PowerUpType.BlockRemover, PowerUpType.ColorRemover }) {
                int uses;
                levelData.PowerUps.TryGetValue(type, out uses);
                SetUsesLeft(type, uses);
            }
            if (OnPowerBarUpdateEventHandler != null) {
                OnPowerBarUpdateEventHandler(PowerUpType.Rainbow, 0, PowerBarSize);
            }
        }

        public PowerUpType GetActivatedPowerUp() {
            return ActivatedPowerUp;
        }

        /// <summary>
        /// Activates a power-up that has uses left, or puts the active one away with None.
        /// </summary>
        public void SetActivatedPowerUp(PowerUpType type) {
            if (type != PowerUpType.None && UsesLeft[type] <= 0) {
                return;
            }
            ActivatedPowerUp = type;
            if (OnPowerUpActivatedEventHandler != null) {
                OnPowerUpActivatedEventHandler(type);
            }
        }

        /// <summary>
        /// Uses up one of the activated power-up, once per activation: true when one was used.
        /// The use is recorded for analytics and the achievements.
        /// </summary>
        public bool DecreaseActivatedPowerUpCounter() {
            var type = ActivatedPowerUp;
            if (type == PowerUpType.None) {
                return false;
            }
            ActivatedPowerUp = PowerUpType.None;
            SetUsesLeft(type, UsesLeft[type] - 1);
            if (type == PowerUpType.BlockRemover) {
                GameManager.Instance.AddElementRemoverUsed(1);
                MidenoSaveData.AddBlockToolCount(BoosterType.BlockRemover, 1);
            }
            else {
                GameManager.Instance.AddColorRemoverUsed(1);
                MidenoSaveData.AddBlockToolCount(BoosterType.ColorRemover, 1);
            }
            return true;
        }

        public void OnPowerBarProgressUpdateCallback(int points) {
            PowerBarProgress += points;
        }

        /// <summary>
        /// Called as bursts are shown: the bar shows full when it fills, then carries the rest,
        /// which a call with no points shows once the full bar has drained.
        /// </summary>
        public void OnPowerBarProgressUiUpdateCallback(int points) {
            PowerBarUiProgress += points;
            var shown = PowerBarUiProgress;
            if (PowerBarSize > 0 && PowerBarUiProgress >= PowerBarSize) {
                PowerBarUiProgress -= PowerBarSize;
                shown = PowerBarSize;
            }
            if (OnPowerBarUpdateEventHandler != null) {
                OnPowerBarUpdateEventHandler(PowerUpType.Rainbow, shown, PowerBarSize);
            }
        }

        /// <summary>Empties the full bar for the rainbow the board logic places.</summary>
        public void UsePowerBar() {
            PowerBarProgress -= PowerBarSize;
            if (GameManager.Instance != null) {
                GameManager.Instance.AddPowerBarsUsed(1);
            }
        }

        private void SetUsesLeft(PowerUpType type, int uses) {
            UsesLeft[type] = uses;
            if (OnPowerUpUpdateEventHandler != null) {
                OnPowerUpUpdateEventHandler(type, uses);
            }
        }
    }
}
