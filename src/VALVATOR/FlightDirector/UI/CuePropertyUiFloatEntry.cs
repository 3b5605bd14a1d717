/*
 * Edits a float cue entry through a text field, writing to the cue's data only when editing ends
 * and the text parses as a number.
 */
using VALVATOR.Scripting;
using System.Globalization;
using TMPro;
using UnityEngine;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for entering a float value into a Cue.
    /// Instantiate this prefab whenever it is necessary to edit a float value.
    /// </summary>
    public class CuePropertyUiFloatEntry : CuePropertyUiBase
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
            // Tries the user's culture first and then the invariant culture, so in a culture with
            // comma decimals both "1,5" and "1.5" give 1.5; text that fails both is ignored and
            // the stored value is kept.
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out var floatValue))
            {
                if (!float.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out floatValue))
                {
                    return;
                }
            }

            Cue.Data[Key] = floatValue;
        }

        internal override void Populate(global::VALVATOR.Scripting.Cue cue, string key, float? value)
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
