/*
 * Main-menu panel where a player picks a ship and then a crew station or specialty role before
 * leaving the menu. Show starts a once-per-second poll of ShipController objects that rebuilds the
 * ship toggles only when the list changes. Selecting a ship stores its id and config id in
 * SessionPrefs and fills the station buttons from that ship's crew station state. Clicking a free
 * station stores its name, exits to the crew station scene, then cues the station as connected and
 * dispatches the init signal. Hide stops the poll and clears the cached list, so the next Show
 * rebuilds from scratch.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship;
using EditorAttributes;
using UnityEngine;
using UnityEngine.UI;
using deVoid.Utils;
using Template.Scripts.UI;
using Template.Scripts.Utilities;

namespace VALVATOR.UI.MainMenu
{
    public class StationSelectionUi : MonoBehaviour
    {
        /// <summary>
        /// Maps station name to its button for the currently selected ship.
        /// PopulateCrewStationButtons rebuilds it, and connection signals use it to find the
        /// matching button.
        /// </summary>
        private readonly Dictionary<string, CrewStationButtonUi> _crewStationButtonDict = new();

        /// <summary>
        /// Static, so the value outlives this instance; it only feeds analytics text. It keeps the
        /// previous name when the selected ship has no SpawnedObject.
        /// </summary>
        private static string _selectedShipName = "Unknown Ship";

        [SerializeField]
        private MainMenuExiter mainMenuExiter;
        [SerializeField] private JoinServerUi joinServerUi;
        [SerializeField] private GameObject stationSelectionPanel;
        [SerializeField] private GameObject contentsPanel;
        [SerializeField] private GameObject loadingPanel;

        [SerializeField] private TextToggleUi[] shipToggles;
        [Space(10), SerializeField] private CrewStationButtonUi[] crewStationButtons;

        [Header("Unavailable Crew Stations")]
        [SerializeField] private ShowAndHideEffect connectedEffect;
        [SerializeField] private ShowAndHideEffect noStationControlsEffect;
        
        [Header("Specialty Roles")] 
        [SerializeField] private GameObject specialtyRolesContainer;
        [SerializeField] private GameObject specialtyRolesNotReadyContainer;
        [SerializeField] private Button flightDirectorButton;
        [SerializeField] private Button viewscreenButton;
        [SerializeField] private Button settingsButton;

        [Space(10), SerializeField, ReadOnly]
        private int selectedShipId;

        /// <summary>
        /// The polling loop runs only while this is true; Hide clears it.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Ship list seen on the last poll and compared against each new poll; null forces a
        /// rebuild.
        /// </summary>
        private ShipController[] _lastShipControllers;
        
        private const string FlightDirectorRoleName = "Flight Director";
        private const string ViewscreenRoleName = "Viewscreen";
        private const string UnidentifiedVesselName = "Unidentified Vessel";

        private void Awake()
        {
            flightDirectorButton.onClick.AddListener(OnFlightDirectorButton);
            viewscreenButton.onClick.AddListener(OnViewscreenButton);
            settingsButton.onClick.AddListener(OnSettingsButton);

            Signals.Get<CrewStationConnectedChangedSignal>().AddListener(OnCrewStationConnectedChanged);
        }

        private void OnDestroy()
        {
            flightDirectorButton.onClick.RemoveListener(OnFlightDirectorButton);
            viewscreenButton.onClick.RemoveListener(OnViewscreenButton);
            settingsButton.onClick.RemoveListener(OnSettingsButton);

            Signals.Get<CrewStationConnectedChangedSignal>().RemoveListener(OnCrewStationConnectedChanged);
        }

        /// <summary>
        /// A true value means the station has been taken, so its button is marked unavailable.
        /// Station names without a button are ignored.
        /// </summary>
        private void OnCrewStationConnectedChanged(int targetObjectId, string stationName, bool value)
        {
            if (targetObjectId != selectedShipId)
                return;

            if (_crewStationButtonDict.TryGetValue(stationName, out var crewStationButton)) {
                crewStationButton.SetAvailable(!value);
            }
        }

        internal void Show()
        {
            stationSelectionPanel.gameObject.SetActive(true);
            
            // The loading panel stays up until RefreshShipList runs, which only happens once at
            // least one ship is found.
            loadingPanel.SetActive(true);
            contentsPanel.SetActive(false);
            
            RefreshShipListAsync().Forget();
            RefreshSpecialtyRolesAsync().Forget();
        }

        private async UniTaskVoid RefreshShipListAsync()
        {
            _refreshing = true;

            // The loop stops when the component is destroyed (this then tests false), when the
            // object goes inactive, or when Hide clears the flag.
            while (this && gameObject.activeInHierarchy && _refreshing)
            {
                var shipControllers = FindObjectsByType<ShipController>();

                if (HasShipListChanged(shipControllers))
                {
                    // An empty result is still stored, so later empty polls do not count as a
                    // change and the loading panel stays up.
                    _lastShipControllers = shipControllers;

                    if (shipControllers.Length > 0)
                    {
                        RefreshShipList(shipControllers);
                    }
                }

                await UniTask.Delay(1000);
            }
        }

        /// <summary>
        /// Reports a change on the first poll after Show, when the count differs, or when the
        /// controller at any index differs. Order matters, so the same ships in a new order also
        /// cause a rebuild.
        /// </summary>
        private bool HasShipListChanged(ShipController[] newShipControllers)
        {
            if (_lastShipControllers == null) {
                return true;
            }
            
            if (_lastShipControllers.Length != newShipControllers.Length) {
                return true;
            }
            
            for (var i = 0; i < newShipControllers.Length; i++)
            {
                if (_lastShipControllers[i] != newShipControllers[i]) {
                    return true;
                }
                
                var spawnObject = _lastShipControllers[i].GetComponent<SpawnedObject>();
                var newSpawnObject = newShipControllers[i].GetComponent<SpawnedObject>();
                
                var shipName = spawnObject != null ? spawnObject.CharacterState.CharacterName : UnidentifiedVesselName;
                var newShipName = newSpawnObject != null ? newSpawnObject.CharacterState.CharacterName : UnidentifiedVesselName;
                
                if (shipName != newShipName) {
                    return true;
                }
            }
            
            return false;
        }

        private void RefreshShipList(ShipController[] shipControllers)
        {
            // Every toggle is unhooked and hidden before refilling, so closures bound to previous
            // ships cannot fire. Ships beyond the number of toggles are never shown.
            foreach (var ship in shipToggles) {
                ship.Toggle.onValueChanged.RemoveAllListeners();
                ship.SetActive(false);
            }

            var selectedShipFound = false;
            var shipCount = Mathf.Min(shipControllers.Length, shipToggles.Length);
            for (var i = 0; i < shipCount; i++)
            {
                var shipController = shipControllers[i];
                var isSelected = shipController.Id == selectedShipId;
                if (isSelected) {
                    selectedShipFound = true;
                    // Setting isOn here happens before this toggle's new listener is added, so the
                    // selection is applied by calling the handler directly.
                    shipToggles[i].Toggle.isOn = true;
                    
                    OnShipSelectionToggleChanged(true, shipController);
                }
                
                var shipName = UnidentifiedVesselName;
                var spawnObject = shipController.GetComponent<SpawnedObject>();
                if (spawnObject != null) {
                    shipName = spawnObject.CharacterState.CharacterName;
                }

                shipToggles[i].Set(shipName, isSelected);
                shipToggles[i].SetActive(true);
                shipToggles[i].Toggle.onValueChanged.AddListener((value) => OnShipSelectionToggleChanged(value, shipController));
            }

            // If the previously selected ship is no longer listed, the first ship is selected
            // instead.
            if (selectedShipFound == false && shipCount > 0) {
                shipToggles[0].Toggle.isOn = true;
                OnShipSelectionToggleChanged(true, shipControllers[0]);
            }
            else if (shipCount == 0) {
                selectedShipId = -1;
            }

            loadingPanel.SetActive(false);
            contentsPanel.SetActive(true);
        }

        /// <summary>
        /// Only the toggle being switched on acts; switch-off events are ignored.
        /// </summary>
        private void OnShipSelectionToggleChanged(bool value, ShipController shipController)
        {
            if (value) {
                OnShipSelected(shipController);
            }
        }

        private void OnShipSelected(ShipController shipController)
        {
            selectedShipId = shipController.Id;

            var spawnedObject = shipController.GetComponent<SpawnedObject>();
            if (spawnedObject != null) {
                _selectedShipName = spawnedObject.CharacterState.CharacterName;
            }

            // Besides recording the choice in SessionPrefs, this also rebuilds the station buttons
            // for the ship.
            SessionPrefs.SetInt("Assigned Ship ID", selectedShipId);
            SessionPrefs.SetString("Assigned Ship Config ID", shipController.ShipConfigId);

            PopulateCrewStationButtons(shipController);
        }

        /// <summary>
        /// Every button is hidden and unhooked first, so a ship with no station state or no
        /// stations leaves all buttons hidden. Stations pair with buttons by index. A station whose
        /// details are null leaves its button hidden and out of the dictionary, and stations beyond
        /// the button count are dropped.
        /// </summary>
        private void PopulateCrewStationButtons(ShipController shipController)
        {
            foreach (var crewStationButton in crewStationButtons) {
                crewStationButton.OnClick.RemoveAllListeners();
                crewStationButton.Hide();
            }

            _crewStationButtonDict.Clear();
            
            var stationState = shipController.CrewStationState;
            if (stationState == null) {
                Debug.LogWarning("[StationSelectionUi] CrewStationManager is null on ship.");
                return;
            }
            
            var stationNames = stationState.GetAllStationNames();
            
            if (stationNames.Count == 0) {
                Debug.LogWarning("[StationSelectionUi] No crew stations available.");
                return;
            }

            var stationCount = Mathf.Min(stationNames.Count, crewStationButtons.Length);
            for (var i = 0; i < stationCount; i++)
            {
                var stationName = stationNames[i];
                var stationDetails = stationState.GetStationDetailsByName(stationName);
                if (stationDetails == null) {
                    continue;
                }
                
                var crewStationButton = crewStationButtons[i];
                crewStationButton.Init(stationDetails);
                // stationDetails is declared inside the loop body, so each lambda captures its own
                // station.
                crewStationButton.OnClick.AddListener(() => OnCrewStationButtonClicked(stationDetails));

                _crewStationButtonDict[stationName] = crewStationButton;
            }
        }

        /// <summary>
        /// The click is logged with the station's module labels before availability is checked, so
        /// refused clicks are logged too. Stations with no controls, or already connected, only
        /// show a notice.
        /// </summary>
        private void OnCrewStationButtonClicked(Config.CrewStations.CrewStationDetails crewStationDetails)
        {
            var moduleNames = new List<string>();
            foreach (var module in crewStationDetails.modules) {
                moduleNames.Add(module.label);
            }

            var moduleNamesString = string.Join(", ", moduleNames);
            var extraData = "modules: " + moduleNamesString;
            LogAnalytics(crewStationDetails.name, extraData);

            if (crewStationDetails.noStationControls) {
                noStationControlsEffect.Show();
                return;
            }

            if (crewStationDetails.connected) {
                connectedEffect.Show();
                return;
            }
            
            SessionPrefs.SetString("Assigned Crew Station", crewStationDetails.name);
            OnCrewStationButtonClickedAsync(crewStationDetails.name).Forget();
        }

        private async UniTaskVoid OnCrewStationButtonClickedAsync(string selectedStationName)
        {
            // The connect cue and the init signal are sent only after the awaited scene exit
            // returns, targeting selectedShipId.
            await mainMenuExiter.ExitToScene("CrewStationBase");
            
            Cue.CreateAndExecute("CrewStations.SetConnected", new
            {
                station = selectedStationName,
                value = true
            }, selectedShipId);
            
            Signals.Get<CrewStationInitSignal>().Dispatch(selectedStationName);
        }

        internal void Hide()
        {
            // Clearing the cached list makes the first poll after the next Show count as a change
            // and rebuild the toggles.
            stationSelectionPanel.gameObject.SetActive(false);
            _refreshing = false;
            _lastShipControllers = null;
        }

        /// <summary>
        /// The specialty role buttons appear only when the flight, viewscreen and content pack
        /// configs all report ready; otherwise the not-ready container shows.
        /// </summary>
        private async UniTaskVoid RefreshSpecialtyRolesAsync()
        {
            var (flightAsset, viewscreenAsset, contentPackAsset) = await ConfigManager.Instance.GetConfigsStatusAsync();
            
            var allReady = flightAsset.ready && viewscreenAsset.ready && contentPackAsset.ready;

            specialtyRolesNotReadyContainer.SetActive(!allReady);
            specialtyRolesContainer.SetActive(allReady);
        }

        private void OnFlightDirectorButton()
        {
            LogAnalytics(FlightDirectorRoleName);
            
            mainMenuExiter.ExitToScene("FlightDirector").Forget();
        }

        private void OnViewscreenButton()
        {
            LogAnalytics(ViewscreenRoleName);
            
            // ViewscreenRoleName doubles as the scene name passed to ExitToScene.
            mainMenuExiter.ExitToScene(ViewscreenRoleName).Forget();
        }

        private void OnSettingsButton()
        {
            joinServerUi.OpenContentPackSettings();
        }
        
        /// <summary>
        /// Builds "&lt;ship name&gt; - Starting client as &lt;station&gt;", adding " with
        /// &lt;extraData&gt;" when extra data is given. For example, with no ship chosen yet this
        /// gives "Unknown Ship - Starting client as Viewscreen".
        /// </summary>
        private static void LogAnalytics(string station, string extraData = null)
        {
            var str = _selectedShipName + " - Starting client as " + station;
            if (!string.IsNullOrEmpty(extraData))
            {
                str += $" with {extraData}";
            }
            DataCaptureUtility.Log(str);
        }
    }
}
