/*
 * Turns save and load input into stage cues for the assigned ship. Saving shows a name field and
 * sends Stage.SaveSnapshot with the trimmed name. Loading shows a name field plus option toggles
 * and sends Stage.LoadSnapshot with the name and a LoadSnapshotOptions built from the toggles. A
 * separate button sends Stage.LoadLastAutosave. The confirm-load button is visible only while the
 * load field has text, and that visibility also gates Enter in the load field. Pressing Enter in
 * either field hides its panel before sending.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Scripting;
using deVoid.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Template.Scripts.UI;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSaveLoadUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;

        [Header("Saving")]
        [SerializeField] private Button saveSnapshotButton;
        [SerializeField] private TMP_InputField saveInputField;
        [SerializeField] private Button confirmSaveButton;
        [SerializeField] private ShowAndHideEffect saveSnapshotPanel;

        [Header("Loading")]
        [SerializeField] private Button loadSnapshotButton;
        [SerializeField] private TMP_InputField loadInputField;
        [SerializeField] private Button confirmLoadButton;
        [SerializeField] private ShowAndHideEffect loadSnapshotPanel;
        [SerializeField] private Button loadLastAutosaveButton;
        
        [Header("Load Options")]
        [SerializeField] private Toggle playerShipToggle;
        [SerializeField] private Toggle charactersToggle;
        [SerializeField] private Toggle environmentToggle;
        [SerializeField] private Toggle musicToggle;
        [SerializeField] private Toggle videoToggle;
        [SerializeField] private Toggle missionToggle;
        [SerializeField] private Toggle miscToggle;
        
        private void Awake()
        {
            saveSnapshotButton.onClick.AddListener(OnSaveSnapshotButton);
            saveInputField.onSubmit.AddListener(OnSaveInputFieldSubmit);
            confirmSaveButton.onClick.AddListener(OnConfirmSaveButton);
            loadSnapshotButton.onClick.AddListener(OnLoadSnapshotButton);
            loadInputField.onSubmit.AddListener(OnLoadInputFieldSubmit);
            loadInputField.onValueChanged.AddListener(OnLoadInputFieldValueChanged);
            confirmLoadButton.onClick.AddListener(OnConfirmLoadButton);
            loadLastAutosaveButton.onClick.AddListener(OnLoadLastAutosaveButton);
        }

        private void OnDestroy()
        {
            saveSnapshotButton.onClick.RemoveListener(OnSaveSnapshotButton);
            saveInputField.onSubmit.RemoveListener(OnSaveInputFieldSubmit);
            confirmSaveButton.onClick.RemoveListener(OnConfirmSaveButton);
            loadSnapshotButton.onClick.RemoveListener(OnLoadSnapshotButton);
            loadInputField.onSubmit.RemoveListener(OnLoadInputFieldSubmit);
            loadInputField.onValueChanged.RemoveListener(OnLoadInputFieldValueChanged);
            confirmLoadButton.onClick.RemoveListener(OnConfirmLoadButton);
            loadLastAutosaveButton.onClick.RemoveListener(OnLoadLastAutosaveButton);
        }

        private void Start()
        {
            // The save panel starts hidden. Confirm-load stays hidden until the load panel opens
            // or the field's text changes.
            saveSnapshotPanel.Hide(true);
            confirmLoadButton.gameObject.SetActive(false);
        }

        private void OnSaveSnapshotButton()
        {
            saveSnapshotPanel.Show();
            // The name field is cleared each time the panel opens, so an earlier name is not sent
            // again.
            saveInputField.text = "";
            // Focus moves into the field so the user can type and press Enter straight away.
            saveInputField.ActivateInputField();
        }

        private void OnSaveInputFieldSubmit(string value)
        {
            // The submitted value is ignored, because OnConfirmSaveButton reads
            // saveInputField.text itself.
            saveSnapshotPanel.Hide();
            OnConfirmSaveButton();
        }

        private void OnLoadSnapshotButton()
        {
            loadSnapshotPanel.Show();
            loadInputField.ActivateInputField();
            // This is re-checked on open because the load field is not cleared and may keep text
            // from last time.
            confirmLoadButton.gameObject.SetActive(loadInputField.text.Length > 0);
        }

        private void OnLoadInputFieldSubmit(string value)
        {
            // The confirm button's active state serves as the non-empty check. Enter on an empty
            // field neither hides the panel nor sends the cue.
            if (!confirmLoadButton.gameObject.activeSelf) return;
            
            loadSnapshotPanel.Hide();
            OnConfirmLoadButton();
        }
        
        private void OnLoadInputFieldValueChanged(string value)
        {
            // For example, typing "a" shows the button, and deleting back to "" hides it again.
            confirmLoadButton.gameObject.SetActive(!string.IsNullOrEmpty(value)); 
        }

        private void OnLoadLastAutosaveButton()
        {
            Cue.CreateAndExecute("Stage.LoadLastAutosave",new {},assignedShip.Id);
        }

        private void OnConfirmSaveButton()
        {
            // The name is trimmed before sending, so " alpha " is sent as "alpha".
            Cue.CreateAndExecute("Stage.SaveSnapshot", new
            {
                name = saveInputField.text.Trim()
            }, assignedShip.Id);
        }

        private void OnConfirmLoadButton()
        {
            // Each toggle's current isOn state maps to one options flag when the cue is sent.
            var options = new LoadSnapshotOptions
            {
                playerShip = playerShipToggle.isOn,
                characters = charactersToggle.isOn,
                environment = environmentToggle.isOn,
                music = musicToggle.isOn,
                misc = miscToggle.isOn,
                video = videoToggle.isOn,
                mission = missionToggle.isOn
            };
            // The name and the options travel together as one anonymous data object.
            Cue.CreateAndExecute("Stage.LoadSnapshot", new
            {
                name = loadInputField.text.Trim(),
                options = options
            }, assignedShip.Id);
        }
    }
}
