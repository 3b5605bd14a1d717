/*
 * Base for reconnection screens whose exit button loads the scene named "Reset" in Single mode,
 * replacing all loaded scenes. The listener is added in Awake and removed in OnDestroy, so
 * exitButton must be assigned.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace VALVATOR.UI
{
    public class ReconnectionUiBase : MonoBehaviour
    {
        [SerializeField]
        protected Button exitButton;

        private void Awake()
        {
            exitButton.onClick.AddListener(OnExitButtonClicked);
        }

        private void OnDestroy()
        {
            exitButton.onClick.RemoveListener(OnExitButtonClicked);
        }

        private static void OnExitButtonClicked()
        {
            SceneManager.LoadScene("Reset", LoadSceneMode.Single);
        }
    }
}
