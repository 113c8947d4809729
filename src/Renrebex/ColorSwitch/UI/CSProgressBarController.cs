using UnityEngine;
using UnityEngine.UI;

namespace Renrebex.ColorSwitch.UI {
  /// <summary>
  /// A progress bar: the fill image shows value over max value, the optional text "value/max".
  /// </summary>
  public class CSProgressBarController : MonoBehaviour {
    [SerializeField] private Image FillImage;
    [SerializeField] private Text  ValueTxt;

    public int MaxValue { get; private set; }

    /// <summary>
    /// Jumps to value and keeps the max value.
    /// </summary>
    public void Reset(int value) {
      SetProgress(value, MaxValue);
    }

    public void SetProgress(int value, int maxValue) {
      MaxValue = maxValue;
      FillImage.fillAmount = maxValue > 0 ? (float)value / maxValue : 0f;
      if (ValueTxt != null) {
        ValueTxt.text = string.Format("{0}/{1}", value, maxValue);
      }
    }
  }
}
