// Stand-in for UnityEngine.UI.ScrollRect (Unity UI): keeps the scroll position the code sets and raises onValueChanged.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class ScrollRect : UIBehaviour
    {
        [Serializable]
        public partial class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        [SerializeField] private float m_HorizontalNormalizedPosition;
        [SerializeField] private float m_VerticalNormalizedPosition = 1f;
        [SerializeField] private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();

        public float verticalNormalizedPosition
        {
            // Unity works this out from the content's bounds within the viewport; this stub
            // returns the stored value and moves no content.
            get => m_VerticalNormalizedPosition;
            set => SetNormalizedPosition(m_HorizontalNormalizedPosition, value);
        }

        private void SetNormalizedPosition(float x, float y)
        {
            x = x < 0f ? 0f : x > 1f ? 1f : x;
            y = y < 0f ? 0f : y > 1f ? 1f : y;
            if (x == m_HorizontalNormalizedPosition && y == m_VerticalNormalizedPosition)
            {
                return;
            }

            m_HorizontalNormalizedPosition = x;
            m_VerticalNormalizedPosition = y;
            m_OnValueChanged.Invoke(new Vector2(x, y));
        }
    }
}
