using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Put on the achievement panel: while the panel is open, TempEventManager's close event hides it
/// and its refresh event refills the panel's list, so each row reads the save data as it is now.
/// Opening the panel fires the refresh event; closing it fires the red-point event, so the menu's
/// red point is checked again.
/// </summary>
public class AchievementPanel : MonoBehaviour
{
    private void OnEnable()
    {
        TempEventManager.delegateColseAchievementUIEvent += Close;
        TempEventManager.delegateRefreshScrollViewEvent += Refresh;
        TempEventManager.delegateRefreshScrollViewEvent();
    }

    private void OnDisable()
    {
        TempEventManager.delegateColseAchievementUIEvent -= Close;
        TempEventManager.delegateRefreshScrollViewEvent -= Refresh;
        if (TempEventManager.delegateShowRedPointEvent != null)
        {
            TempEventManager.delegateShowRedPointEvent();
        }
    }

    private void Close()
    {
        gameObject.SetActive(false);
    }

    private void Refresh()
    {
        foreach (LoopScrollRect list in GetComponentsInChildren<LoopScrollRect>())
        {
            list.RefillCells(0);
        }
    }
}
