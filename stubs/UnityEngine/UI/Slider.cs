// Stand-in for UnityEngine.UI.Slider (Unity UI): a value kept within min/max (whole numbers if asked) that raises onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public partial class Slider : Selectable
    {
        [Serializable]
        public partial class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged
        {
            get => m_OnValueChanged;
        }

        public float minValue
        {
            get => m_MinValue;
            set
            {
                if (m_MinValue != value)
                {
                    m_MinValue = value;
                    Set(m_Value, true);
                }
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                if (m_MaxValue != value)
                {
                    m_MaxValue = value;
                    Set(m_Value, true);
                }
            }
        }

        public bool wholeNumbers
        {
            get => m_WholeNumbers;
            set
            {
                if (m_WholeNumbers != value)
                {
                    m_WholeNumbers = value;
                    Set(m_Value, true);
                }
            }
        }

        public virtual float value
        {
            get => m_WholeNumbers ? (float)Math.Round(m_Value, MidpointRounding.ToEven) : m_Value;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = ClampValue(input);
            if (m_Value == newValue)
            {
                return;
            }

            // Only the stored number changes, whereas Unity's Slider also moves its fill and
            // handle to match.
            m_Value = newValue;
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(newValue);
            }
        }

        private float ClampValue(float input)
        {
            float low = Math.Min(m_MinValue, m_MaxValue);
            float high = Math.Max(m_MinValue, m_MaxValue);
            // When minValue exceeds maxValue, the range between them is used. With min 5, max 2
            // and input 3 this gives 3, where Unity's Mathf.Clamp(input, minValue, maxValue) gives
            // 5.
            float clamped = input < low ? low : input > high ? high : input;
            return m_WholeNumbers ? (float)Math.Round(clamped, MidpointRounding.ToEven) : clamped;
        }
    }
}
