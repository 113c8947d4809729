/*
 * Moments the tutorial reacts to: a level's start and a placed block.
 */
namespace Renrebex.ColorSwitch.TutorialSM.Enum {
	public enum TutorialTriggerTypeEnum {
		OnGameStarted,
		OnBlockPlaced
	}
}
