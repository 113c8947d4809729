using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Scroll list that keeps only the cells in view. Cells come from prefabSource, get their index
    /// through dataSource and go back to the pool when they leave the view. The view is this
    /// object's rect; content is its child, and the cells are laid out line by line from the
    /// content's top-left corner (a layout group's work in Unity), so its own size does not
    /// matter. A negative totalCount means an endless list.
    /// </summary>
    public abstract class LoopScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public LoopScrollPrefabSource prefabSource;
        public LoopScrollDataSource dataSource = LoopScrollSendIndexSource.Instance;
        public int totalCount;
        public RectTransform content;

        protected float threshold = 0;
        protected int directionSign = 0;
        protected float contentSpacing = 0;
        protected GridLayoutGroup m_GridLayout = null;

        // Index of the first cell in content and one past the last.
        private int itemTypeStart = 0;
        private int itemTypeEnd = 0;
        private bool m_Dragging;
        private Vector2 m_PointerStartPosition;
        private Vector2 m_ContentStartPosition;

        protected abstract float GetSize(RectTransform item);
        protected abstract float GetDimension(Vector2 vector);
        protected abstract Vector2 GetVector(float value);
        protected abstract bool UpdateItems(Bounds viewBounds, Bounds contentBounds);

        private RectTransform viewRect
        {
            get { return (RectTransform)transform; }
        }

        // Cells per line: the grid's constraint count, else one.
        private int contentConstraintCount
        {
            get { return m_GridLayout != null ? Mathf.Max(1, m_GridLayout.constraintCount) : 1; }
        }

        protected override void Awake()
        {
            base.Awake();
            m_GridLayout = content.GetComponent<GridLayoutGroup>();
            if (m_GridLayout != null)
            {
                contentSpacing = Mathf.Abs(GetDimension(m_GridLayout.spacing));
            }
        }

        /// <summary>
        /// Returns every cell, then fills the view with cells from offset's line on, and with cells
        /// before it when the list ends first. The content goes back to the view's start.
        /// </summary>
        public void RefillCells(int offset)
        {
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                prefabSource.ReturnObject(content.GetChild(i));
            }
            offset = Mathf.Clamp(offset, 0, totalCount >= 0 ? totalCount : int.MaxValue);
            itemTypeStart = offset / contentConstraintCount * contentConstraintCount;
            itemTypeEnd = itemTypeStart;

            float sizeToFill = Mathf.Abs(GetDimension(viewRect.rect.size)), sizeFilled = 0;
            while (sizeToFill > sizeFilled)
            {
                float size = NewItemAtEnd();
                if (size <= 0) break;
                sizeFilled += size;
            }
            while (sizeToFill > sizeFilled)
            {
                float size = NewItemAtStart();
                if (size <= 0) break;
                sizeFilled += size;
            }

            Vector2 pos = content.anchoredPosition;
            if (directionSign == -1) pos.y = 0;
            else if (directionSign == 1) pos.x = 0;
            content.anchoredPosition = pos;
            m_ContentStartPosition = pos;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            m_Dragging = true;
            m_PointerStartPosition = eventData.position;
            m_ContentStartPosition = content.anchoredPosition;
        }

        /// <summary>
        /// Moves the content by the pointer's travel along the scroll axis since the drag began.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging) return;
            content.anchoredPosition = m_ContentStartPosition + GetVector(GetDimension(eventData.position - m_PointerStartPosition));
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            m_Dragging = false;
        }

        /// <summary>
        /// Keeps the content from leaving a gap at an end of the list that has no more cells, then
        /// lets UpdateItems add and remove cells; repeated while cells change, a few times at most.
        /// </summary>
        private void LateUpdate()
        {
            Rect view = viewRect.rect;
            Bounds viewBounds = new Bounds(view.center, view.size);
            Vector2 viewStart = new Vector2(view.xMin, view.yMax);
            for (int pass = 0; pass < 3; pass++)
            {
                float length = LayoutCells();
                // How far the content's start has moved past the view's start, toward the list's end.
                float pos = GetDimension(ContentStart() - viewStart);
                float clamped = pos;
                if (totalCount >= 0 && itemTypeEnd >= totalCount)
                {
                    clamped = Mathf.Min(clamped, length - Mathf.Abs(GetDimension(view.size)));
                }
                if (itemTypeStart == 0)
                {
                    clamped = Mathf.Max(clamped, 0);
                }
                content.anchoredPosition += GetVector(clamped - pos);

                Bounds contentBounds = new Bounds(ContentStart(), Vector3.zero);
                contentBounds.Encapsulate(ContentStart() - GetVector(length));
                if (!UpdateItems(viewBounds, contentBounds)) break;
            }
            LayoutCells();
        }

        // The content's top-left corner in the view's space.
        private Vector2 ContentStart()
        {
            Rect r = content.rect;
            return (Vector2)content.localPosition + new Vector2(r.xMin, r.yMax);
        }

        /// <summary>
        /// Places the cells' top-left corners line by line from the content's top-left corner and
        /// returns the content's length along the scroll axis.
        /// </summary>
        private float LayoutCells()
        {
            int perLine = contentConstraintCount;
            Vector2 step = Vector2.zero;
            if (m_GridLayout != null)
            {
                step = directionSign == -1 ? new Vector2(m_GridLayout.cellSize.x + m_GridLayout.spacing.x, 0) : new Vector2(0, -m_GridLayout.cellSize.y - m_GridLayout.spacing.y);
            }
            Vector2 start = new Vector2(content.rect.xMin, content.rect.yMax);
            float length = 0;
            for (int i = 0; i < content.childCount; i += perLine)
            {
                float size = 0;
                for (int j = i; j < i + perLine && j < content.childCount; j++)
                {
                    RectTransform cell = (RectTransform)content.GetChild(j);
                    Rect r = cell.rect;
                    cell.localPosition = start + GetVector(-length) + step * (j - i) - new Vector2(r.xMin, r.yMax);
                    size = Mathf.Max(size, GetSize(cell));
                }
                length += size;
            }
            return length;
        }

        private RectTransform InstantiateNextItem(int itemIdx)
        {
            RectTransform nextItem = (RectTransform)prefabSource.GetObject().transform;
            nextItem.SetParent(content, false);
            nextItem.gameObject.SetActive(true);
            dataSource.ProvideData(nextItem, itemIdx);
            return nextItem;
        }

        /// <summary>
        /// Adds a line of cells before the first one and shifts the content so the cells in view
        /// stay put. Returns the line's size, or 0 at index 0.
        /// </summary>
        protected float NewItemAtStart()
        {
            if (itemTypeStart - contentConstraintCount < 0) return 0;
            float size = 0;
            for (int i = 0; i < contentConstraintCount; i++)
            {
                itemTypeStart--;
                RectTransform newItem = InstantiateNextItem(itemTypeStart);
                newItem.SetAsFirstSibling();
                size = Mathf.Max(GetSize(newItem), size);
            }
            threshold = Mathf.Max(threshold, size * 1.5f);
            Vector2 offset = GetVector(size);
            content.anchoredPosition += offset;
            m_ContentStartPosition += offset;
            return size;
        }

        /// <summary>
        /// Returns the first line of cells to the pool and shifts the content so the cells in view
        /// stay put. The last line always stays, so a short last line keeps the lines aligned.
        /// </summary>
        protected float DeleteItemAtStart()
        {
            if (content.childCount <= contentConstraintCount) return 0;
            float size = 0;
            for (int i = 0; i < contentConstraintCount; i++)
            {
                RectTransform oldItem = (RectTransform)content.GetChild(0);
                size = Mathf.Max(GetSize(oldItem), size);
                prefabSource.ReturnObject(oldItem);
                itemTypeStart++;
            }
            Vector2 offset = GetVector(size);
            content.anchoredPosition -= offset;
            m_ContentStartPosition -= offset;
            return size;
        }

        /// <summary>
        /// Fills the last line, or adds a new one, after the last cell. Returns the line's size, or 0
        /// once totalCount is reached.
        /// </summary>
        protected float NewItemAtEnd()
        {
            if (totalCount >= 0 && itemTypeEnd >= totalCount) return 0;
            float size = 0;
            int count = contentConstraintCount - (content.childCount % contentConstraintCount);
            for (int i = 0; i < count; i++)
            {
                RectTransform newItem = InstantiateNextItem(itemTypeEnd);
                size = Mathf.Max(GetSize(newItem), size);
                itemTypeEnd++;
                if (totalCount >= 0 && itemTypeEnd >= totalCount) break;
            }
            threshold = Mathf.Max(threshold, size * 1.5f);
            return size;
        }

        protected float DeleteItemAtEnd()
        {
            if (content.childCount == 0) return 0;
            float size = 0;
            for (int i = 0; i < contentConstraintCount; i++)
            {
                RectTransform oldItem = (RectTransform)content.GetChild(content.childCount - 1);
                size = Mathf.Max(GetSize(oldItem), size);
                prefabSource.ReturnObject(oldItem);
                itemTypeEnd--;
                if (itemTypeEnd % contentConstraintCount == 0 || content.childCount == 0) break;
            }
            return size;
        }
    }
}
