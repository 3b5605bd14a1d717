using VALVATOR.Scripting;
using TMPro;
using UnityEngine;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for entering a string value within a Cue.
    /// Instantiate this prefab whenever it is necessary to edit a string value.
    /// </summary>
    public class CuePropertyUiStringEntry : CuePropertyUiBase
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

        /// <summary>
        /// Stored exactly as typed, including empty text.
        /// </summary>
        private void OnEndEdit(string value)
        {
            Cue.Data[Key] = value;
        }

        /// <summary>
        /// A null value leaves the field's existing text in place.
        /// </summary>
        internal override void Populate(global::VALVATOR.Scripting.Cue cue, string key, string value)
        {
            base.Populate(cue, key, value);

            if (value == null)
            {
                return;
            }

            inputField.SetTextWithoutNotify(value);
        }
    }
}
