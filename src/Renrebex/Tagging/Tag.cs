namespace Renrebex.Tagging {
	/// <summary>
	/// Tags of the scene states; a trigger reaches the active scene state only when the tags match.
	/// </summary>
	public enum Tag {
		PreGameScene,
		GameScene
	}
}
