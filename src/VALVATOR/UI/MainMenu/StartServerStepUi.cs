/*
 * Shows one configuration step's load result: its first error message and either a ready or a
 * not-ready indicator.
 */
using VALVATOR.Config;
using TMPro;
using UnityEngine;

namespace VALVATOR.UI.MainMenu
{
    public class StartServerStepUi : MonoBehaviour
    {
        public TextMeshProUGUI errorText;
        public GameObject readyIndicator;
        public GameObject notReadyIndicator;
        
        public void SetConfigLoadStatus(ConfigLoadStatus status)
        {
            // An empty error list clears the text, and errors after the first are not shown.
            SetErrorText(status.errors.Count == 0 ? "" : status.errors[0]);
            SetReady(status.ready);
        }

        private void SetReady(bool value)
        {
            readyIndicator.SetActive(value);
            notReadyIndicator.SetActive(!value);
        }
        
        private void SetErrorText(string value) => errorText.SetText(value);
    }
}
