/*
 * Pointer down is routed through OnDrag, so the handle jumps under the pointer at once; pointer up
 * zeroes both Input and the handle offset.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Template.UI
{
    // An on-screen stick: dragging the handle inside the background gives Input in -1..1 on each axis; releasing recentres it.
    public class OnscreenJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        [SerializeField] private RectTransform background;
        [SerializeField] private RectTransform handle;
        [SerializeField, Range(0f, 1f)] private float deadZone = 0.05f;

        public Vector2 Input { get; private set; }

        public void OnPointerDown(PointerEventData eventData)
        {
            OnDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // When the point can't be mapped into the background, Input and the handle keep their
            // last values.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(background, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
            {
                return;
            }

            Vector2 radius = background.rect.size / 2f;
            // Divides the offset from the centre by the half-size on each axis and caps its length
            // at 1: on a 200×100 background, a point 50,25 from the centre gives 0.5,0.5.
            Vector2 input = Vector2.ClampMagnitude((localPoint - background.rect.center) / radius, 1f);
            Input = input.magnitude < deadZone ? Vector2.zero : input;
            handle.anchoredPosition = Vector2.Scale(input, radius);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Input = Vector2.zero;
            handle.anchoredPosition = Vector2.zero;
        }
    }
}
