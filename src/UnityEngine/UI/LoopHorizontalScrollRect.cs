/*
 * Specialises LoopScrollRect for horizontal scrolling: item size is measured along x, and the base
 * class's scalar positions map onto the negated x axis. UpdateItems compares the viewport with the
 * content on each side and adds or removes items until the gap is closed. It reports whether
 * anything changed.
 */
using UnityEngine.Serialization;

namespace UnityEngine.UI
{
    /// <summary>
    /// Looped grid. Does not work with uneven sized items.
    /// Does not work with GridLayoutGroup.Corner.LowerRight, UpperRight, LowerLeft
    /// Does not work with GridLayoutGroup.Axis.Vertical
    /// </summary>
    [AddComponentMenu("UI/Loop Horizontal Scroll Rect", 50)]
    [DisallowMultipleComponent]
    public class LoopHorizontalScrollRect : LoopScrollRect
    {
        protected override float GetSize(RectTransform item)
        {
            // The width one item takes up. Example: spacing 10 and cell width 100 give 110;
            // without a grid, the item's preferred width is used instead.
            float size = contentSpacing;
            if (m_GridLayout != null)
            {
                size += m_GridLayout.cellSize.x;
            }
            else
            {
                size += LayoutUtility.GetPreferredWidth(item);
            }
            return size;
        }

        protected override float GetDimension(Vector2 vector)
        {
            // x is negated, so content moved 50 to the left (x = -50) gives 50.
            return -vector.x;
        }

        protected override Vector2 GetVector(float value)
        {
            // The inverse of GetDimension: 50 becomes (-50, 0).
            return new Vector2(-value, 0);
        }

        protected override void Awake()
        {
            base.Awake();

            // Set after base.Awake, so this value overrides anything the base class assigns there.
            directionSign = +1;

            GridLayoutGroup layout = content.GetComponent<GridLayoutGroup>();
            // Only a fixed row count is accepted; any other constraint is logged, but setup
            // continues.
            if (layout != null && layout.constraint != GridLayoutGroup.Constraint.FixedRowCount)
            {
                Debug.LogError("[LoopHorizontalScrollRect] unsupported GridLayoutGroup constraint");
            }
        }

        protected override bool UpdateItems(Bounds viewBounds, Bounds contentBounds)
        {
            bool changed = false;
            // The viewport's right edge is past the content, so items are appended until the added
            // width covers the gap, or until an append returns size 0.
            if (viewBounds.max.x > contentBounds.max.x)
            {
                float size = NewItemAtEnd();
                float totalSize = size;
                // contentBounds is not updated inside the loop; totalSize carries the width added
                // so far.
                while (size > 0 && viewBounds.max.x > contentBounds.max.x + totalSize)
                {
                    size = NewItemAtEnd();
                    totalSize += size;
                }
                if (totalSize > 0)
                {
                    changed = true;
                }
            }
            else if (viewBounds.max.x < contentBounds.max.x - threshold)
            {
                float size = DeleteItemAtEnd();
                float totalSize = size;
                while (size > 0 && viewBounds.max.x < contentBounds.max.x - threshold - totalSize)
                {
                    size = DeleteItemAtEnd();
                    totalSize += size;
                }
                if (totalSize > 0)
                {
                    changed = true;
                }
            }

            // The left edge is checked separately from the right, so both ends can change in one
            // call.
            if (viewBounds.min.x < contentBounds.min.x)
            {
                float size = NewItemAtStart();
                float totalSize = size;
                while (size > 0 && viewBounds.min.x < contentBounds.min.x - totalSize)
                {
                    size = NewItemAtStart();
                    totalSize += size;
                }
                if (totalSize > 0)
                {
                    changed = true;
                }
            }
            else if (viewBounds.min.x > contentBounds.min.x + threshold)
            {
                float size = DeleteItemAtStart();
                float totalSize = size;
                while (size > 0 && viewBounds.min.x > contentBounds.min.x + threshold + totalSize)
                {
                    size = DeleteItemAtStart();
                    totalSize += size;
                }
                if (totalSize > 0)
                {
                    changed = true;
                }
            }
            return changed;
        }
    }
}
