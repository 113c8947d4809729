// Stand-in of the Unity engine: UnityEngine.UI components as data (Graphic, Text, Image, Selectable, Button, Slider, CanvasGroup, Canvas, LayoutElement, GridLayoutGroup, LayoutUtility).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Alpha and interaction switches for this object and its children.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public Color color = Color.white;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";

        public virtual string text { get { return m_Text; } set { m_Text = value ?? ""; } }
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
        [SerializeField] float m_FillAmount = 1f;

        /// <summary>Kept within 0..1.</summary>
        public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;

        /// <summary>interactable, and no enabled CanvasGroup on it or above forbids it.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable)
                return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                    return false;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A click on an active, interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        [SerializeField] float m_Value;

        /// <summary>Kept within the slider's range, 0..1.</summary>
        public float value { get { return m_Value; } set { m_Value = Mathf.Clamp01(value); } }
    }

    /// <summary>Preferred sizes for layouts; -1 means not set.</summary>
    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth = -1;
        public float preferredHeight = -1;
    }

    public class GridLayoutGroup : UIBehaviour
    {
        public enum Constraint
        {
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        public Vector2 cellSize = new Vector2(100, 100);
        public Vector2 spacing;
        public Constraint constraint;
        public int constraintCount = 2;
    }

    public static class LayoutUtility
    {
        /// <summary>The largest preferred width that an enabled LayoutElement on the object sets (0 when
        /// none sets one). Text and Image add nothing: the art is blank.</summary>
        public static float GetPreferredWidth(RectTransform rect) { return Preferred(rect, true); }

        public static float GetPreferredHeight(RectTransform rect) { return Preferred(rect, false); }

        static float Preferred(RectTransform rect, bool width)
        {
            float size = 0;
            foreach (LayoutElement e in rect.GetComponents<LayoutElement>())
            {
                if (e.isActiveAndEnabled)
                    size = Math.Max(size, width ? e.preferredWidth : e.preferredHeight);
            }
            return size;
        }
    }
}
