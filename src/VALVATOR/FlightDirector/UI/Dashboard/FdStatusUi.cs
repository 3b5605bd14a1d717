/*
 * Loads status texts from the selected ship config into a combo box and turns a picked or typed
 * status into an "Alerts.SetStatusText" cue for the assigned ship. StatusTextChangedSignal works
 * the other way, copying a status change for that ship back into the combo box display.
 */
using System.Collections.Generic;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdStatusUi : MonoBehaviour
    {
        /// <summary>
        /// Read-only in the Inspector; it is filled in Start and handed to the combo box as its
        /// options.
        /// </summary>
        [Space(10)] [ReadOnly] [SerializeField]
        private List<string> statusMessages = new();

        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private AutoCompleteComboBoxModified comboBox;
        [SerializeField] private TMP_InputField inputField;

        private string _selectedStatus;

        private void Awake()
        {
            comboBox.OnItemSelected.AddListener(OnItemSelected);
            inputField.onEndEdit.AddListener(OnEndEdit);

            Signals.Get<StatusTextChangedSignal>().AddListener(OnStatusChanged);
        }

        private void OnDestroy()
        {
            comboBox.OnItemSelected.RemoveListener(OnItemSelected);
            inputField.onEndEdit.RemoveListener(OnEndEdit);

            Signals.Get<StatusTextChangedSignal>().RemoveListener(OnStatusChanged);
        }

        private void Start()
        {
            // With no selected ship config, or no option list in it, this falls back to an empty
            // list, so the combo box gets no options instead of null.
            statusMessages = ShipConfigManager.Instance.GetSelectedShipConfig()?.status.statusDropdownMenuOptions ??
                             new List<string>();

            comboBox.SetAvailableOptions(statusMessages);
        }

        private void OnEndEdit(string value)
        {
            // Finishing an edit in the text field takes the same path as picking an item, so typed
            // text is sent as the status too.
            OnItemSelected(value);
        }

        private void OnItemSelected(string item)
        {
            // A blank or cleared entry sends no cue and leaves _selectedStatus as it was.
            if (string.IsNullOrEmpty(item)) return;

            _selectedStatus = item;

            Cue.CreateAndExecute("Alerts.SetStatusText", new MultipurposeStringValueCue { value = _selectedStatus }, assignedShip.Id);
        }

        private void OnStatusChanged(int objectId, string value)
        {
            if (assignedShip.Id != objectId) return;
            // Only the display changes here: OnItemSelected is not called, so no cue is created
            // for the incoming text.
            comboBox.SetValueWithoutNotify(value);
        }
    }
}
