/*
 * Fills a row that shows a cue property's key, split at its camel-case words and followed by a
 * colon, next to that property's error message.
 */
using TMPro;
using UnityEngine;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// Shows an error message for a cue property.
    /// </summary>
    public class CuePropertyErrorUi : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI keyLabel;

        [SerializeField]
        private TextMeshProUGUI errorMessage;

        internal void Populate(string key, string value)
        {
            keyLabel.SetText(Template.Scripts.Utilities.TextUtility.InsertCamelCaseSpaces(key) + ":");
            errorMessage.SetText(value);
        }
    }
}
