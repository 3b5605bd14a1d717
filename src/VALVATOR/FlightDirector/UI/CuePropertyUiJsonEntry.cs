/*
 * Edits a cue entry as raw JSON text, in one of two modes. Populate accepts any JSON token.
 * PopulateArray switches the widget to array mode, where the text must be an array of cue-like
 * objects and the key label shows whether the last edit was accepted. Blank input stores an empty
 * object or array; text that fails to parse or validate keeps the previous value and logs a
 * warning.
 */
using System;
using VALVATOR.Scripting;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using JToken = Newtonsoft.Json.Linq.JToken;
using JTokenType = Newtonsoft.Json.Linq.JTokenType;

namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// A component for editing a json value within a Cue.
    /// Instantiate this prefab whenever it is necessary to enter json into a string 
    /// </summary>
    public class CuePropertyUiJsonEntry : CuePropertyUiBase
    {
        [SerializeField]
        private TMP_InputField inputField;

        /// <summary>
        /// Set to true by PopulateArray and never cleared by Populate, so array mode stays on for
        /// this instance once it is chosen.
        /// </summary>
        private bool _expectsArray;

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

            if (string.IsNullOrWhiteSpace(value))
            {
                // Blank text clears the entry to an empty container of the expected shape instead
                // of keeping the old value.
                Cue.Data[Key] = _expectsArray ? new Newtonsoft.Json.Linq.JArray() : new Newtonsoft.Json.Linq.JObject();
                if (_expectsArray)
                {
                    SetKeyLabel("Cues (JSON array):");
                }
                return;
            }

            try
            {
                var parsed = JToken.Parse(value);

                if (_expectsArray)
                {
                    if (parsed is not Newtonsoft.Json.Linq.JArray array)
                    {
                        SetKeyLabel("Cues (invalid value; previous value kept):");
                        Debug.LogWarning($"[CuePropertyUiJsonEntry] Invalid value for '{Key}'. Expected a JSON array. Keeping previous value.");
                        return;
                    }

                    if (!IsValidCueArray(array, out var validationError))
                    {
                        SetKeyLabel("Cues (invalid value; previous value kept):");
                        Debug.LogWarning($"[CuePropertyUiJsonEntry] Invalid value for '{Key}'. {validationError} Keeping previous value.");
                        return;
                    }
                }

                // Outside array mode, any token is stored, including a bare number such as 42.
                Cue.Data[Key] = parsed;
                if (_expectsArray)
                {
                    SetKeyLabel("Cues (JSON array):");
                }
            }
            catch (Exception ex)
            {
                // JToken.Parse throws on malformed text, so this path keeps the old value; only
                // array mode also reports the failure in the label.
                if (_expectsArray)
                {
                    SetKeyLabel("Cues (invalid JSON; previous value kept):");
                }
                Debug.LogWarning($"[CuePropertyUiJsonEntry] Invalid JSON for '{Key}'. Keeping previous value. {ex.Message}");
            }
        }

        /// <summary>
        /// Checks the items in order and stops at the first failure: [{"type":"A"}] passes,
        /// [{"Type":""}] fails at index 0, and [{"Type":"A","Data":[]}] fails on Data; an empty
        /// array passes.
        /// </summary>
        private static bool IsValidCueArray(Newtonsoft.Json.Linq.JArray cues, out string error)
        {
            for (var i = 0; i < cues.Count; i++)
            {
                if (cues[i] is not Newtonsoft.Json.Linq.JObject cueObject)
                {
                    error = $"Item at index {i} must be a Cue object.";
                    return false;
                }

                // Property names are matched case-insensitively, and Type must be a JSON string
                // with non-whitespace text, so a number or a null Type is rejected.
                if (cueObject.GetValue("Type", StringComparison.OrdinalIgnoreCase) is not { Type: JTokenType.String } ||
                    string.IsNullOrWhiteSpace(cueObject.GetValue("Type", StringComparison.OrdinalIgnoreCase)!.Value<string>()))
                {
                    error = $"Cue at index {i} must have a non-empty Type.";
                    return false;
                }

                // Data may be left out, but when present it must be an object; an explicit null is
                // a token of another type and is rejected.
                if (cueObject.GetValue("Data", StringComparison.OrdinalIgnoreCase) is { } dataToken && dataToken.Type != JTokenType.Object)
                {
                    error = $"Data for Cue at index {i} must be a JSON object.";
                    return false;
                }
            }

            error = null;
            return true;
        }

        internal override void Populate(
            global::VALVATOR.Scripting.Cue cue,
            string key,
            string value)
        {
            base.Populate(cue, key, value);

            if (value == null)
            {
                return;
            }

            inputField.SetTextWithoutNotify(value);
        }

        internal void PopulateArray(
            global::VALVATOR.Scripting.Cue cue,
            string key,
            string value)
        {
            _expectsArray = true;
            // The flag is set before the base call, and the label the base call sets is then
            // replaced with the fixed array label.
            base.Populate(cue, key, value);
            SetKeyLabel("Cues (JSON array):");

            if (value != null)
            {
                inputField.SetTextWithoutNotify(value);
            }
        }
    }
}
