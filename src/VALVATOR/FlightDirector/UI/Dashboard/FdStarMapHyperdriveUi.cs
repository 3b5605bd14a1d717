/*
 * Drives a ship's hyperdrive dashboard panel, covering star map, current location, destination,
 * charge, preparation, jump and hyperspace exit. Each user edit is sent as a named Cue addressed
 * to assignedShip.Id. The ship's state comes back through Signals, and each handler first drops
 * signals meant for other ships. Handlers that write to widgets set
 * _pauseUiNotificationCueExecution while they do it, so the widgets' own change events do not send
 * that value back out as a new cue. UpdateJumpUi combines the cached charge, threshold,
 * preparation state, current location and destination to decide whether the jump button is shown.
 */
using System.Collections.Generic;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Universe;
using VALVATOR.Scripting;
using VALVATOR.UI;
using Newtonsoft.Json;
using SFB;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using deVoid.Utils;
using ZLinq;

using Object = UnityEngine.Object;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    /// <summary>
    /// Manages dashboard UI switching between navigation and hyperspace states
    /// </summary>
    public class FdStarMapHyperdriveUi : MonoBehaviour
    {
        #region Inspector Variables
        /// <summary>
        /// Its Id has two jobs: it is the target of every cue sent from here, and it is the filter
        /// that every incoming signal handler checks.
        /// </summary>
        [SerializeField] private AssignedShip assignedShip = AssignedShip.None;
        /// <summary>
        /// Holds the id of the last star map parsed from JSON. OnStarMapListChanged uses it to
        /// reselect that map after the list of options is rebuilt.
        /// </summary>
        [SerializeField, ReadOnly] private string currentStarMapId;
        /// <summary>
        /// Set only by OnCurrentLocationChanged. Selecting a location in the combo box sends a cue
        /// but does not change this field directly.
        /// </summary>
        [SerializeField, ReadOnly] private string currentLocationId;
        /// <summary>
        /// Kept locally and never sent until a jump or exit. It can hold free text that matches no
        /// location, and in that case UpdateJumpUi finds no match for it.
        /// </summary>
        [SerializeField, ReadOnly] private string destinationId;
        
        [Header("Default Panel")]
        [SerializeField] private AutoCompleteComboBoxModified starMapComboBox;
        [SerializeField] private TextMeshProUGUI currentLocationLabel;
        [SerializeField] private AutoCompleteComboBoxModified destinationComboBox;
        [SerializeField] private TMP_InputField destinationEntry;
        [SerializeField] private SliderEntryWidget chargeWidget;
        [SerializeField] private Button beginPrepButton;
        [SerializeField] private TextMeshProUGUI timeRemainingLabel;
        [SerializeField] private GameObject preparationInProgress;
        [SerializeField] private GameObject waiting;
        [SerializeField] private Toggle preparedToggle;
        [SerializeField] private GameObject notJumpingContainer;
        [SerializeField] private GameObject jumpingContainer;
        [SerializeField] private Toggle bypassChecksToggle;
        [SerializeField] private Button jumpButton;
        [SerializeField] private TextMeshProUGUI jumpingToLabel;
        [SerializeField] private Button exitHyperspaceButton;
        
        [Header("More Options Panel")] 
        [SerializeField] private TMP_InputField hyperdriveLabelEntry;
        [SerializeField] private TMP_InputField hyperjumpLabelEntry;
        [SerializeField] private SliderEntryWidget chargeThresholdWidget;
        [SerializeField] private SliderEntryWidget durationWidget;
        [SerializeField] private SliderEntryWidget tasksPerCrewWidget;
        [SerializeField] private TMP_InputField hyperjumpVideoIdEntry;
        [SerializeField] private Button videoBrowseButton;
        [SerializeField] private AutoCompleteComboBoxModified currentLocationComboBox;
        #endregion
        
        #region Private Variables
        [Space(10f)]
        [SerializeField] private StarMap starMap = new StarMap();

        /// <summary>
        /// Maps each displayed star map name back to the raw id from the list signal. Entries are
        /// added or overwritten but never removed, so names from earlier lists stay resolvable.
        /// </summary>
        private readonly Dictionary<string, string> _starMapDisplayNameToIdDict = new Dictionary<string, string>();
        
        /// <summary>
        /// While true, every user-input handler except the buttons and the bypass toggle returns at
        /// once. It must be cleared again after each programmatic widget update, or the UI stops
        /// sending cues.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        private bool _bypassChecks;
        /// <summary>
        /// Cached from signals only so UpdateJumpUi can compare it with the threshold. Both values
        /// start at zero, so the charge check passes until the signals arrive.
        /// </summary>
        private float _hyperdriveCharge;
        private float _hyperdriveChargeThreshold;
        /// <summary>
        /// Set both by the user's entry and by the echo signal, so a jump sends the latest id even
        /// before the echo arrives.
        /// </summary>
        private string _hyperdriveVideoId;

        /// <summary>
        /// Holds the last preparation state received. UpdateJumpUi reads it for the prepared check.
        /// </summary>
        private HyperjumpPreparation _hyperjumpPreparation;
        #endregion
        
        #region Monobehavior Callbacks

        /// <summary>
        /// Every listener added here has a matching removal in OnDestroy. Keep the two lists in
        /// step, because a listener left on a Signals channel would still be called after this
        /// component is gone.
        /// </summary>
        void Awake()
        {
            starMapComboBox.OnItemSelected.AddListener(OnStarMapSelected);
            currentLocationComboBox.OnItemSelected.AddListener(OnCurrentLocationSelected);
            destinationComboBox.OnItemSelected.AddListener(OnDestinationSelected);
            destinationEntry.onEndEdit.AddListener(OnDestinationEndEdit);
            beginPrepButton.onClick.AddListener(OnPrepareButton);
            jumpButton.onClick.AddListener(OnJumpButton);
            preparedToggle.onValueChanged.AddListener(OnPreparedToggle);
            bypassChecksToggle.onValueChanged.AddListener(OnBypassChecksToggle);
            hyperdriveLabelEntry.onEndEdit.AddListener(OnHyperdriveLabelEntry);
            hyperjumpLabelEntry.onEndEdit.AddListener(OnHyperjumpLabelEntry);
            hyperjumpVideoIdEntry.onEndEdit.AddListener(OnHyperjumpVideoIdEntry);
            videoBrowseButton.onClick.AddListener(OnVideoBrowseButton);
            exitHyperspaceButton.onClick.AddListener(OnExitHyperspaceButton);

            chargeWidget.OnValueChanged += OnChargeChanged;
            chargeThresholdWidget.OnValueChanged += OnChargeThresholdChanged;
            durationWidget.OnValueChanged += OnDurationChanged;
            tasksPerCrewWidget.OnValueChanged += OnTasksPerCrewChanged;
            Signals.Get<HyperdriveChargeChangedSignal>().AddListener(OnHyperdriveChargeChanged);
            Signals.Get<HyperdriveChargeThresholdChangedSignal>().AddListener(OnHyperdriveChargeThresholdChanged);
            Signals.Get<HyperjumpDurationChangedSignal>().AddListener(OnHyperjumpDurationChanged);
            Signals.Get<HyperjumpPreparationTasksPerCrewChangedSignal>().AddListener(OnHyperjumpPreparationTasksPerCrewChanged);
            Signals.Get<HyperjumpPreparationChangedSignal>().AddListener(OnHyperjumpPreparationChanged);
            Signals.Get<HyperjumpingToChangedSignal>().AddListener(OnJumpingToChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().AddListener(OnHyperdriveLabelChanged);
            Signals.Get<HyperjumpLabelChangedSignal>().AddListener(OnHyperjumpLabelChanged);
            Signals.Get<HyperjumpVideoIdChangedSignal>().AddListener(OnHyperjumpVideoIdChanged);
            Signals.Get<StarMapJsonChangedSignal>().AddListener(OnStarMapJsonChanged);
            Signals.Get<StarMapCurrentLocationChangedSignal>().AddListener(OnCurrentLocationChanged);
            Signals.Get<StarMapListChangedSignal>().AddListener(OnStarMapListChanged);
        }

        void OnDestroy()
        {
            starMapComboBox.OnItemSelected.RemoveListener(OnStarMapSelected);
            currentLocationComboBox.OnItemSelected.RemoveListener(OnCurrentLocationSelected);
            destinationComboBox.OnItemSelected.RemoveListener(OnDestinationSelected);
            destinationEntry.onEndEdit.RemoveListener(OnDestinationEndEdit);
            beginPrepButton.onClick.RemoveListener(OnPrepareButton);
            jumpButton.onClick.RemoveListener(OnJumpButton);
            preparedToggle.onValueChanged.RemoveListener(OnPreparedToggle);
            bypassChecksToggle.onValueChanged.RemoveListener(OnBypassChecksToggle);
            hyperdriveLabelEntry.onEndEdit.RemoveListener(OnHyperdriveLabelEntry);
            hyperjumpLabelEntry.onEndEdit.RemoveListener(OnHyperjumpLabelEntry);
            hyperjumpVideoIdEntry.onEndEdit.RemoveListener(OnHyperjumpVideoIdEntry);
            videoBrowseButton.onClick.RemoveListener(OnVideoBrowseButton);
            exitHyperspaceButton.onClick.RemoveListener(OnExitHyperspaceButton);

            chargeWidget.OnValueChanged -= OnChargeChanged;
            chargeThresholdWidget.OnValueChanged -= OnChargeThresholdChanged;
            durationWidget.OnValueChanged -= OnDurationChanged;
            tasksPerCrewWidget.OnValueChanged -= OnTasksPerCrewChanged;
            Signals.Get<HyperdriveChargeChangedSignal>().RemoveListener(OnHyperdriveChargeChanged);
            Signals.Get<HyperdriveChargeThresholdChangedSignal>().RemoveListener(OnHyperdriveChargeThresholdChanged);
            Signals.Get<HyperjumpDurationChangedSignal>().RemoveListener(OnHyperjumpDurationChanged);
            Signals.Get<HyperjumpPreparationTasksPerCrewChangedSignal>().RemoveListener(OnHyperjumpPreparationTasksPerCrewChanged);
            Signals.Get<HyperjumpPreparationChangedSignal>().RemoveListener(OnHyperjumpPreparationChanged);
            Signals.Get<HyperjumpingToChangedSignal>().RemoveListener(OnJumpingToChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().RemoveListener(OnHyperdriveLabelChanged);
            Signals.Get<HyperjumpLabelChangedSignal>().RemoveListener(OnHyperjumpLabelChanged);
            Signals.Get<HyperjumpVideoIdChangedSignal>().RemoveListener(OnHyperjumpVideoIdChanged);
            Signals.Get<StarMapJsonChangedSignal>().RemoveListener(OnStarMapJsonChanged);
            Signals.Get<StarMapCurrentLocationChangedSignal>().RemoveListener(OnCurrentLocationChanged);
            Signals.Get<StarMapListChangedSignal>().RemoveListener(OnStarMapListChanged);
        }

        /// <summary>
        /// Unity's Toggle raises onValueChanged only when the value changes, so the handler is
        /// called directly. This makes sure _bypassChecks starts false and the jump button
        /// visibility is worked out once.
        /// </summary>
        void Start()
        {
            bypassChecksToggle.isOn = false;
            OnBypassChecksToggle(false);
        }

        #endregion

        #region Privates
        
        /// <summary>
        /// The combo box shows display names, and the dictionary turns them back into ids. A name
        /// the dictionary does not know is ignored.
        /// </summary>
        private void OnStarMapSelected(string starMapName)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            if (string.IsNullOrEmpty(starMapName)) 
                return;
            
            // Convert from the display name to the ID
            if (!_starMapDisplayNameToIdDict.TryGetValue(starMapName, out string starMapId))
                return;

            Cue.CreateAndExecute("Hyperdrive.SetStarMap", new { id = starMapId }, assignedShip.Id);
        }

        /// <summary>
        /// Only asks for the change through a cue. currentLocationId is updated later, when
        /// StarMapCurrentLocationChangedSignal echoes the new value back.
        /// </summary>
        private void OnCurrentLocationSelected(string item)
        {
            if (_pauseUiNotificationCueExecution) 
                return;
            
            if (string.IsNullOrEmpty(item)) 
                return;

            foreach (var location in starMap.locations)
            {
                if (location.name != item) continue;
                Cue.CreateAndExecute("Hyperdrive.SetStarMapCurrentLocation", new { value = location.id }, assignedShip.Id);
                break;
            }
        }

        /// <summary>
        /// Changes local state only and sends no cue. If no location has this name, destinationId
        /// keeps its old value, but the jump UI is still re-evaluated.
        /// </summary>
        private void OnDestinationSelected(string item)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            if (string.IsNullOrEmpty(item)) 
                return;

            foreach (var location in starMap.locations)
            {
                if (location.name != item) continue;
                
                destinationId = location.id;
                break;
            }
            
            UpdateJumpUi();
        }

        /// <summary>
        /// Typed text may be either a location id or a location name. Example: with a location
        /// whose id is "a1" and name "Alpha", typing either "a1" or "Alpha" sets destinationId to
        /// "a1".
        /// </summary>
        private void OnDestinationEndEdit(string value)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            if (string.IsNullOrEmpty(value)) 
                return;

            foreach (var location in starMap.locations)
            {
                // If it's the ID or name, allow it
                if (value != location.id && value != location.name)
                    continue;

                // Raising the flag makes the OnDestinationSelected call triggered by
                // SelectItemIndex return early, so it does not run a second name lookup and UI
                // update.
                _pauseUiNotificationCueExecution = true;

                // determine what to replace it with...
                
                // the ID if no name occurred
                destinationId = location.id;

                // or if it can select the combo box, do that and assume the name
                var index = destinationComboBox.AvailableOptions.IndexOf(location.name);
                if (index >= 0)
                {
                    destinationComboBox.SelectItemIndex(index);
                }

                _pauseUiNotificationCueExecution = false;
                UpdateJumpUi();
                return;
            }

            // Text that matches no location is stored as it stands. With checks bypassed, the jump
            // button then stays hidden because UpdateJumpUi finds no location with that id.
            destinationId = value;
            UpdateJumpUi();
        }
        
        private void OnDurationChanged(float value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;

            Cue.CreateAndExecute("Hyperdrive.SetHyperjumpDuration", new { value = value }, assignedShip.Id);
        }
        
        private void OnTasksPerCrewChanged(float value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;
            
            // The slider gives a float, but the cue takes a whole number, so 2.6 is sent as 3.
            Cue.CreateAndExecute("Hyperdrive.SetTasksPerCrew", new { value = Mathf.RoundToInt(value) }, assignedShip.Id);
        }

        private void OnChargeChanged(float value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;

            Cue.CreateAndExecute("Hyperdrive.SetHyperdriveCharge", new { value = value }, assignedShip.Id);
        }

        private void OnChargeThresholdChanged(float value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;

            Cue.CreateAndExecute("Hyperdrive.SetHyperdriveChargeThreshold", new { value = value }, assignedShip.Id);
        }

        private void OnPreparedToggle(bool value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;
            
            Cue.CreateAndExecute("Hyperdrive.SetPreparedForHyperjump", new { value = value }, assignedShip.Id);
        }

        private void OnHyperdriveLabelEntry(string value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;

            Cue.CreateAndExecute("Hyperdrive.SetHyperdriveLabel", new { value = value }, assignedShip.Id);
        }

        private void OnHyperjumpLabelEntry(string value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;

            Cue.CreateAndExecute("Hyperdrive.SetHyperjumpLabel", new { value = value }, assignedShip.Id);
        }

        private void OnHyperjumpVideoIdEntry(string value)
        {
            if (_pauseUiNotificationCueExecution) 
                return;

            // Cached before the cue is sent so that OnJumpButton uses the new id right away.
            _hyperdriveVideoId = value;

            Cue.CreateAndExecute("Hyperdrive.SetHyperjumpVideoId", new { value = value }, assignedShip.Id);
        }

        /// <summary>
        /// Opens the file dialog in the Videos/Hyperspace folder of the content pack. The chosen
        /// path is then made relative to the Videos folder, because the video id is looked up using
        /// that relative form.
        /// </summary>
        private void OnVideoBrowseButton()
        {
            ExtensionFilter[] filter = 
                new[] { 
                    new ExtensionFilter("Video Files", GeneralConstants.VideoExtensions), 
                };
            string directory = System.IO.Path.Combine(ConfigManager.ContentPackPath, "Videos");
            string relativeDefaultDirectory = System.IO.Path.Combine(ConfigManager.ContentPackPath, "Videos", "Hyperspace");
            
            // Open a file panel with a video filter.
            StandaloneFileBrowser.OpenFilePanelAsync("Select Video", relativeDefaultDirectory, filter, false, 
                ProcessVideoPaths);
            
            return;
            
            // Runs when the asynchronous dialog returns. A cancelled dialog gives an empty array,
            // and only the first path is used.
            void ProcessVideoPaths(string[] inputPaths)
            {
                // If no path is selected, exit.
                if (inputPaths.Length == 0)
                    return;

                // Example: ".../Videos/Hyperspace/warp.mp4" loses the Videos root and becomes
                // "/Hyperspace/warp.mp4". Removing the leading slash below then gives
                // "Hyperspace/warp.mp4".
                var folderPath = inputPaths[0].NormalizePathSeparators().Replace(directory.NormalizePathSeparators(), "");

                // Force the separators to be forward slashes
                folderPath = folderPath.Replace("\\", "/");
                
                // if it starts with a forward slash, remove it
                if (folderPath.StartsWith("/"))
                {
                    folderPath = folderPath.Substring(1);
                }

                // send a signal to find the video id related to this file path
                Signals.Get<RequestVideoIdFromPathSignal>().Dispatch(folderPath, OnVideoIdReceived);
            }
        }

        /// <summary>
        /// Setting .text does not raise onEndEdit, so the entry handler is called by hand to cache
        /// the id and send the cue. When nothing is found, the field shows a message, but the empty
        /// id is what gets passed on.
        /// </summary>
        private void OnVideoIdReceived(string videoId)
        {
            hyperjumpVideoIdEntry.text = string.IsNullOrEmpty(videoId) 
                ? "Not found in Videos.json." 
                : videoId;

            OnHyperjumpVideoIdEntry(videoId);
        }
        
        private void OnBypassChecksToggle(bool value)
        {
            _bypassChecks = value;
            UpdateJumpUi();
        }

        /// <summary>
        /// Sends no parameters. The progress of the preparation comes back through
        /// HyperjumpPreparationChangedSignal.
        /// </summary>
        private void OnPrepareButton()
        {
            Cue.CreateAndExecute("Hyperdrive.TriggerPrepareForHyperjump", new {}, assignedShip.Id);
        }

        private void OnJumpButton()
        {
            // performValidationChecks is the inverse of the bypass toggle, so a bypassed jump asks
            // the receiver to skip its checks.
            Cue.CreateAndExecute("Hyperdrive.TriggerHyperjump", new { locationId = destinationId, hyperspaceVideoId = _hyperdriveVideoId, performValidationChecks = !_bypassChecks }, assignedShip.Id);
        }

        private void OnExitHyperspaceButton()
        {
            // Uses the same destinationId as the jump. NormalExit is sent as false.
            Cue.CreateAndExecute("Hyperdrive.ExitHyperspace", new { locationId = destinationId, NormalExit = false }, assignedShip.Id);
        }

        /// <summary>
        /// Caches the charge for the jump check but does not call UpdateJumpUi. Button visibility
        /// reflects the new charge at the next call from another handler.
        /// </summary>
        private void OnHyperdriveChargeChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;
            
            _pauseUiNotificationCueExecution = true;
            _hyperdriveCharge = value;
            chargeWidget.SetValueWithoutNotify(_hyperdriveCharge);
            _pauseUiNotificationCueExecution = false;
        }

        /// <summary>
        /// The cached threshold is used only by UpdateJumpUi, and the same timing as the charge
        /// applies here.
        /// </summary>
        private void OnHyperdriveChargeThresholdChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;
            
            _pauseUiNotificationCueExecution = true;
            _hyperdriveChargeThreshold = value;
            chargeThresholdWidget.SetValueWithoutNotify(value);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnHyperjumpDurationChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;

            _pauseUiNotificationCueExecution = true;
            durationWidget.SetValueWithoutNotify(value);
            _pauseUiNotificationCueExecution = false;
        }

        private void OnHyperjumpPreparationTasksPerCrewChanged(int targetObjectId, int value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;

            _pauseUiNotificationCueExecution = true;
            tasksPerCrewWidget.SetValueWithoutNotify(value);
            _pauseUiNotificationCueExecution = false;
        }

        /// <summary>
        /// An empty value means not jumping, so the plain panel is shown. Any other value is a
        /// location id, and its name is looked up for the label.
        /// </summary>
        private void OnJumpingToChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;
            if (string.IsNullOrEmpty(value))
            {
                notJumpingContainer.SetActive(true);
                jumpingContainer.SetActive(false);
                return;
            }
            notJumpingContainer.SetActive(false);
            jumpingContainer.SetActive(true);

            // Falls back to the raw id when the current map has no such location. Example: "x9"
            // with no match shows "Jumping to x9".
            var locationName = value;
            foreach (var location in starMap.locations)
            {
                if (location.id != value) 
                    continue;
                
                locationName = location.name;
                break;
            }
                
            jumpingToLabel.text = $"Jumping to {locationName}";
        }

        private void OnHyperdriveLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;

            _pauseUiNotificationCueExecution = true;
            hyperdriveLabelEntry.text = value;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnHyperjumpLabelChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;

            _pauseUiNotificationCueExecution = true;
            hyperjumpLabelEntry.text = value;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnHyperjumpVideoIdChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;

            _pauseUiNotificationCueExecution = true;
            _hyperdriveVideoId = value;
            hyperjumpVideoIdEntry.text = value;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnHyperjumpPreparationChanged(int targetObjectId, HyperjumpPreparation value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;

            // Cached before UpdateJumpUi runs below, because the prepared check there reads this
            // field.
            _hyperjumpPreparation = value;
            
            // only show the begin prep button when it hasn't begun preparation yet
            beginPrepButton.gameObject.SetActive(value.PreparationState == HyperjumpPreparationState.Unprepared);
            // The begin button, the in-progress indicator and the waiting indicator are each shown
            // for exactly one preparation state. Any other state hides all three.
            preparationInProgress.SetActive(value.PreparationState == HyperjumpPreparationState.ProcedureActive);
            waiting.SetActive(value.PreparationState == HyperjumpPreparationState.AwaitingAnotherSpecialProcedure);
            if (value.PreparationState == HyperjumpPreparationState.Prepared)
            {
                // Splits the remaining seconds into minutes and seconds. Example: 125 gives 2 and
                // 5, shown as "02:05". D2 only sets a minimum width, so 6000 shows as "100:00".
                int seconds = value.PreparedSecondsRemaining % 60;
                int minutes = value.PreparedSecondsRemaining / 60;
                string secondsStr = seconds.ToString("D2");
                string timeString = minutes.ToString("D2") + ":" + secondsStr;
                timeRemainingLabel.SetText(timeString);
                timeRemainingLabel.gameObject.SetActive(true);
            }
            else
            {
                timeRemainingLabel.gameObject.SetActive(false);
            }

            // Changing isOn raises onValueChanged. The flag stops OnPreparedToggle from sending
            // the received state back as a SetPreparedForHyperjump cue.
            _pauseUiNotificationCueExecution = true;
            preparedToggle.isOn = value.PreparationState == HyperjumpPreparationState.Prepared;
            _pauseUiNotificationCueExecution = false;
            UpdateJumpUi();
        }
        
        /// <summary>
        /// Despite its name, destinationIsName is true when destinationId equals some location's
        /// id. With bypass on, that match is the only condition for showing the button.
        /// </summary>
        private void UpdateJumpUi()
        {
            var destinationIsName = false;
            foreach (var location in starMap.locations)
            {
                if (location.id != destinationId) 
                    continue;

                destinationIsName = true;
                break;
            }
            if (_bypassChecks)
            {
                jumpButton.gameObject.SetActive(destinationIsName);
            }
            else
            {
                // Without bypass, all three conditions must hold. Example: with charge 80 and
                // threshold 100, the button stays hidden even when the ship is prepared and the
                // destination is a neighbour.
                var preparedForHyperjump = _hyperjumpPreparation.PreparationState == HyperjumpPreparationState.Prepared;
                var chargeSufficient = _hyperdriveCharge >= _hyperdriveChargeThreshold;
                var isNeighbor = false;
                // The neighbour lookup is skipped when either id is empty, which leaves isNeighbor
                // false and hides the button.
                if (!string.IsNullOrEmpty(destinationId) && !string.IsNullOrEmpty(currentLocationId))
                {
                    isNeighbor = starMap.GetNeighbors(currentLocationId).AsValueEnumerable().Any(neighbor => neighbor == destinationId);
                }
                var checksSufficient = preparedForHyperjump && chargeSufficient && isNeighbor;
                jumpButton.gameObject.SetActive(checksSufficient);
            }
        }

        /// <summary>
        /// Ignores empty JSON. If parsing fails, it logs the raw data and keeps the previous map,
        /// so the location lists stay as they were.
        /// </summary>
        private void OnStarMapJsonChanged(int targetObjectId, string newJson)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            if (string.IsNullOrEmpty(newJson))
                return;

            if (!JsonHelper.TryDeserializeObject(newJson, out StarMap sm))
            {
                Debug.LogError($"[FdStarMapHyperdriveUi] Failed to parse Star Map JSON.  Data: '{newJson}'.");
                return;
            }

            starMap = sm;
            // Initialize is called before any lookup or neighbour query runs against the new map.
            starMap.Initialize();
            currentStarMapId = starMap.id;
            RefreshLocationUi();
            // Uses the same display conversion as OnStarMapListChanged, so the shown text matches
            // a combo option and a dictionary key.
            starMapComboBox.SetValueWithoutNotify(currentStarMapId.InsertCamelCaseSpaces());
        }

        /// <summary>
        /// Both combo boxes receive the same list of names. The current location name is found by
        /// id, and because the loop has no break, a later duplicate id overrides an earlier one.
        /// </summary>
        private void RefreshLocationUi()
        {

            var locations = new List<string>();
            var currentLocationName = string.Empty;
            foreach (var location in starMap.locations)
            {
                locations.Add(location.name);
                if (location.id == currentLocationId)
                {
                    currentLocationName = location.name;
                }
            }
            currentLocationComboBox.SetAvailableOptions(locations);
            destinationComboBox.SetAvailableOptions(locations);
            // The flag keeps the programmatic selection from triggering OnCurrentLocationSelected,
            // which would otherwise send a SetStarMapCurrentLocation cue. When the current id has
            // no match, the label keeps its previous text.
            _pauseUiNotificationCueExecution = true;
            if (!string.IsNullOrEmpty(currentLocationName))
            {
                if (locations.IndexOf(currentLocationName) >= 0)
                {
                    currentLocationComboBox.SelectItemIndex(locations.IndexOf(currentLocationName));
                }
                currentLocationLabel.SetText(currentLocationName);
            }
            _pauseUiNotificationCueExecution = false;
        }

        /// <summary>
        /// The id is stored before the refresh so that RefreshLocationUi can find its name and
        /// UpdateJumpUi can use it for the neighbour check.
        /// </summary>
        private void OnCurrentLocationChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;

            currentLocationId = value;
            RefreshLocationUi();
            UpdateJumpUi();
        }

        private void OnStarMapListChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) 
                return;

            if (string.IsNullOrEmpty(value)) 
                return;

            // The value is a semicolon-separated list of star map ids, so "A;B" gives two entries.
            var starMapList = value.Split(';').AsValueEnumerable().ToList();

            // convert it to display names and store a way to look up the IDs from them
            var starMapDisplayList = new List<string>();
            foreach (var starMapId in starMapList)
            {
                var starMapDisplayName = starMapId.InsertCamelCaseSpaces();
                _starMapDisplayNameToIdDict[starMapDisplayName] = starMapId;
                starMapDisplayList.Add(starMapDisplayName);
            }
            
            // Replacing the options clears the visible choice. The current map is shown again
            // below, but only once its id is known from a parsed JSON.
            starMapComboBox.SetAvailableOptions(starMapDisplayList);

            if (string.IsNullOrEmpty(currentStarMapId)) 
                return;
            
            starMapComboBox.SetValueWithoutNotify(currentStarMapId.InsertCamelCaseSpaces());
        }
        #endregion
    }
}
