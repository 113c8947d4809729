using System;
using Renrebex.ColorSwitch.GameLogic;
using Renrebex.ColorSwitch.GameLogic.Block;
using Renrebex.ColorSwitch.GameLogic.Board;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Renrebex.ColorSwitch.UI {
  /// <summary>
  /// None while idle, Follow while a block taken from the bucket is dragged, Release for the frame
  /// in which a drag ended.
  /// </summary>
  public enum FollowState {
    None,
    Follow,
    Release
  }

  /// <summary>
  /// The block dragged out of the bucket: a touch that starts on the bucket's collider picks up
  /// the bucket's block, which follows the pointer Offset (board units) above it so the finger does
  /// not hide it, and lifting the pointer drops it where it is shown.
  /// </summary>
  public class HoverBlockController : MonoBehaviour {
    [SerializeField] public  Collider      BucketCollider;
    [SerializeField] private BlockRenderer HoverBlock;
    [SerializeField] private GameObject    TrailVFX;
    [SerializeField] public  Vector2       Offset = new Vector2(0f, 1.5f);

    [NonSerialized] public bool IsHoverEnabled = true;

    /// <summary>
    /// The only cell a block may be dropped on, or null for any cell.
    /// </summary>
    [NonSerialized] public PositionIndex RestrictedPosition;

    public FollowState FollowState { get; private set; }

    public bool IsNoneState {
      get { return FollowState == FollowState.None; }
    }

    public bool IsPositionRestrictionSatisfied(PositionIndex position) {
      return RestrictedPosition == null || RestrictedPosition.Equals(position);
    }

    /// <summary>
    /// Picks up the bucket's block when the touch starts on the bucket, hovering is on and the
    /// bucket takes input.
    /// </summary>
    public void OnTouchDown(PointerEventData eventData, bool isBucketCollider) {
      GameManager game = GameManager.Instance;
      if (!isBucketCollider || !IsHoverEnabled || !game.BucketController.IsEnabled || game.BucketManager.BucketData == null) {
        return;
      }

      FollowState = FollowState.Follow;
      HoverBlock.RenderBlock(game.BucketManager.BucketData.PrimaryBlockData);
      HoverBlock.gameObject.SetActive(true);
      TrailVFX.SetActive(true);
      Follow(eventData.position);
    }

    public void OnTouchDrag(PointerEventData eventData) {
      if (FollowState == FollowState.Follow) {
        Follow(eventData.position);
      }
    }

    /// <summary>
    /// Drops the dragged block; true when a drag ended.
    /// </summary>
    public bool OnTouchUp(PointerEventData eventData) {
      if (FollowState != FollowState.Follow) {
        return false;
      }

      FollowState = FollowState.Release;
      HoverBlock.gameObject.SetActive(false);
      return true;
    }

    public void ForceTrailVFXHide() {
      TrailVFX.SetActive(false);
    }

    /// <summary>
    /// Back to idle with nothing picked up, for a new level.
    /// </summary>
    public void ResetHover() {
      FollowState    = FollowState.None;
      IsHoverEnabled = true;
      HoverBlock.gameObject.SetActive(false);
      TrailVFX.SetActive(false);
    }

    private void Follow(Vector2 screenPosition) {
      Camera camera = GameManager.Instance.GameCamera;
      float boardZ = GameManager.Instance.Board.transform.position.z;
      Vector3 world = camera.ScreenToWorldPoint(new Vector3(screenPosition.x, screenPosition.y, camera.transform.position.z - boardZ));
      HoverBlock.transform.position = new Vector3(world.x + Offset.x, world.y + Offset.y, boardZ);
    }

    private void Update() {
      if (FollowState == FollowState.Release) {
        FollowState = FollowState.None;
      }
    }
  }
}
