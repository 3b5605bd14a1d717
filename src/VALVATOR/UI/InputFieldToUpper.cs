/*
 * Forces typed characters to uppercase by hooking the input field's per-character validation and
 * replacing each added character.
 */
using TMPro;
using UnityEngine;

namespace VALVATOR.UI
{
    [RequireComponent(typeof(TMP_InputField))]
    public class InputFieldToUpper : MonoBehaviour
    {
        private TMP_InputField _inputField;

        private void Start()
        {
            _inputField = GetComponent<TMP_InputField>();
            _inputField.onValidateInput += (input, charIndex, addedChar) => MyValidate(addedChar);
        }

        private static char MyValidate(char charToValidate)
        {
            // ToUpper uses the current culture, and only the first character of the result is
            // kept.
            return charToValidate.ToString().ToUpper()[0];
        }
    }
}
