using System;
using System.Linq;
using VALVATOR.Scripting;
using TMPro;
using VALVATOR.FlightDirector;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for editing an array of strings within a Cue, entered as semicolon-separated values.
    /// Instantiate this prefab whenever it is necessary to edit an array of strings.
    /// </summary>
    public class CuePropertyUiArrayEntry : CuePropertyUiBase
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
            // Splits on ';', trims each part and drops empty parts, so "a; ;b " stores ["a","b"].
            // Blank input stores an empty array, replacing the previous value.
            var parts = value.Split(';')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Cast<object>()
                .ToArray();

            Cue.Data[Key] = new Newtonsoft.Json.Linq.JArray(parts);
        }

        internal override void Populate(global::VALVATOR.Scripting.Cue cue, string key, string[] value)
        {
            // The base string overload ignores the value; it only records cue and key and sets the
            // label.
            base.Populate(cue, key, value != null ? string.Join(", ", value) : null);

            // A null or empty array leaves the field's current text as it is.
            if (value == null || value.Length == 0)
            {
                return;
            }

            // Joined with "; " so that OnEndEdit's split and trim read it back to the same items.
            var text = string.Join("; ", value);
            inputField.SetTextWithoutNotify(text);
        }
    }
}
