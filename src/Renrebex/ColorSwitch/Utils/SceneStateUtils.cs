/*
 * Tells whether a dialog state is active over the scene.
 */
using Renrebex.Logic;

namespace Renrebex.ColorSwitch.Utils {
	public static class SceneStateUtils {
		public static bool IsAnyDialogOpen {
			get {
				SceneStateManager manager = Manager<SceneStateManager>.Instance;
				// With no scene state manager in the scene, this reports no dialog open.
				return manager != null && manager.GetActiveStateBehaviour(SceneStateManager.DialogLayer) != null;
			}
		}
	}
}
