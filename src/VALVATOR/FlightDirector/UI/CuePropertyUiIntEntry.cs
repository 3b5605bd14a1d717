/*
 * Edits an integer cue entry through a text field, writing to the cue's data only when editing
 * ends and the text parses as a whole number.
 */
using VALVATOR.Scripting;
using System.Globalization;
using TMPro;
using UnityEngine;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for editing an integer value within a Cue.
    /// Instantiate this prefab whenever it is necessary to enter an integer value.
    /// </summary>
    public class CuePropertyUiIntEntry : CuePropertyUiBase
    {
        [SerializeField]
        private TMP_InputField inputField;

        private void OnEnable()
        {
            inputField.onEndEdit.AddListener(OnEndEdit);
        }

        private void OnDisable()
        {
            inputField.onEndEdit.RemoveListener(OnEndEdit);
        }

        private void OnEndEdit(string value)
        {
            // Both attempts allow group separators, first in the user's culture and then in the
            // invariant culture, so "1,000" reads as 1000 in the invariant pass; text that fails
            // both, such as "abc", leaves the stored value unchanged.
            if (!int.TryParse(value, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var floatValue))
            {
                if (!int.TryParse(value, NumberStyles.Integer | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out floatValue))
                {
                    return;
                }
            }

            Cue.Data[Key] = floatValue;
        }

        internal override void Populate(global::VALVATOR.Scripting.Cue cue, string key, int? value)
        {
            base.Populate(cue, key, value);

            if (value == null)
            {
                return;
            }

            // The value is shown in the user's culture, so the first parse attempt can read it
            // back.
            inputField.SetTextWithoutNotify(value.Value.ToString(CultureInfo.CurrentCulture));
        }
    }
}
