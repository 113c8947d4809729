using UnityEngine;

namespace Renrebex.ColorSwitch.GameLogic.Board.HintSystem
{
    /// <summary>
    /// The tutorial's guide line over the board. GameManager hands it to the hint system, which
    /// does not draw it in the levels shipped here.
    /// </summary>
    public class TutorialLineController : MonoBehaviour
    {
    }
}
