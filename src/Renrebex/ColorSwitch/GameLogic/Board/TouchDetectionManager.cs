using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Renrebex.ColorSwitch.GameLogic.Board {
	public enum MoveType {
		None,
		Tap,
		BucketDrag,
		BoardDrag
	}

	/// <summary>
	/// Classifies each finished touch of a level for analytics: a touch that starts on the bucket
	/// is a bucket drag; one on the board is a tap, or a board drag once it has moved further than
	/// DragThreshold pixels. Touches that start elsewhere are not moves and are not recorded.
	/// </summary>
	public class TouchDetectionManager {
		public const float DragThreshold = 20f;

		public List<MoveType> MoveTypes { get; private set; }

		private readonly GameManager gameManager;
		private bool touchActive;
		private bool startedOnBucket;
		private Vector2 touchDownPosition;
		private float furthestDistance;

		public TouchDetectionManager(GameManager gameManager) {
			this.gameManager = gameManager;
			this.MoveTypes = new List<MoveType>();
		}

		public void OnTouchDown(PointerEventData eventData, bool isBucketCollider) {
			this.touchActive = isBucketCollider || this.gameManager.Board.GetCoordOnBoard(eventData.position) != null;
			this.startedOnBucket = isBucketCollider;
			this.touchDownPosition = eventData.position;
			this.furthestDistance = 0f;
		}

		public void OnTouchDrag(PointerEventData eventData) {
			if (this.touchActive) {
				this.furthestDistance = Mathf.Max(this.furthestDistance, Vector2.Distance(this.touchDownPosition, eventData.position));
			}
		}

		public void OnTouchUp(PointerEventData eventData) {
			if (!this.touchActive) {
				return;
			}
			this.OnTouchDrag(eventData);
			this.touchActive = false;
			if (this.startedOnBucket) {
				this.MoveTypes.Add(MoveType.BucketDrag);
			} else {
				this.MoveTypes.Add(this.furthestDistance > DragThreshold ? MoveType.BoardDrag : MoveType.Tap);
			}
		}

		/// <summary>
		/// Drops a touch in progress; the recorded move types stay for the level's finish event.
		/// </summary>
		public void OnReset() {
			this.touchActive = false;
		}
	}
}
