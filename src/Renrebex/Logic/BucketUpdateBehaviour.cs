using UnityEngine;

namespace Renrebex.Logic {
	/// <summary>
	/// A behaviour whose per-frame work is OnPreUpdate, given the frame's delta time.
	/// </summary>
	public abstract class BucketUpdateBehaviour : MonoBehaviour {
		protected virtual void Awake() {
		}

		public virtual void OnPreUpdate(float deltaTime) {
		}

		private void Update() {
			this.OnPreUpdate(Time.deltaTime);
		}
	}
}
