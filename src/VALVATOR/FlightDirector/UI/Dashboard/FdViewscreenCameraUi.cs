/*
 * Keeps a pair of first-person and third-person toggles in step with the assigned ship's
 * viewscreen camera position and sends a cue when the director switches it. Incoming position
 * signals set the matching toggle under a guard flag, so that change is not sent back as a new
 * cue. User changes send the enum member's name as the cue value.
 */
using VALVATOR.CoreTypes;
using UnityEngine;
using UnityEngine.UI;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdViewscreenCameraUi : MonoBehaviour
    {
        [SerializeField] private CoreTypes.AssignedShip assignedShip;
        [SerializeField] private Toggle firstPersonToggle;
        [SerializeField] private Toggle thirdPersonToggle;
        
        /// <summary>
        /// True only while a signal is being applied to the toggles, so their change callbacks skip
        /// sending cues.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        
        private void Awake()
        {
            firstPersonToggle.onValueChanged.AddListener(OnFirstPersonToggleChanged);
            thirdPersonToggle.onValueChanged.AddListener(OnThirdPersonToggleChanged);
            
            Signals.Get<ViewscreenCameraPositionChangedSignal>().AddListener(OnViewscreenCameraPositionChanged);
        }
        
        private void OnDestroy()
        {
            firstPersonToggle.onValueChanged.RemoveListener(OnFirstPersonToggleChanged);
            thirdPersonToggle.onValueChanged.RemoveListener(OnThirdPersonToggleChanged);
            
            Signals.Get<ViewscreenCameraPositionChangedSignal>().RemoveListener(OnViewscreenCameraPositionChanged);
        }
        
        private void OnViewscreenCameraPositionChanged(int targetObjectId, ViewscreenCameraPosition newValue)
        {
            if (assignedShip.Id != targetObjectId)
            {
                return;
            }
            
            _pauseUiNotificationCueExecution = true;
            // Any value other than ThirdPerson is shown as first person.
            if (newValue == ViewscreenCameraPosition.ThirdPerson)
            {
                thirdPersonToggle.isOn = true;
            }
            else
            {
                firstPersonToggle.isOn = true;
            }
            _pauseUiNotificationCueExecution = false;
        }
        
        private void OnFirstPersonToggleChanged(bool isOn)
        {
            if(_pauseUiNotificationCueExecution)
            {
                return;
            }
            // Off events are ignored, so a switch sends a cue only for the toggle that became on.
            if (!isOn)
            {
                return;
            }
            // The position goes out as the enum member's name, so renaming the member changes the
            // string the cue receives.
            Cue.CreateAndExecute("Visuals.SetViewscreenCameraPosition", new { value = nameof(ViewscreenCameraPosition.FirstPerson) }, assignedShip.Id);
        }
        
        private void OnThirdPersonToggleChanged(bool isOn)
        {
            if(_pauseUiNotificationCueExecution)
            {
                return;
            }
            if (!isOn)
            {
                return;
            }
            Cue.CreateAndExecute("Visuals.SetViewscreenCameraPosition", new { value = nameof(ViewscreenCameraPosition.ThirdPerson) }, assignedShip.Id);
        }
    }
}
