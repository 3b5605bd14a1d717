/*
 * Moves a drag indicator with the pointer while this tray item is dragged, and on release hides
 * the indicator and asks the sensor spawn UI to spawn several blips at the drop point. The
 * indicator is placed on begin, on each drag step and on end, so it is positioned before it is
 * shown.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSpawnMultipleCharactersTrayItemUi : MonoBehaviour, IDragHandler, IBeginDragHandler,
        IEndDragHandler
    {
        [SerializeField] FdSensorScreenSpawnUi fdSensorScreenSpawnUi;
        [SerializeField] RectTransform dragToSpawnIndicator;
        [SerializeField] RectTransform dragToSpawnIndicatorParent;

        void Start()
        {
            dragToSpawnIndicator.gameObject.SetActive(false);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            MoveDragIndicatorToMousePoint();
            dragToSpawnIndicator.gameObject.SetActive(true);
        }

        public void OnDrag(PointerEventData eventData)
        {
            MoveDragIndicatorToMousePoint();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            MoveDragIndicatorToMousePoint();
            dragToSpawnIndicator.gameObject.SetActive(false);

            // spawn and add to selection blip at given location
            fdSensorScreenSpawnUi.OnSpawnMultipleBlipEndDrag();
        }

        /// <summary>
        /// Reads Input.mousePosition rather than the event position, and maps it into the parent's
        /// local space with a null camera, which fits an overlay canvas.
        /// </summary>
        private void MoveDragIndicatorToMousePoint()
        {
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                dragToSpawnIndicatorParent,
                Input.mousePosition,
                null,
                out var localPointerPosition
            );

            // The local point becomes the indicator's anchored position.
            Vector3 uiPosition = new Vector2(
                localPointerPosition.x,
                localPointerPosition.y
            );
            dragToSpawnIndicator.anchoredPosition = uiPosition;
        }
    }
}
