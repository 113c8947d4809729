using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.GameLogic.Block
{
    /// <summary>
    /// Draws a block, or its glow for the glow layer. The art is blank, so the drawing is the
    /// block's three-character picture in Label (the same for the glow); a renderer without a
    /// Label draws nothing visible.
    /// </summary>
    public class BlockRenderer : MonoBehaviour
    {
        [SerializeField]
        private Text Label;

        public void RenderBlock(BlockData data, bool glow = false)
        {
            if (Label != null)
            {
                Label.text = data == null ? string.Empty : data.AsciiArt();
            }
        }
    }
}
