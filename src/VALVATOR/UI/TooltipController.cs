/*
 * Holds one tooltip panel shared by every Tooltip, reachable through the static Instance set in
 * Awake. Show measures the message, records which Tooltip owns the panel, places it beside the
 * pointer in that Tooltip's direction, then clamps it inside the container. Hide acts only for the
 * current owner, so a late exit from another element cannot hide the panel.
 */
using UnityEngine;
using Template.Scripts.UI;
using TMPro;

namespace VALVATOR.UI
{
    public class TooltipController : MonoBehaviour
    {
        public static TooltipController Instance;
        
        [SerializeField] private Canvas canvas;
        [SerializeField] private RectTransform container;
        [SerializeField] private ShowAndHideEffect showAndHideEffect;
        [SerializeField] private TextMeshProUGUI text;
        [SerializeField] private float padding = 10;

        private RectTransform _myRectTransform;
        private Tooltip _activeTooltip;
        
        public enum TooltipOffset
        {
            Top, Bottom, Left, Right
        }
        
        private void Awake()
        {
            _myRectTransform = GetComponent<RectTransform>();
            Instance = this;
        }

        private void Start()
        {
            // Deactivated after Awake has registered Instance, so the panel starts hidden but
            // still reachable.
            gameObject.SetActive(false);
        }

        public void Show(string message, Tooltip newActiveTooltip)
        {
            var preferredSize = text.GetPreferredValues(message);
            text.text = message;
            // Must be set before PositionTooltip, because GetOffset reads this tooltip's
            // Direction.
            _activeTooltip = newActiveTooltip;
            PositionTooltip(preferredSize.x);
            showAndHideEffect.Show();
        }

        public void Hide(Tooltip newActiveTooltip)
        {
            if (_activeTooltip != newActiveTooltip) return;
            showAndHideEffect.Hide();
        }
        
        private void PositionTooltip(float width)
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.transform as RectTransform, Input.mousePosition,
                canvas.worldCamera, out var pos);
            _myRectTransform.anchoredPosition = pos + GetOffset();

            var containerRect = container.rect;
            var rect = _myRectTransform.rect;
            var pivot = _myRectTransform.pivot;

            var pivotOffsetX = width * pivot.x;
            var pivotOffsetY = rect.height * pivot.y;
            
            // Bounds keep the panel inside the container given its pivot. Example: container from
            // -960 to 960, width 200 and pivot x 0.5 give X limits -860 to 860.
            var minX = containerRect.xMin + pivotOffsetX;
            var maxX = containerRect.xMax - (width - pivotOffsetX);
            var minY = containerRect.yMin + pivotOffsetY;
            var maxY = containerRect.yMax - (rect.height - pivotOffsetY);

            var anchor = _myRectTransform.anchoredPosition;
            anchor.x = Mathf.Clamp(anchor.x, minX, maxX);
            anchor.y = Mathf.Clamp(anchor.y, minY, maxY);
            _myRectTransform.anchoredPosition = anchor;
        }

        private Vector2 GetOffset()
        {
            // Offset is half the panel size plus padding; a panel 40 high with padding 10 sits 30
            // above the pointer for Top.
            var halfWidth = _myRectTransform.rect.width * 0.5f + padding;
            var halfHeight = _myRectTransform.rect.height * 0.5f + padding;
            
            return _activeTooltip.Direction switch
            {
                TooltipOffset.Top => new Vector2(0, halfHeight),
                TooltipOffset.Bottom => new Vector2(0, -halfHeight),
                TooltipOffset.Left => new Vector2(-halfWidth, 0),
                TooltipOffset.Right => new Vector2(halfWidth, 0),
                _ => Vector2.zero
            };
        }
    }
}
