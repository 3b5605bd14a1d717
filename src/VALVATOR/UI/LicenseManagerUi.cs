/*
 * Drives the license prompt panel. On enable it wires the submit and cancel buttons. At Start it
 * hides the prompt and shows the expiry warning if the LicenseManager reports the license as
 * expiring soon. Cancel hides the prompt again.
 */
using VALVATOR.Setup;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI
{
    public class LicenseManagerUi : MonoBehaviour
    {
        [SerializeField] private LicenseManager licenseManager;

        [Header("References")]
        [SerializeField] private GameObject licensePromptContainer;
        [SerializeField] private GameObject warningContainer;
        [SerializeField] private GameObject invalidEntryContainer;
        [SerializeField] private Button submitButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private TMP_InputField usernameEntry;
        [SerializeField] private TMP_InputField licenseKeyEntry;

        private void OnEnable()
        {
            submitButton.onClick.AddListener(OnSubmitButton);
            cancelButton.onClick.AddListener(OnCancelButton);
        }

        private void OnDisable()
        {
            // RemoveAllListeners drops every runtime listener on both buttons, not only the two
            // added in OnEnable. Listeners set in the inspector are kept.
            submitButton.onClick.RemoveAllListeners();
            cancelButton.onClick.RemoveAllListeners();
        }

        private void Start()
        {
            licensePromptContainer.SetActive(false);
            // ShowWarning is called only here, so the warning reflects the license state at Start.
            ShowWarning(licenseManager.IsExpiringSoon());
        }

        private void Unlock()
        {
            licensePromptContainer.SetActive(false);
        }

        private void Lockout()
        {
            licensePromptContainer.SetActive(true);
        }

        private void OnSubmitButton()
        {
        }

        private void OnCancelButton()
        {
            licensePromptContainer.SetActive(false);
        }

        private void ShowWarning(bool show)
        {
            warningContainer.SetActive(show);
        }
    }
}
