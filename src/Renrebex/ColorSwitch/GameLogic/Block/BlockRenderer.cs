using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.GameLogic.Block
{
    /// <summary>
    /// Draws a block: its kind and colour (the glow variant for the glow layer). The art is blank,
    /// so the drawing is the block's three-character picture in Label; a renderer without a Label
    /// only remembers what it shows.
    /// </summary>
    public class BlockRenderer : MonoBehaviour
    {
        [SerializeField]
        private Text Label;

        public BlockData Data { get; private set; }

        public bool IsGlow { get; private set; }

        public void RenderBlock(BlockData data, bool glow = false)
        {
            Data = data;
            IsGlow = glow;
            if (Label != null)
            {
                Label.text = data == null ? string.Empty : data.AsciiArt();
            }
        }
    }
}
