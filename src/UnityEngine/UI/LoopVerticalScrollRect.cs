/*
 * Vertical variant of LoopScrollRect: it supplies the y-axis measurements the base class works
 * with and decides when to create or recycle items at either end. UpdateItems compares the visible
 * area's bounds with the content bounds. It adds items where the view reaches past the content,
 * and removes them where the content extends beyond the view by more than threshold, so a band of
 * that width triggers neither. Item height comes from a GridLayoutGroup cell when one is set,
 * otherwise from each item's preferred height.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    /// <summary>
    /// 垂直循环列表
    /// 1. 可垂直滚动循环
    /// 2. 列表项高度可由列表项自己决定（不要求统一高度）
    /// </summary>
    [AddComponentMenu("UI/Loop Vertical Scroll Rect", 51)]
    [DisallowMultipleComponent]
    public class LoopVerticalScrollRect : LoopScrollRect
    {
        /// <summary>
        /// Height one item occupies, spacing included: with contentSpacing 5 and a 100-high grid
        /// cell this returns 105; without a grid it uses the item's own preferred height.
        /// </summary>
        protected override float GetSize(RectTransform item)
        {
            float size = contentSpacing;
            if (m_GridLayout != null)
            {
                size += m_GridLayout.cellSize.y;
            }
            else
            {
                size += LayoutUtility.GetPreferredHeight(item);
            }
            return size;
        }

        protected override float GetDimension(Vector2 vector)
        {
            return vector.y;
        }

        protected override Vector2 GetVector(float value)
        {
            return new Vector2(0, value);
        }

        protected override void Awake()
        {
            base.Awake();
            // Overrides whatever value base.Awake left in directionSign.
            directionSign = -1;

            GridLayoutGroup layout = content.GetComponent<GridLayoutGroup>();
            // Only a fixed-column grid is accepted; other constraints are logged, but setup
            // continues.
            if (layout != null && layout.constraint != GridLayoutGroup.Constraint.FixedColumnCount)
            {
                Debug.LogError("[LoopHorizontalScrollRect] unsupported GridLayoutGroup constraint");
            }
        }

        // 根据情况更新itemList当前的显示
        protected override bool UpdateItems(Bounds viewBounds, Bounds contentBounds)
        {
            bool changed = false;

            // 往下拉，已经看不到底部的item，需要在底部添加新的item，且删除不需要显示的顶部的item以循环利用
            if (viewBounds.min.y < contentBounds.min.y)
            {
                float size = NewItemAtEnd();
                float totalSize = size;
                // contentBounds is not refreshed in the loop, so totalSize tracks how far the
                // content has grown. Example: view bottom -500, content bottom -300, items 105
                // high: after one add, -500 < -405 so a second is added, then -500 < -510 fails
                // and it stops. A zero size means no further item could be added.
                while (size > 0 && viewBounds.min.y < contentBounds.min.y - totalSize)
                {
                    size = NewItemAtEnd();
                    totalSize += size;
                }
                if (totalSize > 0)
                {
                    changed = true;
                }
            }
            // 往下拉，底部募集看到空白，需要删除底部的item，且在顶部添加item以循环利用
            else if (viewBounds.min.y > contentBounds.min.y + threshold)
            {
                float size = DeleteItemAtEnd();
                float totalSize = size;
                // Removal stops once the remaining overhang is within threshold plus what has been
                // removed, or when DeleteItemAtEnd returns 0.
                while (size > 0 && viewBounds.min.y > contentBounds.min.y + threshold + totalSize)
                {
                    size = DeleteItemAtEnd();
                    totalSize += size;
                }
                if (totalSize > 0)
                {
                    changed = true;
                }
            }

            // 往上拉，已经看不到顶部的item，需要在顶部添加新的item，且删除不需要显示的底部的item以循环利用
            if (viewBounds.max.y > contentBounds.max.y)
            {
                float size = NewItemAtStart();
                float totalSize = size;
                // Mirror of the bottom case on the top edge: items are added at the start until
                // their total height covers the gap above the content.
                while (size > 0 && viewBounds.max.y > contentBounds.max.y + totalSize)
                {
                    size = NewItemAtStart();
                    totalSize += size;
                }
                if (totalSize > 0)
                {
                    changed = true;
                }
            }
            // 往上拉，顶部募集看到空白，需要删除顶部的item，且在底部添加item以循环利用
            else if (viewBounds.max.y < contentBounds.max.y - threshold)
            {
                float size = DeleteItemAtStart();
                float totalSize = size;
                // Mirror of the bottom removal: top items go until the overhang is within
                // threshold, or DeleteItemAtStart returns 0.
                while (size > 0 && viewBounds.max.y < contentBounds.max.y - threshold - totalSize)
                {
                    size = DeleteItemAtStart();
                    totalSize += size;
                }
                if (totalSize > 0)
                {
                    changed = true;
                }
            }
            // True when any item was added or removed at either end during this call.
            return changed;
        }
    }
}
