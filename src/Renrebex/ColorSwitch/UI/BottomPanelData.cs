/*
 * Plain data holder for the bottom panel: level, current bucket, uses left per power-up, and the
 * power bar's power-up type and progress. Every setter overwrites its value without checks.
 */
using System.Collections.Generic;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.UI;

namespace Renrebex.ColorSwitch.UI {
  public class BottomPanelData {
    public int Level { get; private set; }

    public BucketData BucketData;

    /// <summary>
    /// A new power-up type adds an entry and a repeated type overwrites it, so each type holds only
    /// its latest count.
    /// </summary>
    public Dictionary<PowerUpType, int> PowerUpUsages = new Dictionary<PowerUpType, int>();

    public PowerUpType PowerBarPowerUp;
    public int         PowerBarMaxProgress;
    public int         PowerBarProgress;

    public void UpdateBucketBlock(BucketData bucketData) {
      BucketData = bucketData;
    }

    public void UpdateLevel(int level) {
      Level = level;
    }

    public void UpdatePowerUpUsage(PowerUpType powerUpType, int usageLeft) {
      PowerUpUsages[powerUpType] = usageLeft;
    }

    public void UpdatePowerBarPowerUp(PowerUpType powerUpType) {
      PowerBarPowerUp = powerUpType;
    }

    /// <summary>
    /// Also sets the power-up type, so UpdatePowerBarPowerUp is not needed alongside this call.
    /// </summary>
    public void UpdatePowerBarProgress(PowerUpType powerBarPowerUp, int progress, int maxProgress) {
      PowerBarPowerUp     = powerBarPowerUp;
      PowerBarProgress    = progress;
      PowerBarMaxProgress = maxProgress;
    }
  }
}
