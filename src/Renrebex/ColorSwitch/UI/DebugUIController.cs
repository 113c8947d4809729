/*
 * Shows a development-only next-bucket button. The button is hidden in Awake, and from Start
 * onward each layer-0 scene state change sets its visibility.
 */
using System;
using Renrebex.Logic;
using Renrebex.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Renrebex.ColorSwitch.UI {
  public class DebugUIController : UIBehaviour {
    [SerializeField] private GameObject DevelGamePlayNextBucketButton;

    [SerializeField] private Canvas Canvas;

    protected override void Awake() {
      base.Awake();

      DevelGamePlayNextBucketButton.gameObject.SetActive(false);
    }

    protected override void Start() {
      base.Start();
      Manager<SceneStateManager>.Instance.OnStateChange += OnStateChange;
    }

    public void Init(Camera camera) {
      Canvas.worldCamera = camera;
    }

    private void OnStateChange(Type previousState, Type nextState, int layerIndex) {
      // State changes on other layers leave the button as it is.
      if (layerIndex != 0)
        return;
      bool isDevelDebug = BuildConfig.IsDevel;
      bool isSceneActive = nextState == typeof(States.Scene.PreGameSceneStateController);
      // Visible only in a devel build while the new layer-0 state is the pre-game scene; any other
      // layer-0 state hides it again.
      DevelGamePlayNextBucketButton.gameObject.SetActive(isSceneActive && isDevelDebug);
    }
  }
}
