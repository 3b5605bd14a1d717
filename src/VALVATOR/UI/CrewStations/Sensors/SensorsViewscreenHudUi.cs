/*
 * Links the sensors selection and a viewscreen-highlight switch to script cues, and keeps that
 * switch in step with highlight-change signals. A character selection sends the selected Id, or -1
 * when nothing is selected, as the ship's current sensors target. Flipping the switch sends a
 * highlight cue for the assigned ship. A signal received while that cue runs is ignored, so it
 * cannot write the state back into the switch. Init shows or hides the switch according to the
 * settings.
 */
using deVoid.Utils;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship.Shared;
using UnityEngine;
using Cue = VALVATOR.Scripting.Cue;

namespace VALVATOR.UI.CrewStations.Sensors
{
    public class SensorsViewscreenHudUi : MonoBehaviour, IOperationsSensorsModuleSettingsConsumer
    {
        [SerializeField] private SensorsBase sensorsBase;

        [SerializeField] private FlipSwitch targetOnViewscreenSwitch;

        private OperationsSensorsModuleSettings _settings = new OperationsSensorsModuleSettings();
        
        /// <summary>
        /// Holds the last highlight value received from a signal, which is then applied to the
        /// switch.
        /// </summary>
        private bool _highlightTargetOnViewscreen;

        /// <summary>
        /// Is true only while this switch's own highlight cue is executing.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        
        
        private void Awake()
        {
            sensorsBase.OnCharacterSelectedEvent += OnCharacterSelected;
            
            targetOnViewscreenSwitch.OnSwitched += OnHighlightTargetSwitch;
            
            Signals.Get<HighlightSensorsTargetOnViewscreenChangedSignal>().AddListener(OnHighlightTargetChangedSignal);
        }

        private void OnDestroy()
        {
            sensorsBase.OnCharacterSelectedEvent -= OnCharacterSelected;
            
            targetOnViewscreenSwitch.OnSwitched -= OnHighlightTargetSwitch;
            
            Signals.Get<HighlightSensorsTargetOnViewscreenChangedSignal>().RemoveListener(OnHighlightTargetChangedSignal);
        }
        
        public void Init(OperationsSensorsModuleSettings settings)
        {
            _settings = settings ?? new OperationsSensorsModuleSettings();
            _settings.Validate();
            
            // Hides the switch entirely when the settings do not allow highlighting the target on
            // the viewscreen.
            targetOnViewscreenSwitch.gameObject.SetActive(_settings.allowHighlightTargetOnViewscreen);
        }

        private void OnCharacterSelected(SpawnedObject spawnedObject)
        {
            // -1 stands for no target, so clearing the selection also clears the ship's current
            // target.
            int selectedObjectId = spawnedObject != null ? spawnedObject.Id : -1;
            
            Cue.CreateAndExecute("Sensors.SetCurrentTargetId", 
                new { Value = selectedObjectId }, 
                sensorsBase.AssignedShip.Id);
        }
        
        private void OnHighlightTargetSwitch(bool isOn)
        {
            // Sets the guard before the cue runs and clears it right after, so any highlight
            // signal raised during the call is skipped instead of being applied back to the
            // switch.
            _pauseUiNotificationCueExecution = true;
            
            Cue.CreateAndExecute(
                "Sensors.HighlightSensorTargetOnViewscreen", 
                new { Value = isOn }, 
                sensorsBase.AssignedShip.Id);
            
            _pauseUiNotificationCueExecution = false;
        }

        private void OnHighlightTargetChangedSignal(int targetObjectId, bool newValue)
        {
            // Skips signals that arrive while this switch's own cue is executing; signals from any
            // other source update the switch state.
            if (_pauseUiNotificationCueExecution) return;
            
            _highlightTargetOnViewscreen = newValue;
            targetOnViewscreenSwitch.SetState(_highlightTargetOnViewscreen, true);
        }
    }
}
