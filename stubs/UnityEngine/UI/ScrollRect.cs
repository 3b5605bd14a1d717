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

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        [field: SerializeField] public bool horizontal { get; set; } = true;
        [field: SerializeField] public bool vertical { get; set; } = true;

        public ScrollRectEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public float horizontalNormalizedPosition
        {
            get => m_HorizontalNormalizedPosition;
            set => SetNormalizedPosition(value, m_VerticalNormalizedPosition);
        }

        public float verticalNormalizedPosition
        {
            get => m_VerticalNormalizedPosition;
            set => SetNormalizedPosition(m_HorizontalNormalizedPosition, value);
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(m_HorizontalNormalizedPosition, m_VerticalNormalizedPosition);
            set => SetNormalizedPosition(value.x, value.y);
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
