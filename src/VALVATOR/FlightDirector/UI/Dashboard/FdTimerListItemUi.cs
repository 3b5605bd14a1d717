/*
 * Shows one timer row with its id, an m:ss countdown, play and pause toggles and a delete button,
 * and turns clicks on those controls into script cues for the assigned ship. Populate fills the
 * row from timer data and shows it, and Hide clears the id and deactivates it. A guard flag stops
 * Populate's own toggle changes from sending cues back.
 */
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdTimerListItemUi : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private TextMeshProUGUI timeRemaining;
        [SerializeField] private Toggle playToggle;
        [SerializeField] private Toggle pauseToggle;
        [SerializeField] private Button deleteButton;
        
        private string _id;
        private int _assignedShipId;
        /// <summary>
        /// Set only while Populate runs, so toggle callbacks fired by its own isOn writes return
        /// early instead of echoing the state back as a new cue.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        
        private void Awake()
        {
            playToggle.onValueChanged.AddListener(OnPlayToggle);
            pauseToggle.onValueChanged.AddListener(OnPauseToggle);
            deleteButton.onClick.AddListener(OnDeleteButton);
        }
        
        private void OnDestroy()
        {
            playToggle.onValueChanged.RemoveListener(OnPlayToggle);
            pauseToggle.onValueChanged.RemoveListener(OnPauseToggle);
            deleteButton.onClick.RemoveListener(OnDeleteButton);
        }
        
        public void Populate(int assignedShipId, string id, int secondsRemaining, bool running)
        {
            _pauseUiNotificationCueExecution = true;
            
            _assignedShipId = assignedShipId;
            _id = id;
            label.text = _id + ":";
            // Integer split, e.g. 125 seconds gives minutes 2 and remainder 5, shown as 2:05; D1
            // does not cap minutes, so 3600 seconds shows as 60:00.
            var minutes = secondsRemaining / 60;
            secondsRemaining %= 60;
            timeRemaining.text = $"{minutes:D1}:{secondsRemaining:D2}";
            if (running)
            {
                playToggle.isOn = true;
            }
            else
            {
                pauseToggle.isOn = true;
            }
            
            gameObject.SetActive(true);
            
            _pauseUiNotificationCueExecution = false;
        }
        
        public void Hide()
        {
            _id = null;
            gameObject.SetActive(false);
        }
        
        private void OnPlayToggle(bool value)
        {
            if (_pauseUiNotificationCueExecution)
            {
                return;
            }
            // The off event is ignored, so only the toggle that switches on sends a cue.
            if (!value)
            {
                return;
            }
            Cue.CreateAndExecute("Scripts.SetTimerRunning", new { id = _id, value = true }, _assignedShipId);
        }
        
        private void OnPauseToggle(bool value)
        {
            if (_pauseUiNotificationCueExecution)
            {
                return;
            }
            // As with play, only switching this toggle on sends a cue, here with value false.
            if (!value)
            {
                return;
            }
            Cue.CreateAndExecute("Scripts.SetTimerRunning", new { id = _id, value = false }, _assignedShipId);
        }
        
        private void OnDeleteButton()
        {
            Cue.CreateAndExecute("Scripts.RemoveTimer", new { id = _id }, _assignedShipId);
        }
    }
}
