// Stand-in for UnityEngine.RectTransform (Unity engine): holds the layout fields; anchoredPosition is the local x/y.
using System;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 m_SizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 anchoredPosition
        {
            // When the anchors are away from the parent's pivot, Unity measures anchoredPosition
            // from the anchor reference point, so values read or set here can differ from Unity's.
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        private Vector2 ParentSize
        {
            get
            {
                if (m_Parent is RectTransform p)
                {
                    var r = p.rect;
                    return new Vector2(r.width, r.height);
                }
                return new Vector2(0f, 0f);
            }
        }

        private Vector2 Size
        {
            get
            {
                var ps = ParentSize;
                return new Vector2(m_SizeDelta.x + (anchorMax.x - anchorMin.x) * ps.x, m_SizeDelta.y + (anchorMax.y - anchorMin.y) * ps.y);
            }
        }

        public Rect rect
        {
            get
            {
                var size = Size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + m_SizeDelta.x * (1f - pivot.x), anchoredPosition.y + m_SizeDelta.y * (1f - pivot.y));
            set
            {
                var cur = offsetMax;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x + dx, m_SizeDelta.y + dy);
                var a = anchoredPosition;
                anchoredPosition = new Vector2(a.x + dx * pivot.x, a.y + dy * pivot.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var ps = ParentSize;
            if (axis == Axis.Horizontal)
            {
                m_SizeDelta = new Vector2(size - (anchorMax.x - anchorMin.x) * ps.x, m_SizeDelta.y);
            }
            else
            {
                m_SizeDelta = new Vector2(m_SizeDelta.x, size - (anchorMax.y - anchorMin.y) * ps.y);
            }
        }
    }
}
