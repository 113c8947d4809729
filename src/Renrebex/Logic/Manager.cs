using UnityEngine;

namespace Renrebex.Logic {
	/// <summary>
	/// Scene singleton: the live component of type T is reachable through Instance from its Awake
	/// until it is destroyed.
	/// </summary>
	public abstract class Manager<T> : MonoBehaviour where T : Manager<T> {
		public static T Instance { get; private set; }

		protected virtual void Awake() {
			Instance = (T)this;
		}

		protected virtual void OnDestroy() {
			if (Instance == this) {
				Instance = null;
			}
		}
	}
}
