/*
 * Edits a boolean cue entry with a toggle: Populate sets the label and the starting state, and
 * each later toggle change writes the new value straight into the cue's data.
 */
using VALVATOR.Scripting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Template.Scripts.Utilities;

namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for booleans within a Cue.
    /// Instantiate this prefab whenever it is necessary to display a boolean require a selection of true/false.
    /// </summary>
    public class CuePropertyUiBoolToggle : CuePropertyUiBase
    {
        [SerializeField]
        private Toggle toggle;

        [SerializeField]
        private TextMeshProUGUI userFriendlyLabel;

        private void OnEnable()
        {
            toggle.onValueChanged.AddListener(OnValueChanged);
        }

        private void OnDisable()
        {
            toggle.onValueChanged.RemoveListener(OnValueChanged);
        }

        private void OnValueChanged(bool value)
        {
            Cue.Data[Key] = value;
        }

        internal override void Populate(
            global::VALVATOR.Scripting.Cue cue,
            string key,
            bool? value,
            string userFriendlyLabelText = "")
        {
            var noUserFriendlyText = string.IsNullOrEmpty(userFriendlyLabelText);

            // The base bool overload does not set the key label, so both branches below set it
            // here.
            base.Populate(cue, key, value);

            if (noUserFriendlyText)
            {
                // With no friendly text, the raw key is shown, without the camel-case spacing that
                // other widgets apply.
                SetKeyLabel(key + ":");
                userFriendlyLabel.SetText("");
            }
            else
            {
                SetKeyLabel("");
                userFriendlyLabel.SetText(userFriendlyLabelText);
            }

            if (value == null)
            {
                return;
            }

            // Setting the toggle without notify stops populating from writing back into Cue.Data;
            // a null value leaves the toggle as it was.
            toggle.SetIsOnWithoutNotify(value.Value);
        }
    }
}
