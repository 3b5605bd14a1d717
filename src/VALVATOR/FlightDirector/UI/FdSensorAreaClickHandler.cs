/*
 * Forwards pointer down, drag and pointer up events on this UI object to three C# events, passing
 * the PointerEventData on unchanged. Unity's EventSystem calls these methods because the object
 * implements the matching handler interfaces. With no subscribers, each call does nothing.
 */
using System;
using UnityEngine.EventSystems;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSensorAreaClickHandler: UnityEngine.MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public event Action<PointerEventData> OnSensorAreaPointerDownEvent;
        public event Action<PointerEventData> OnSensorAreaDragEvent;
        public event Action<PointerEventData> OnSensorAreaPointerUpEvent;

        public void OnPointerDown(PointerEventData eventData)
        {
            OnSensorAreaPointerDownEvent?.Invoke(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            OnSensorAreaDragEvent?.Invoke(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            OnSensorAreaPointerUpEvent?.Invoke(eventData);
        }
    }
}
