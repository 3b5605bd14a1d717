/*
 * Drives the special procedure panel for one ship. The user picks a title, sets tasks per crew and
 * an optional cue card, then starts, assists, completes or cancels the procedure by sending cues
 * for the assigned ship. Control center signals switch between the not-in-progress and in-progress
 * views and update the title and progress text. Crew login and station-controls signals fill a
 * per-crew dictionary. The count of usable crew in it decides whether the start button or a
 * no-crew note is shown. A cue card is picked through an asynchronous file dialog, and only its id
 * is kept.
 */
using System.Collections.Generic;
using System.IO;
using AYellowpaper.SerializedCollections;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using static VALVATOR.Ship.Alerts.ControlCenterState;
using EditorAttributes;
using SFB;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdSpecialProceduresUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        
        [SerializeField] private GameObject notInProgressContainer;
        
        [SerializeField] private GameObject inProgressContainer;
        [SerializeField] private GameObject noCrewNote;
        
        [SerializeField] private Button startButton;
        
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button assistButton;
        [SerializeField] private Button completeButton;
        
        [SerializeField] private AutoCompleteComboBoxModified comboBox;
        [SerializeField] private TMP_InputField titleInputField;
        
        [SerializeField] private TMP_InputField cueCardInputField;
        [SerializeField] private Button browseButton;
        
        [SerializeField] private TextMeshProUGUI progressIndicator;
        [SerializeField] private Slider tasksPerCrewSlider;

        [SerializeField] private TextMeshProUGUI specialProcedureTitle;
        
        [Space(10)]
        [SerializeField, ReadOnly] private List<string> cannedProcedures = new();
        
        [Space(10)]
        [SerializeField, ReadOnly] private SerializedDictionary<string, FdCrewData> crewDataDict = new();
        
        /// <summary>
        /// The file dialog filter, so only json files are offered as cue cards.
        /// </summary>
        private readonly string[] _cueCardExtensions = { "json" };
        
        /// <summary>
        /// Every listener added here is removed in OnDestroy, and the two lists must be kept in
        /// step.
        /// </summary>
        private void Awake()
        {
            startButton.onClick.AddListener(OnStartButton);
            cancelButton.onClick.AddListener(OnCancelButton);
            assistButton.onClick.AddListener(OnAssistButton);
            completeButton.onClick.AddListener(OnCompleteButton);
            browseButton.onClick.AddListener(OnBrowseButton);
            
            comboBox.OnItemSelected.AddListener(OnItemSelected);
            
            deVoid.Utils.Signals.Get<ControlCenterSpecialProcedureChangedSignal>().AddListener(OnSpecialProcedureChanged);
            deVoid.Utils.Signals.Get<ControlCenterProgressChangedSignal>().AddListener(OnProgressChanged);
            
            deVoid.Utils.Signals.Get<CrewStationLoginChangedSignal>().AddListener(OnCrewStationLoggedInChanged);
            deVoid.Utils.Signals.Get<CrewStationNoControlsChangedSignal>().AddListener(OnCrewStationNoControlsChanged);
        }

        private void OnDestroy()
        {
            startButton.onClick.RemoveListener(OnStartButton);
            cancelButton.onClick.RemoveListener(OnCancelButton);
            assistButton.onClick.RemoveListener(OnAssistButton);
            completeButton.onClick.RemoveListener(OnCompleteButton);
            browseButton.onClick.RemoveListener(OnBrowseButton);
            
            comboBox.OnItemSelected.RemoveListener(OnItemSelected);
            
            deVoid.Utils.Signals.Get<ControlCenterSpecialProcedureChangedSignal>().RemoveListener(OnSpecialProcedureChanged);
            deVoid.Utils.Signals.Get<ControlCenterProgressChangedSignal>().RemoveListener(OnProgressChanged);
            
            deVoid.Utils.Signals.Get<CrewStationLoginChangedSignal>().RemoveListener(OnCrewStationLoggedInChanged);
            deVoid.Utils.Signals.Get<CrewStationNoControlsChangedSignal>().RemoveListener(OnCrewStationNoControlsChanged);
        }

        private void Start()
        {
            // When no ship config is selected, the null-conditional yields null and the combo box
            // gets an empty list.
            cannedProcedures = ShipConfigManager.Instance.GetSelectedShipConfig()?.status.specialProcedureDropdownMenuOptions ?? new List<string>();
            
            comboBox.SetAvailableOptions(cannedProcedures);
            
            // Sets the first start-button state from whatever crew data has arrived so far.
            UpdateStartButton();
        }

        private void OnItemSelected(string item)
        {
            UpdateStartButton();
        }

        private void OnSpecialProcedureChanged(int targetObjectId, string value)
        {
            if (assignedShip.Id != targetObjectId) return;

            // A null or empty value means no procedure is running. Any other value is its title.
            bool isInProgress = !string.IsNullOrEmpty(value);
            
            notInProgressContainer.SetActive(!isInProgress);
            inProgressContainer.SetActive(isInProgress);

            // Title fields are only written while a procedure runs, so ending one leaves the last
            // title in place.
            if (!isInProgress) return;
            
            specialProcedureTitle.text = value;
            // Written without notify, so the field's own change events do not fire for a value
            // that came from the ship.
            titleInputField.SetTextWithoutNotify(value);
        }

        private void OnProgressChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId) return;

            // The value is scaled by 100 and rounded by the 0 format. For example, 0.456 gives
            // 45.6 and shows Progress: 46%.
            progressIndicator.SetText(string.Format("Progress: {0:0}%", value * 100f));
        }

        private void OnCompleteButton()
        {
            Cue.CreateAndExecute("ControlCenter.CompleteSpecialProcedure", new EmptyCue(), assignedShip.Id);
        }

        private void OnAssistButton()
        {
            Cue.CreateAndExecute("ControlCenter.AssistSpecialProcedure", new EmptyCue(), assignedShip.Id);
        }

        private void OnCancelButton()
        {
            Cue.CreateAndExecute("ControlCenter.CancelSpecialProcedure", new EmptyCue(), assignedShip.Id);
        }

        private void OnStartButton()
        {
            // The int cast truncates the slider value, so 2.7 becomes 2. The title is read from
            // the input field, not directly from the combo box.
            Cue.CreateAndExecute("ControlCenter.StartSpecialProcedure", new StartSpecialProcedureCue(titleInputField.text, (int)tasksPerCrewSlider.value, cueCardInputField.text), assignedShip.Id);
            // The cue card is cleared after each start, so the next procedure has none unless one
            // is browsed again.
            cueCardInputField.text = string.Empty;
        }

        private void OnBrowseButton()
        {
            ExtensionFilter[] extensionFilter =
            {
                new("Cue Card", _cueCardExtensions)
            };
            
            // The dialog opens in the content pack's Scripting/CueCards folder.
            string path = Path.Combine(ConfigManager.ContentPackPath, "Scripting", "CueCards");
            
            // Multiselect is off. The call returns at once, and ProcessCueCardPaths runs later
            // with the chosen paths.
            StandaloneFileBrowser.OpenFilePanelAsync("Select Cue Card", path, extensionFilter, false, ProcessCueCardPaths);
        }

        private void ProcessCueCardPaths(string[] inputPaths)
        {
            // An empty array means the dialog closed with no file, and the field is left as it
            // was.
            if (inputPaths.Length == 0)
                return;

            string cueCardFilePath = inputPaths[0];
            
            // A read or parse failure is logged and leaves the field unchanged.
            if (!FileUtilities.TryReadFromFile(cueCardFilePath, out string cueCardData))
            {
                Debug.LogError($"[FdSpecialProceduresUi] Failed to read Cue Card data from file: {cueCardFilePath}.");
                return;
            }

            if (!JsonHelper.TryDeserializeObject<MultipurposeStringIdCue>(cueCardData, out var cueCard))
            {
                Debug.LogError($"[FdSpecialProceduresUi] Failed to parse Cue Card data from file: {cueCardFilePath}.");
                return;
            }
            
            // Only the cue card's id is kept, and OnStartButton passes this text on in the start
            // cue.
            cueCardInputField.SetTextWithoutNotify(cueCard.id);
        }

        private void UpdateStartButton()
        {
            int loggedInCrewCount = GetLoggedInCrewCount();
            // Start is shown only when there is at least one usable crew member and the combo box
            // text is not empty. This is re-checked in Start, on combo selection and after each
            // crew signal.
            startButton.gameObject.SetActive(loggedInCrewCount > 0 && !string.IsNullOrEmpty(comboBox.Text));
            noCrewNote.SetActive(loggedInCrewCount == 0);
        }
        
        private void OnCrewStationLoggedInChanged(int targetObjectId, string crewName, bool value)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            // A crew name not yet in the dictionary gets a new entry with only this flag set,
            // leaving noStationControls at its default.
            if(crewDataDict.TryGetValue(crewName, out FdCrewData crewData))
                crewData.isLoggedIn = value;
            else
            {
                FdCrewData newCrewData = new() { crewName = crewName, isLoggedIn = value };
                crewDataDict.Add(crewName, newCrewData);
            }
            
            UpdateStartButton();
        }
        
        private void OnCrewStationNoControlsChanged(int targetObjectId, string crewName, bool value)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            if(crewDataDict.TryGetValue(crewName, out FdCrewData crewData))
                crewData.noStationControls = value;
            else
            {
                // Same pattern as the login handler, with isLoggedIn left at its default for a new
                // name.
                FdCrewData newCrewData = new() { crewName = crewName, noStationControls = value };
                crewDataDict.Add(crewName, newCrewData);
            }
            
            UpdateStartButton();
        }
        
        private int GetLoggedInCrewCount()
        {
            int count = 0;
            
            // Counts crew who are logged in and still have station controls. For example, A logged
            // in, B logged in without controls and C logged out give 1.
            foreach (FdCrewData crewData in crewDataDict.Values)
                if (crewData is { isLoggedIn: true, noStationControls: false })
                    count++;
            
            return count;
        }
    }
}
