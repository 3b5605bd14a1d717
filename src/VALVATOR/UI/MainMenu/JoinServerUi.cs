/*
 * Drives the join-server panel: it switches between the connection options and a connecting view,
 * loads the Stage scene additively before asking ClientNetworkController2 to connect, and shows
 * station selection when OnClientConnectedSignal fires. ManualConnectionUi calls AttemptConnection
 * with an address, and each new attempt cancels the previous one through the shared
 * _connectionCts. _connected records whether the signal arrived. The close and content-pack paths
 * branch on it, either disconnecting and resetting auto-connect or only cancelling a pending
 * attempt. MainMenuController calls Open just before showing the panel.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using deVoid.Utils;
using TMPro;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.UI;
using Signals = deVoid.Utils.Signals;

namespace VALVATOR.UI.MainMenu
{
    public class JoinServerUi : MonoBehaviour
    {
        [SerializeField] private MainMenuController mainMenuController;
        [SerializeField] private MainMenuExiter mainMenuExiter;
        [SerializeField] private StationSelectionUi stationSelectionUi;
        [SerializeField] private AutomaticConnectionUi automaticConnectionUi;
        [SerializeField] private ManualConnectionUi manualConnectionUi;
        [SerializeField] private ClientNetworkController2 clientNetworkController;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button blockerButton;

        [Header("Panel References")]
        [SerializeField] private ShowAndHideEffect joinServerPanel;
        [SerializeField] private GameObject connectionOptionsPanel;

        [Header("Connecting")]
        [SerializeField] private GameObject connectingPanel;
        [SerializeField] private Button cancelButton;
        [SerializeField] private TextMeshProUGUI connectingText;
        
        /// <summary>
        /// Set once the Stage scene has finished loading and never cleared here, so later attempts
        /// in the same menu session skip the load.
        /// </summary>
        private bool _stageSceneLoaded;
        private bool _connected;
        /// <summary>
        /// Belongs to the current attempt. AttemptConnection replaces it and
        /// CancelConnectionAttempt sets it to null, hence the null-conditional calls.
        /// </summary>
        private CancellationTokenSource _connectionCts;

        private void OnEnable()
        {
            cancelButton.onClick.AddListener(OnCancelButton);
            closeButton.onClick.AddListener(OnCloseButton);
            blockerButton.onClick.AddListener(Disconnect);
            // The connected signal is handled only while this component is enabled.
            Signals.Get<OnClientConnectedSignal>().AddListener(OnConnected);
        }
        
        private void OnDisable()
        {
            cancelButton.onClick.RemoveListener(OnCancelButton);
            closeButton.onClick.RemoveListener(OnCloseButton);
            blockerButton.onClick.RemoveListener(Disconnect);
            Signals.Get<OnClientConnectedSignal>().RemoveListener(OnConnected);
        }

        private void OnDestroy()
        {
            // Stops a scene load that is still awaiting this token when the object is destroyed.
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
        }

        /// <summary>
        /// Resets the panel to the connection-options view, refreshing both connection widgets and
        /// hiding station selection. It is used on first opening and again to return after a cancel
        /// or disconnect.
        /// </summary>
        public void Open()
        {
            joinServerPanel.gameObject.SetActive(true);
            manualConnectionUi.Refresh();
            automaticConnectionUi.Refresh();
            connectionOptionsPanel.SetActive(true);
            connectingPanel.SetActive(false);
            stationSelectionUi.Hide();
        }

        internal void AttemptConnection(string ipAddress)
        {
            // Cancel any existing attempt
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
            // A fresh source per attempt, so cancelling the old attempt cannot affect the new one.
            _connectionCts = new CancellationTokenSource();
            AttemptConnectionAsync(ipAddress, _connectionCts.Token).Forget();
        }

        private async UniTaskVoid AttemptConnectionAsync(string ipAddress, CancellationToken ct)
        {
            connectingText.SetText($"Attempting to connect to {ipAddress}...");
            connectionOptionsPanel.SetActive(false);
            connectingPanel.SetActive(true);
            
            // Load the Stage scene if it isn't already (in case user goes back and forth)
            if (!_stageSceneLoaded)
            {
                try
                {
                    // Cancellation surfaces as OperationCanceledException from the scene loader's
                    // yields and waits.
                    await mainMenuExiter.LoadStageSceneAsync(ct);
                    _stageSceneLoaded = true;
                }
                catch (System.OperationCanceledException)
                {
                    // Unload Stage scene if operation was cancelled mid-load
                    UnityEngine.SceneManagement.SceneManager.UnloadSceneAsync("Stage");
                    return;
                }
            }

            // Cancellation can arrive after the load finished, or while the scene was already
            // loaded. This check keeps an abandoned attempt from sending a connect request.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            clientNetworkController.AttemptConnection(ipAddress);
        }

        private void CancelConnectionAttempt()
        {
            _connectionCts?.Cancel();
            _connectionCts?.Dispose();
            _connectionCts = null;
        }

        /// <summary>
        /// Reached through OnClientConnectedSignal. Hides both the options and connecting views so
        /// only station selection remains.
        /// </summary>
        private void OnConnected()
        {
            _connected = true;
            connectionOptionsPanel.SetActive(false);
            connectingPanel.SetActive(false);
            stationSelectionUi.Show();
        }

        /// <summary>
        /// The blocker button calls this directly and leaves the panel as it is, whereas the cancel
        /// and close buttons also reopen it.
        /// </summary>
        private void Disconnect()
        {
            CancelConnectionAttempt();
            clientNetworkController.Disconnect();
        }

        private void OnCancelButton()
        {
            Disconnect();
            Open();
        }

        /// <summary>
        /// When connected, closing drops the connection and returns to the options view without
        /// hiding the panel. Otherwise it abandons any pending attempt and hides the panel.
        /// </summary>
        private void OnCloseButton()
        {
            if (_connected)
            {
                _connected = false;
                automaticConnectionUi.ResetAutoConnect();
                Disconnect();
                Open();
            }
            else
            {
                CancelConnectionAttempt();
                joinServerPanel.Hide(false);
            }
        }

        /// <summary>
        /// Tears down the join state the same way closing does, but without reopening the panel,
        /// before handing off to the settings panel.
        /// </summary>
        internal void OpenContentPackSettings()
        {
            if (_connected)
            {
                _connected = false;
                automaticConnectionUi.ResetAutoConnect();
                Disconnect();
            }
            else
            {
                CancelConnectionAttempt();
            }
            mainMenuController.OpenContentPackSettings();
        }
    }
}
