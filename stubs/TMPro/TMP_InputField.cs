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
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        public enum CharacterValidation
        {
            None,
            Digit,
            Integer,
            Decimal,
            Alphanumeric,
            Name,
            Regex,
            EmailAddress,
            CustomValidator
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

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
            set => m_OnEndEdit = value;
        }

        public SubmitEvent onSubmit
        {
            get => m_OnSubmit;
            set => m_OnSubmit = value;
        }

        public OnChangeEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public SelectionEvent onSelect
        {
            get => m_OnSelect;
            set => m_OnSelect = value;
        }

        public SelectionEvent onDeselect
        {
            get => m_OnDeselect;
            set => m_OnDeselect = value;
        }

        public OnValidateInput onValidateInput { get; set; }
        public TMP_InputValidator inputValidator { get; set; }
        [field: SerializeField] public ContentType contentType { get; set; }
        [field: SerializeField] public CharacterValidation characterValidation { get; set; }
        [field: SerializeField] public LineType lineType { get; set; }
        [field: SerializeField] public int characterLimit { get; set; }
        [field: SerializeField] public bool readOnly { get; set; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public int caretPosition
        {
            get => m_CaretPosition;
            set => m_CaretPosition = Math.Max(0, Math.Min(value, m_Text.Length));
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

        // The stand-in's keyboard: types the characters at the caret as a user would, each one going through
        // onValidateInput, the custom inputValidator or the built-in character validation. Enter ('\n') on a
        // single-line field submits (onSubmit, then onEndEdit).
        public void SimulateTyping(string input)
        {
            ActivateInputField();
            if (!isFocused || readOnly)
            {
                return;
            }

            foreach (char typed in input ?? string.Empty)
            {
                if (typed == '\n' && lineType != LineType.MultiLineNewline)
                {
                    m_OnSubmit.Invoke(m_Text);
                    DeactivateInputField();
                    return;
                }

                TypeCharacter(typed);
            }
        }

        private void TypeCharacter(char ch)
        {
            if (characterLimit > 0 && m_Text.Length >= characterLimit)
            {
                return;
            }

            if (onValidateInput == null && characterValidation == CharacterValidation.CustomValidator)
            {
                // A custom validator inserts the accepted character into the text itself.
                if (inputValidator == null)
                {
                    return;
                }

                string edited = m_Text;
                int pos = m_CaretPosition;
                if (inputValidator.Validate(ref edited, ref pos, ch) == 0)
                {
                    return;
                }

                SetText(edited, true);
                caretPosition = pos;
                return;
            }

            char accepted = onValidateInput != null
                ? onValidateInput(m_Text, m_CaretPosition, ch)
                : ValidateBuiltIn(m_Text, m_CaretPosition, ch);
            if (accepted == 0)
            {
                return;
            }

            int at = m_CaretPosition;
            SetText(m_Text.Insert(at, accepted.ToString()), true);
            caretPosition = at + 1;
        }

        private char ValidateBuiltIn(string current, int pos, char ch)
        {
            switch (characterValidation)
            {
                case CharacterValidation.Digit:
                    return char.IsDigit(ch) ? ch : (char)0;
                case CharacterValidation.Integer:
                    if (ch == '-')
                    {
                        return pos == 0 && !current.StartsWith("-") ? ch : (char)0;
                    }

                    return char.IsDigit(ch) && !(pos == 0 && current.StartsWith("-")) ? ch : (char)0;
                case CharacterValidation.Decimal:
                    if (ch == '.' || ch == ',')
                    {
                        return current.IndexOf('.') < 0 && current.IndexOf(',') < 0 ? ch : (char)0;
                    }

                    goto case CharacterValidation.Integer;
                case CharacterValidation.Alphanumeric:
                    return char.IsLetterOrDigit(ch) ? ch : (char)0;
                default:
                    return ch;
            }
        }
    }
}
