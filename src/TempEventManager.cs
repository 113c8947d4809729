/*
 * Three static parameterless delegate fields that any code can subscribe to or invoke. Each is
 * null until a handler is added, so invoking one that has no handler throws.
 */
using UnityEngine;

public class TempEventManager
{
    public delegate void DelegateColseAchievementUIEvent();
    public static DelegateColseAchievementUIEvent delegateColseAchievementUIEvent;//关闭成就界面界面时事件

    public delegate void DelegateRefreshScrollViewEvent();
    public static DelegateRefreshScrollViewEvent delegateRefreshScrollViewEvent;//刷新滚动列表事件

    public delegate void DelegateShowRedPointEvent();
    public static DelegateShowRedPointEvent delegateShowRedPointEvent;//显示小红点事件


}
