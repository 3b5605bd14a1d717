/*
 * Edits a Vector3 cue entry through three text fields. Finishing an edit in any field re-reads all
 * three fields. Only if each one parses does it store an object with X, Y and Z number properties
 * in Cue.Data[Key]; otherwise the stored value is left as it was.
 */
using System.Globalization;
using VALVATOR.Scripting;
using TMPro;
using UnityEngine;
using JObject = Newtonsoft.Json.Linq.JObject;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for entering a Vector3 value within a Cue.
    /// Instantiate this prefab whenever it is necessary to edit a Vector3 value.
    /// </summary>
    public class CuePropertyUiVector3Entry : CuePropertyUiBase
    {
        [SerializeField]
        private TMP_InputField xInputField;

        [SerializeField]
        private TMP_InputField yInputField;

        [SerializeField]
        private TMP_InputField zInputField;

        private void OnEnable()
        {
            xInputField.onEndEdit.AddListener(OnEndEdit);
            yInputField.onEndEdit.AddListener(OnEndEdit);
            zInputField.onEndEdit.AddListener(OnEndEdit);
        }

        private void OnDisable()
        {
            xInputField.onEndEdit.RemoveListener(OnEndEdit);
            yInputField.onEndEdit.RemoveListener(OnEndEdit);
            zInputField.onEndEdit.RemoveListener(OnEndEdit);
        }

        private void OnEndEdit(string _)
        {
            // One bad field blocks the whole write: x "1", y "abc" and z "2" store nothing until y
            // is fixed.
            if (!TryParseFloat(xInputField.text, out var x))
            {
                return;
            }

            if (!TryParseFloat(yInputField.text, out var y))
            {
                return;
            }

            if (!TryParseFloat(zInputField.text, out var z))
            {
                return;
            }

            // A new object replaces the entry each time, so the three components are always
            // written together.
            Cue.Data[Key] = new JObject
            {
                ["X"] = x,
                ["Y"] = y,
                ["Z"] = z
            };
        }

        internal override void Populate(global::VALVATOR.Scripting.Cue cue, string key, Vector3? value)
        {
            base.Populate(cue, key, value);

            if (value == null)
            {
                return;
            }

            var keyVal = value.Value;

            // The values are written in the user's culture, so the first attempt in TryParseFloat
            // can read them back.
            xInputField.SetTextWithoutNotify(keyVal.x.ToString(CultureInfo.CurrentCulture));
            yInputField.SetTextWithoutNotify(keyVal.y.ToString(CultureInfo.CurrentCulture));
            zInputField.SetTextWithoutNotify(keyVal.z.ToString(CultureInfo.CurrentCulture));
        }

        /// <summary>
        /// Tries the user's culture first and then the invariant culture with group separators, so
        /// "1,234.5" parses as 1234.5 even where the local decimal mark differs.
        /// </summary>
        private static bool TryParseFloat(string text, out float result)
        {
            return float.TryParse(
                       text,
                       NumberStyles.Float,
                       CultureInfo.CurrentCulture,
                       out result) ||
                   float.TryParse(
                       text,
                       NumberStyles.Float | NumberStyles.AllowThousands,
                       CultureInfo.InvariantCulture,
                       out result);
        }
    }
}
