/*
 * Shows a hover tooltip through the shared TooltipController after the pointer has rested on this
 * element for more than half a second. Pointer events set the hover flag and start time, Update
 * polls until the delay passes, and leaving or disabling hides it again.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace VALVATOR.UI
{
    public class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private string tooltip;
        [SerializeField] private TooltipController.TooltipOffset direction;
        
        public TooltipController.TooltipOffset Direction => direction;

        private bool _showingTooltip;
        private bool _hovering;
        private float _hoverStartTime;
        private const float RequiredHoverTime = 0.5f;

        private void OnEnable()
        {
            _hovering = false;
        }

        private void OnDisable()
        {
            _hovering = false;
            HideTooltip();
        }

        private void Start()
        {
            if (string.IsNullOrEmpty(tooltip))
            {
                Debug.LogWarning("Tooltip is empty on " + gameObject.name, gameObject);
                // Disabling the component also runs OnDisable and stops Update, so an empty
                // tooltip never shows.
                enabled = false;
            }
        }

        private void Update()
        {
            // _showingTooltip keeps Show from being called again every frame while the pointer
            // stays.
            if (!_showingTooltip && _hovering && Time.time > _hoverStartTime + RequiredHoverTime)
            {
                ShowTooltip();
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovering = true;
            _hoverStartTime = Time.time;
        }
        
        public void OnPointerExit(PointerEventData eventData)
        {
            _hovering = false;
            HideTooltip();
        }

        public void SetText(string newText)
        {
            tooltip = newText;
        }

        private void ShowTooltip()
        {
            _showingTooltip = true;
            if(TooltipController.Instance != null) 
                TooltipController.Instance.Show(tooltip, this);
        }

        private void HideTooltip()
        {
            _showingTooltip = false;
            if (TooltipController.Instance != null)
                TooltipController.Instance.Hide(this);
        }
    }
}
