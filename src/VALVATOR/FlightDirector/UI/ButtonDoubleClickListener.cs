/*
 * Fires onDoubleClick on a second left click. It accepts either the event system's own click count
 * of 2 or two clicks within doubleClickTime seconds of unscaled time, so a timeScale of 0 does not
 * stop it.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace VALVATOR.FlightDirector.UI
{
    public class ButtonDoubleClickListener : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private float doubleClickTime = 0.3f;

        public UnityEvent onDoubleClick = new UnityEvent();

        private float _lastClickTime = float.NegativeInfinity;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            // Example: with the 0.3 s default, clicks at 10.0 s and 10.2 s fire on the second
            // click. Resetting to negative infinity stops a third click at 10.4 s from counting as
            // another double click.
            if (eventData.clickCount == 2 || Time.unscaledTime - _lastClickTime <= doubleClickTime)
            {
                _lastClickTime = float.NegativeInfinity;
                onDoubleClick?.Invoke();
                return;
            }

            _lastClickTime = Time.unscaledTime;
        }
    }
}
