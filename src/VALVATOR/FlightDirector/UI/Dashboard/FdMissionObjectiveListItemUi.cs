/*
 * Displays one mission objective as a row with its id and three status toggles, and turns user
 * clicks into mission cues for the ship assigned to the owning FdMissionUi. FdMissionUi calls Show
 * with each objective and Hide for unused rows; Show writes the toggles under
 * _pauseUiNotificationCueExecution so reflecting the current status never sends a cue. Only a
 * toggle switched on by the user sends Mission.UpdateObjectiveStatus, and the delete button sends
 * Mission.RemoveObjective for the stored id.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Mission;
using VALVATOR.Scripting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdMissionObjectiveListItemUi : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private Toggle pendingToggle;
        [SerializeField] private Toggle completedToggle;
        [SerializeField] private Toggle failedToggle;
        [SerializeField] private Button deleteButton;

        /// <summary>
        /// True while Show writes the toggles, so their change events are not sent back as cues.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        /// <summary>
        /// Hidden rows ignore toggle events.
        /// </summary>
        private bool _shown;
        private string _id;
        /// <summary>
        /// Set by Show; the cues read the ship id from it, so Show must run before the delete
        /// button is used.
        /// </summary>
        private FdMissionUi _missionUi;

        private void Awake()
        {
            // Listeners are attached once for the row's lifetime rather than per Show, so reused
            // rows don't stack handlers.
            pendingToggle.onValueChanged.AddListener(OnPendingToggle);
            completedToggle.onValueChanged.AddListener(OnCompletedToggle);
            failedToggle.onValueChanged.AddListener(OnFailedToggle);
            deleteButton.onClick.AddListener(OnDeleteButton);
        }

        private void OnDestroy()
        {
            pendingToggle.onValueChanged.RemoveListener(OnPendingToggle);
            completedToggle.onValueChanged.RemoveListener(OnCompletedToggle);
            failedToggle.onValueChanged.RemoveListener(OnFailedToggle);
            deleteButton.onClick.RemoveListener(OnDeleteButton);
        }

        internal void Show(MissionObjective objective, FdMissionUi missionUi)
        {
            _id = objective.id;
            _missionUi = missionUi;
            label.SetText(_id);

            _pauseUiNotificationCueExecution = true;
            pendingToggle.isOn = objective.status == MissionObjectiveStatus.Pending;
            completedToggle.isOn = objective.status == MissionObjectiveStatus.Complete;
            failedToggle.isOn = objective.status == MissionObjectiveStatus.Failed;
            _shown = true;
            _pauseUiNotificationCueExecution = false;
            gameObject.SetActive(true);
        }

        internal void Hide()
        {
            _shown = false;
            gameObject.SetActive(false);
        }

        private void OnPendingToggle(bool value)
        {
            if (!_shown)
                return;

            if (_pauseUiNotificationCueExecution)
                return;

            // Only the toggle being switched on sends a cue; another toggle switching off sends
            // nothing.
            if (!value)
                return;

            SetStatus(MissionObjectiveStatus.Pending);
        }

        private void OnCompletedToggle(bool value)
        {
            if (!_shown)
                return;

            if (_pauseUiNotificationCueExecution)
                return;

            if (!value)
                return;

            SetStatus(MissionObjectiveStatus.Complete);
        }

        private void OnFailedToggle(bool value)
        {
            if (!_shown)
                return;
            
            if (_pauseUiNotificationCueExecution)
                return;

            if (!value)
                return;

            SetStatus(MissionObjectiveStatus.Failed);
        }

        private void SetStatus(MissionObjectiveStatus value)
        {
            // The status goes as the enum member name, for example "Complete".
            Cue.CreateAndExecute("Mission.UpdateObjectiveStatus",
                new { id = _id, status = value.ToString() },
                _missionUi.AssignedShip.Id
            );
        }

        private void OnDeleteButton()
        {
            Cue.CreateAndExecute("Mission.RemoveObjective",
                new { id = _id },
                _missionUi.AssignedShip.Id
            );
        }
    }
}
