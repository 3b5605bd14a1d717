/*
 * On pointer release, rounds the slider to the nearest whole number and raises onPointerUpEvent
 * with it; for example, 2.6 becomes 3. When rounding changes the value, the slider also fires its
 * own onValueChanged. The getters read the slider found in Awake, so Awake must have run first.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    [RequireComponent(typeof(Slider))]
    public class SliderSnapToNearestInt : MonoBehaviour, IPointerUpHandler, IEventSystemHandler
    {
        [Serializable]
        public class MyIntEvent : UnityEvent<int>
        {
        }

        private Slider _mySlider;

        public MyIntEvent onPointerUpEvent;

        private void Awake()
        {
            _mySlider = GetComponent<Slider>();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _mySlider.value = Mathf.RoundToInt(_mySlider.value);
            if (onPointerUpEvent != null)
            {
                onPointerUpEvent.Invoke((int)_mySlider.value);
            }
        }

        public float GetMinValue()
        {
            return _mySlider.minValue;
        }

        public float GetMaxValue()
        {
            return _mySlider.maxValue;
        }

        public float GetValue()
        {
            return _mySlider.value;
        }
    }
}
