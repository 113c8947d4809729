/*
 * Shows the bucket's current block and animates block changes. The first Refresh after creation or
 * OnLevelReset only draws the block. Later calls with a different BucketData show the old block in
 * BlockPrevious and hide the new one. They then play the morph-out and morph-in sequences, unless
 * the board is flying a block in from the bucket and no block is hovering.
 */
using Renrebex.ColorSwitch.GameLogic.Block;
using Renrebex.ColorSwitch.GameLogic.Block.Data;
using Renrebex.ColorSwitch.GameLogic.Board;
using Renrebex.ColorSwitch.UI;
using Renrebex.Logic;
using Bradalia.Raven;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Renrebex.ColorSwitch.UI {
  public class BucketController : UIBehaviour {
    [SerializeField] public  BlockRenderer  BlockCurrent;
    [SerializeField] public  BlockRenderer  BlockPrevious;
    [SerializeField] private RavenSequence  MorphInSequence;
    [SerializeField] private RavenSequence  MorphOutSequence;
    [SerializeField] private RavenSequence  BucketHintSequence;
    [SerializeField] private CanvasGroup CanvasGroup;
    
    private BucketData                       Data;
    private GameBlockData PreviousBlockData;

    /// <summary>
    /// True until the first Refresh after creation or OnLevelReset; that first refresh skips the
    /// previous-block display and the morphs.
    /// </summary>
    private bool IsFirstBucket = true;

    public virtual string Tag {
      get { return GetType().Name; }
    }

    /// <summary>
    /// Reflects the interactable flag set by SetEnabled.
    /// </summary>
    public bool IsEnabled {
      get { return CanvasGroup.interactable; }
    }

    public void OnLevelReset() {
      IsFirstBucket = true;
    }

    public void Refresh(BucketData data) {
      if (IsFirstBucket) {
        IsFirstBucket     = false;
        Data              = data;
        PreviousBlockData = data.PrimaryBlockData;
        BlockCurrent.RenderBlock(data.PrimaryBlockData);
        return;
      }

      // Compares by reference: passing the same BucketData object again does nothing, even if its
      // contents changed.
      if (Data == data) {
        return;
      }

      Data = data;

      // Starting state for the morphs: the new block is drawn but hidden, and the old block is
      // shown upright in BlockPrevious.
      BlockCurrent.RenderBlock(data.PrimaryBlockData);
      BlockCurrent.gameObject.SetActive(false);
      BlockPrevious.RenderBlock(PreviousBlockData);
      BlockPrevious.transform.rotation = Quaternion.identity;
      BlockPrevious.gameObject.SetActive(true);
      // Kept so the next change can show this block as the previous one.
      PreviousBlockData = data.PrimaryBlockData;

      bool playFlyInAnimation = GameManager.Instance.Board.FlyInFromBucket || GameManager.Instance.Board.FlyInFromBucketFast;

      bool isHovering = !GameManager.Instance.GameUiController.HoverBlockController.IsNoneState;

      // if fly in animation is forced & block is not moving (it's not hovering), skip morphing animations
      if (!isHovering && playFlyInAnimation) {
        return;
      }

      MorphOut();
      MorphIn();
    }

    public void MorphOut() {
      if (BucketHintSequence.Playing) {
        BucketHintSequence.Stop();
      }

      // The out-morph jumps to its end whenever the hover block's FollowState is anything other
      // than None.
      bool instant = GameManager.Instance.GameUiController.HoverBlockController.FollowState != FollowState.None;
      MorphOutSequence.Play(true, instant);
    }

    public void MorphIn() {
      if (BucketHintSequence.Playing) {
        BucketHintSequence.Stop();
      }

      MorphInSequence.Play(true);
    }

    public void HintBucket() {
      BucketHintSequence.Play(true);
    }

    /// <summary>
    /// Setting blocksRaycasts as well stops the bucket from catching pointer input while it is
    /// disabled.
    /// </summary>
    public void SetEnabled(bool enabled) {
      CanvasGroup.interactable = enabled;
      CanvasGroup.blocksRaycasts = enabled;
    }


  }
}
