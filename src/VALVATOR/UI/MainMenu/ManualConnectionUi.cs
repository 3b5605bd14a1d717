/*
 * Lets the user type a server address, prefilled from PlayerPrefs, and passes it to
 * JoinServerUi.AttemptConnection when the connect button is pressed. The button is marked enabled
 * only while the field holds at least one character.
 */
using TMPro;
using UnityEngine;

namespace VALVATOR.UI.MainMenu
{
    public class ManualConnectionUi : MonoBehaviour
    {
        [SerializeField] private JoinServerUi joinServerUi;
        [SerializeField] private TMP_InputField ipAddressInputField;
        [SerializeField] private ButtonPseudoDisabler manualConnectButton;

        private void OnEnable()
        {
            ipAddressInputField.onValueChanged.AddListener(OnIpAddressEntryChanged);
            manualConnectButton.button.onClick.AddListener(OnManualConnectButton);
        }
        
        private void OnDisable()
        {
            ipAddressInputField.onValueChanged.RemoveListener(OnIpAddressEntryChanged);
            manualConnectButton.button.onClick.RemoveListener(OnManualConnectButton);
        }

        public void Refresh()
        {
            ipAddressInputField.text = PlayerPrefs.GetString("Last Server IP Address", "");
            RefreshManualConnectButton();
        }
        
        private void OnIpAddressEntryChanged(string value)
        {
            RefreshManualConnectButton();
        }

        private void RefreshManualConnectButton()
        {
            // Any non-empty text counts, and the address is not otherwise checked here.
            manualConnectButton.SetEnabled(ipAddressInputField.text.Length > 0);
        }

        private void OnManualConnectButton()
        {
            // The click listener stays attached while the button is pseudo-disabled, so its state
            // is checked here.
            if (manualConnectButton.IsEnabled)
            {
                joinServerUi.AttemptConnection(ipAddressInputField.text);
            }
        }
    }
}
