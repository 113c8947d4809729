using System;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.GameLogic.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.UI.Controller.Boosters {
  /// <summary>
  /// What a power-up button knows of its booster: the level it unlocks at.
  /// </summary>
  [Serializable]
  public class BoosterData {
    public int UnlockLevel;
  }

  /// <summary>
  /// A power-up button showing its uses left. A click activates its power-up, or puts it away when
  /// it is the active one.
  /// </summary>
  public class PowerupController : UIBehaviour {
    [SerializeField] public  BoosterData BoosterData;
    [SerializeField] private PowerUpType PowerUpType;
    [SerializeField] private Button      Button;
    [SerializeField] private Text        UsesTxt;

    protected override void Awake() {
      base.Awake();
      Button.onClick.AddListener(OnClick);
    }

    public void SetEnabled(bool enabled) {
      Button.interactable = enabled;
    }

    public void SetUsesLeft(int usesLeft) {
      UsesTxt.text = usesLeft.ToString();
    }

    private void OnClick() {
      PowerUpManager powerUps = GameManager.Instance.PowerUpManager;
      powerUps.SetActivatedPowerUp(powerUps.GetActivatedPowerUp() == PowerUpType ? PowerUpType.None : PowerUpType);
    }
  }
}
