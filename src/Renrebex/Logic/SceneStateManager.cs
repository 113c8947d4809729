using System;
using Renrebex.Tagging;
using UnityEngine;

namespace Renrebex.Logic {
	/// <summary>
	/// A scene or dialog state: a component on the SceneStateManager's object. Its panel is shown
	/// only while it is active.
	/// </summary>
	public abstract class SceneStateBehaviour : MonoBehaviour {
		[SerializeField]
		protected GameObject Panel;

		/// <summary>
		/// 0 for scene states, 1 for dialogs, which open over the scene state.
		/// </summary>
		public virtual int Layer {
			get { return SceneStateManager.SceneLayer; }
		}

		public virtual Tag Tag {
			get { return Tag.GameScene; }
		}

		public virtual void OnEnter(object data) {
			if (this.Panel != null) {
				this.Panel.SetActive(true);
			}
		}

		public virtual void OnExit() {
			if (this.Panel != null) {
				this.Panel.SetActive(false);
			}
		}

		public virtual void OnTrigger(int trigger, object data) {
		}

		public virtual void OnStateUpdate() {
		}
	}

	/// <summary>
	/// Keeps the active state of each layer, switches states and hands triggers to the active scene
	/// state.
	/// </summary>
	public class SceneStateManager : Manager<SceneStateManager> {
		public const int SceneLayer = 0;
		public const int DialogLayer = 1;

		/// <summary>
		/// Previous state type, next state type (null when a layer is emptied) and layer index.
		/// </summary>
		public Action<Type, Type, int> OnStateChange;

		private readonly SceneStateBehaviour[] activeStates = new SceneStateBehaviour[2];

		public SceneStateBehaviour GetActiveStateBehaviour(int layerIndex) {
			return this.activeStates[layerIndex];
		}

		/// <summary>
		/// Leaves the active state of T's layer and enters T with the data. The change is announced
		/// before OnEnter runs, so a state that changes state again on entry is announced in order.
		/// </summary>
		public void ChangeState<T>(object data = null) where T : SceneStateBehaviour {
			T next = this.GetComponent<T>();
			this.SetState(next.Layer, next);
			next.OnEnter(data);
		}

		public void CloseDialog() {
			this.SetState(DialogLayer, null);
		}

		private void SetState(int layer, SceneStateBehaviour next) {
			SceneStateBehaviour previous = this.activeStates[layer];
			if (previous != null) {
				previous.OnExit();
			}
			this.activeStates[layer] = next;
			if (this.OnStateChange != null) {
				this.OnStateChange(previous == null ? null : previous.GetType(), next == null ? null : next.GetType(), layer);
			}
		}

		/// <summary>
		/// The trigger goes to the active scene state when its tag matches; otherwise it is dropped.
		/// </summary>
		public void SetParameterIntTrigger(Tag tag, int trigger, object data) {
			SceneStateBehaviour state = this.activeStates[SceneLayer];
			if (state != null && state.Tag == tag) {
				state.OnTrigger(trigger, data);
			}
		}

		private void Update() {
			for (int i = 0; i < this.activeStates.Length; ++i) {
				if (this.activeStates[i] != null) {
					this.activeStates[i].OnStateUpdate();
				}
			}
		}
	}
}
