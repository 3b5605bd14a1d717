/*
 * Root of a crew station screen. It waits for a CrewStationInitSignal carrying the station name.
 * It then searches the ShipControllers for one whose Id matches the "Assigned Ship ID" session
 * pref and has a station of that name. Those station details initialise the header, login screen
 * and overlay controller. The module UI is then wired to the header text and background camera and
 * initialised asynchronously. The exit button runs a one-time sequence: ignore disconnects, stop
 * the network client and load the "Reset" scene.
 */
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.Ship;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations
{
    /// <summary>
    /// Root UI of a crew station.
    /// </summary>
    public class CrewStationUi : MonoBehaviour
    {
        [SerializeField]
        private HeaderUi headerUi;
        [SerializeField]
        private ModuleUi moduleUi;
        [SerializeField]
        private LoginUi loginUi;
        [SerializeField]
        private CrewStationOverlayController overlayController;
        [SerializeField]
        private CrewStationBackgroundCameraController backgroundCameraController;
        [SerializeField]
        private CrewStationDisconnectionHandler disconnectionHandler;
        [SerializeField]
        private Button exitButton;
        private bool _exiting;

        private void Awake()
        {
            Signals.Get<CrewStationInitSignal>().AddListener(Init);
            exitButton.onClick.AddListener(OnExitButtonClicked);
        }

        private void OnDestroy()
        {
            Signals.Get<CrewStationInitSignal>().RemoveListener(Init);
            exitButton.onClick.RemoveListener(OnExitButtonClicked);
            moduleUi.Cleanup();
        }

        private void Init(string stationName)
        {
            // Find crew station configuration.
            InitAsync(stationName).Forget();
        }

        private async UniTaskVoid InitAsync(string stationName)
        {
            var shipControllers = FindObjectsByType<ShipController>();
            // Falls back to -1 when the session pref is not set.
            var assignedShipId = Config.SessionPrefs.GetInt("Assigned Ship ID", -1);

            foreach (var shipController in shipControllers)
            {
                if (shipController.Id != assignedShipId)
                {
                    continue;
                }

                var crewStationConfig = shipController.CrewStationState.GetStationDetailsByName(stationName);
                if (crewStationConfig == null)
                {
                    // Uses continue, not return, so any later controller with the same Id is still
                    // checked.
                    continue;
                }

                headerUi.Init(crewStationConfig);
                loginUi.Init(crewStationConfig);
                overlayController.Init(crewStationConfig);

                // Both callbacks are set before the module UI is initialised, so they are in place
                // for anything it reports while setting up.
                moduleUi.OnModuleSelectionChanged = OnModuleSelectionChanged;
                moduleUi.OnModuleTextChanged = headerUi.UpdateSelectedModuleText;

                await moduleUi.InitAsync(crewStationConfig, headerUi.ModuleButtons);

                return;
            }

            // Reached only when no ship matched the Id, or every matching ship lacked a station
            // with this name.
            Debug.LogError($"[{nameof(CrewStationUi)}] " +
                $"Crew station {stationName} not found");
        }

        private void OnModuleSelectionChanged(ModuleUi.ModuleTransitionDirection direction)
        {
            switch (direction)
            {
                // Any other direction value leaves the background camera where it is.
                case ModuleUi.ModuleTransitionDirection.Left:
                    backgroundCameraController.MoveLeft();
                    break;
                case ModuleUi.ModuleTransitionDirection.Right:
                    backgroundCameraController.MoveRight();
                    break;
            }
        }

        private void OnExitButtonClicked()
        {
            if (_exiting)
            {
                return;
            }

            // The flag is never reset, so later clicks do nothing until the scene is replaced.
            _exiting = true;

            OnExitAsync().Forget();
        }

        private async UniTaskVoid OnExitAsync()
        {
            // Prevent double showing disconnection popup.
            disconnectionHandler.IgnoreDisconnect();
            // Disconnect

            ValvatorNetworkManager.singleton.StopClient();

            // Wait for widgets to catch up.
            await UniTask.Delay(250);

            // Loaded by name after the 250 ms delay above, replacing the current scene.
            SceneManager.LoadScene("Reset");
        }
    }
}
