using UnityEngine;

/// <summary>
/// Put on the achievement panel: while the panel is open, TempEventManager's close event hides it.
/// </summary>
public class AchievementPanel : MonoBehaviour
{
    private void OnEnable()
    {
        TempEventManager.delegateColseAchievementUIEvent += Close;
    }

    private void OnDisable()
    {
        TempEventManager.delegateColseAchievementUIEvent -= Close;
    }

    private void Close()
    {
        gameObject.SetActive(false);
    }
}
