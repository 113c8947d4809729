namespace Renrebex.ColorSwitch.Utils {
	/// <summary>
	/// The camera layers blocks are drawn on: they rest on the board layer and are lifted to the
	/// overlay layer, drawn above the board's dimming, while they animate.
	/// </summary>
	public static class UtilsUI {
		public const int LayerBoard = 8;
		public const int LayerOverlay = 9;
	}
}
