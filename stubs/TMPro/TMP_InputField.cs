// Stand-in for TMPro.TMP_InputField (TextMesh Pro): editable text with its events, focus and character validation.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_InputField : Selectable, IPointerClickHandler
    {
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable]
        public partial class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public partial class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public partial class SelectionEvent : UnityEvent<string>
        {
        }

        [SerializeField] private string m_Text = string.Empty;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] private SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] private SelectionEvent m_OnDeselect = new SelectionEvent();
        private int m_CaretPosition;

        public SubmitEvent onEndEdit
        {
            get => m_OnEndEdit;
        }

        public SubmitEvent onSubmit
        {
            get => m_OnSubmit;
        }

        public OnChangeEvent onValueChanged
        {
            get => m_OnValueChanged;
        }

        public SelectionEvent onSelect
        {
            get => m_OnSelect;
        }

        /// <summary>
        /// Stored but never called in this stub; TMP_InputField calls it for each typed character
        /// to accept or change it.
        /// </summary>
        public OnValidateInput onValidateInput { get; set; }
        /// <summary>
        /// Has no setter here, unlike TMP_InputField, so it can only come from serialized data.
        /// </summary>
        [field: SerializeField] public int characterLimit { get; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool sendCallback)
        {
            value ??= string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit)
            {
                value = value.Substring(0, characterLimit);
            }

            if (value == m_Text)
            {
                return;
            }

            m_Text = value;
            m_CaretPosition = Math.Min(m_CaretPosition, m_Text.Length);
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable())
            {
                return;
            }

            // Focus starts at once with the caret at the end; TMP_InputField activates on its next
            // update and by default selects all text.
            isFocused = true;
            m_CaretPosition = m_Text.Length;
        }

        // Leaving the field ends the edit (onEndEdit), as when it loses focus in Unity.
        public void DeactivateInputField()
        {
            if (!isFocused)
            {
                return;
            }

            isFocused = false;
            m_OnEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }

            ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            m_OnDeselect.Invoke(m_Text);
            base.OnDeselect(eventData);
        }

        protected override void OnDisable()
        {
            isFocused = false;
            base.OnDisable();
        }
    }
}
