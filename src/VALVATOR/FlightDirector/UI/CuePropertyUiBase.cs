/*
 * Base for the widgets that each edit one entry of a cue's Data. Every Populate overload stores
 * the cue and key in protected fields, which subclasses later use to write Cue.Data[Key], and most
 * overloads also set the key label. The value argument is ignored here and is read only by
 * subclass overrides. Populate must be called before a subclass's edit events fire, or Cue is
 * still null.
 */
using VALVATOR.Scripting;
using TMPro;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// Used for editing property values within a cue operation, intended for use in text fields, toggles, etc.
    /// </summary>
    public class CuePropertyUiBase : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI keyLabel;

        protected global::VALVATOR.Scripting.Cue Cue;

        protected string Key;

        internal virtual void Populate(global::VALVATOR.Scripting.Cue cue, string key, string value)
        {
            PopulateInternal(cue, key);
        }

        /// <summary>
        /// Unlike the other overloads, this one leaves the key label alone, so boolean widgets can
        /// pick their own label text.
        /// </summary>
        internal virtual void Populate(global::VALVATOR.Scripting.Cue cue, string key, bool? value, string userFriendlyLabelText = "")
        {
            PopulateInternal(cue, key, false);
        }

        internal virtual void Populate(global::VALVATOR.Scripting.Cue cue, string key, float? value)
        {
            PopulateInternal(cue, key);
        }

        internal virtual void Populate(global::VALVATOR.Scripting.Cue cue, string key, int? value)
        {
            PopulateInternal(cue, key);
        }

        internal virtual void Populate(global::VALVATOR.Scripting.Cue cue, string key, string[] value)
        {
            PopulateInternal(cue, key);
        }

        internal virtual void Populate(global::VALVATOR.Scripting.Cue cue, string key, Vector3? value)
        {
            PopulateInternal(cue, key);
        }

        private void PopulateInternal(
            global::VALVATOR.Scripting.Cue cue,
            string key,
            bool useStandardKeyLabel = true)
        {
            Cue = cue;
            Key = key;

            if (useStandardKeyLabel)
            {
                // Splits a camel-case key into spaced words before adding the colon.
                SetKeyLabel(key.InsertCamelCaseSpaces() + ":");
            }
        }

        protected void SetKeyLabel(string text)
        {
            keyLabel.SetText(text);
        }
    }
}
