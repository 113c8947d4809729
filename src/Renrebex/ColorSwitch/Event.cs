namespace Renrebex.ColorSwitch {
	/// <summary>
	/// Trigger ids handed to the scene states through SceneStateManager.SetParameterIntTrigger.
	/// </summary>
	public static class Event {
		public enum Gameplay {
			PLACE_BLOCK,
			GAMEWIN,
			GAMEOVER,
			GAMEFAILED
		}
	}
}
