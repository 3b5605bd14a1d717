/*
 * Lets the flight director post an event of a chosen type and switch two event HUD displays for
 * the assigned ship, with each action sent as a cue. The combo box shows the values of the types
 * dictionary, while the cue carries the matching key. Each toggle change sends a cue, and incoming
 * signals for this ship set the toggles back; a pause flag stops those signal-driven updates from
 * sending the cue again. The submit button is shown only while the event text is non-empty.
 */
#nullable enable

using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ZLinq;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdEventHudUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private AutoCompleteComboBoxModified typeComboBox;
        [SerializeField] private TMP_InputField eventInputField;
        [SerializeField] private Button submitButton;
        [SerializeField] private Toggle displayOnViewscreenToggle;
        [SerializeField] private Toggle displayOnFdSensorsToggle;
        
        [Space(10)]
        [SerializeField] private SerializedDictionary<string, string> types = new();

        /// <summary>
        /// True only while a signal handler sets a toggle, so the toggle's own onValueChanged
        /// handler returns without issuing a cue.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        /// <summary>
        /// Last values received from the signals, mirrored into the toggles.
        /// </summary>
        private bool _showHudOnViewscreen;
        private bool _showHudOnFdSensors;

        private void Awake()
        {
            // Add listeners
            Signals.Get<ShowEventHudOnViewscreenChangedSignal>().AddListener(OnShowHudOnViewscreenChanged);
            Signals.Get<ShowEventHudOnFdSensorsChangedSignal>().AddListener(OnShowHudOnFdSensorsChanged);
            eventInputField.onValueChanged.AddListener(OnTextChanged);
            displayOnViewscreenToggle.onValueChanged.AddListener(OnDisplayOnViewscreenToggle);
            displayOnFdSensorsToggle.onValueChanged.AddListener(OnDisplayOnFdSensorsToggle);
            submitButton.onClick.AddListener(OnSubmitButton);

            // Prepare the type combo box
            List<string> availableOptions = types.Values.AsValueEnumerable().ToList();
            typeComboBox.SetAvailableOptions(availableOptions);
            
            // Select the first entry, if it exists
            if (availableOptions.Count > 0)
            {
                typeComboBox.SelectItemIndex(0);
            }
            
            // Reset the text input & deactivate the submit button (by default)
            eventInputField.text = string.Empty;
            // Stays hidden until OnTextChanged sees non-empty text.
            submitButton.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            Signals.Get<ShowEventHudOnViewscreenChangedSignal>().RemoveListener(OnShowHudOnViewscreenChanged);
            Signals.Get<ShowEventHudOnFdSensorsChangedSignal>().RemoveListener(OnShowHudOnFdSensorsChanged);
            eventInputField.onValueChanged.RemoveListener(OnTextChanged);
            displayOnViewscreenToggle.onValueChanged.RemoveListener(OnDisplayOnViewscreenToggle);
            displayOnFdSensorsToggle.onValueChanged.RemoveListener(OnDisplayOnFdSensorsToggle);
            submitButton.onClick.RemoveListener(OnSubmitButton);
        }

        private void OnSubmitButton()
        {
            // Nothing is sent for empty text, which matches the button being hidden in that case.
            if (string.IsNullOrEmpty(eventInputField.text))
            {
                return;
            }
            
            // Falls back to "Info" when the combo box text matches no label. Example: with types
            // {"Warn": "Warning"}, the text "Warning" sends type "Warn", while typed text "Other"
            // sends "Info".
            string type = "Info";
            foreach ((string key, string value) in types)
            {
                if (typeComboBox.Text == value)
                {
                    type = key;
                    break;
                }
            }

            // The anonymous object's property names, type and value, become the cue's parameters.
            Cue.CreateAndExecute("Alerts.RegisterEvent", new
            {
                type,
                value = eventInputField.text
            }, assignedShip.Id);
        }

        private void OnShowHudOnViewscreenChanged(int targetObjectId, bool newValue)
        {
            // The signals carry an object Id, so changes for other ships are ignored.
            if (targetObjectId != assignedShip.Id) return;
            // Setting isOn raises onValueChanged synchronously, which would call
            // OnDisplayOnViewscreenToggle and send the received state back as a new cue; the flag
            // suppresses that.
            _pauseUiNotificationCueExecution = true;
            _showHudOnViewscreen = newValue;
            displayOnViewscreenToggle.isOn = _showHudOnViewscreen;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnShowHudOnFdSensorsChanged(int targetObjectId, bool newValue)
        {
            if (targetObjectId != assignedShip.Id) return;
            // Same guard as the viewscreen handler, so the sensors toggle does not echo the signal
            // back as a cue.
            _pauseUiNotificationCueExecution = true;
            _showHudOnFdSensors = newValue;
            displayOnFdSensorsToggle.isOn = _showHudOnFdSensors;
            _pauseUiNotificationCueExecution = false;
        }

        private void OnDisplayOnViewscreenToggle(bool isOn)
        {
            // Returns when the change came from a signal rather than from the user.
            if (_pauseUiNotificationCueExecution) return;
            
            Cue.CreateAndExecute("Alerts.ShowEventHudOnViewscreen", new
            {
                value = isOn
            }, assignedShip.Id);
        }

        private void OnDisplayOnFdSensorsToggle(bool isOn)
        {
            if (_pauseUiNotificationCueExecution) return;
            
            Cue.CreateAndExecute("Alerts.ShowEventHudOnFdSensors", new
            {
                value = isOn
            }, assignedShip.Id);
        }

        private void OnTextChanged(string value)
        {
            submitButton.gameObject.SetActive(!string.IsNullOrEmpty(value));
        }
    }
}
