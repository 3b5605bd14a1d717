/*
 * Drives the tractor beam fire and cancel buttons for one ship. It combines two inputs: the target
 * currently selected on the sensors, which arrives through OnCharacterSelectedEvent, and the
 * ship's current tow target, which arrives through a signal filtered by ship id. Any change to
 * either input recomputes which button container is visible. Wind-up and cooldown signals for the
 * ship are passed on to the hold-to-fire button. Clicking a button issues an activate or
 * deactivate cue addressed to the assigned ship.
 */
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using deVoid.Utils;
using UnityEngine;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.Shared;
using VALVATOR.Scripting;
using UnityEngine.UI;
using VALVATOR.Ship.CrewStations.Shared;
using VALVATOR.CoreTypes;

namespace VALVATOR.UI.CrewStations.TractorBeam
{
    public class TractorBeamFireButtonUi : MonoBehaviour
    {
        [SerializeField]
        private AssignedShip assignedShip;
        
        [SerializeField]
        private WeaponsTractorBeamSensorsBase sensors;
        
        [SerializeField]
        private GameObject fireButtonContainer;
        
        [SerializeField]
        private HexHoldButton fireButton;
        
        [SerializeField]
        private GameObject cancelButtonContainer;
        
        [SerializeField]
        private HexButton cancelButton;
        
        [SerializeField]
        [ReadOnly]
        private float windUpTime;

        [SerializeField]
        [ReadOnly]
        private float cooldown;
        
        /// <summary>
        /// Written only by the target-changed signal. UpdateFireButton treats -1 as not towing.
        /// </summary>
        [SerializeField]
        [ReadOnly]
        private int currentTowingTargetId;
        
        /// <summary>
        /// -1 means nothing is selected. It is set when the sensors report a null selection.
        /// </summary>
        [SerializeField]
        [ReadOnly]
        private int currentSelectedTargetId;

        private void Awake()
        {
            sensors.OnCharacterSelectedEvent += OnCharacterSelected;
            Signals.Get<ActivateTractorBeamWindUpChangedSignal>().AddListener(OnWindUpTimeChanged);
            Signals.Get<ActivateTractorBeamCooldownChangedSignal>().AddListener(OnCooldownChanged);
            Signals.Get<TractorBeamTargetChangedSignal>().AddListener(OnTractorBeamTargetChanged);
            
            fireButton.onClick.AddListener(ActivateTractorBeam);
            cancelButton.onClick.AddListener(DeactivateTractorBeam);
        }

        private void OnDestroy()
        {
            sensors.OnCharacterSelectedEvent -= OnCharacterSelected;
            Signals.Get<ActivateTractorBeamWindUpChangedSignal>().RemoveListener(OnWindUpTimeChanged);
            Signals.Get<ActivateTractorBeamCooldownChangedSignal>().RemoveListener(OnCooldownChanged);
            Signals.Get<TractorBeamTargetChangedSignal>().RemoveListener(OnTractorBeamTargetChanged);
            
            fireButton.onClick.RemoveListener(ActivateTractorBeam);
            cancelButton.onClick.RemoveListener(DeactivateTractorBeam);
        }

        private void ActivateTractorBeam()
        {
            // The target id is read from sensors.SelectedObject when the button is pressed, not
            // from currentSelectedTargetId.
            Cue.CreateAndExecute("TractorBeam.Activate", new { targetId = sensors.SelectedObject.Id }, assignedShip.Id);
        }

        private void DeactivateTractorBeam()
        {
            // Deactivation needs no target, so the cue carries an EmptyCue payload and only the
            // ship id.
            Cue.CreateAndExecute("TractorBeam.Deactivate", new EmptyCue(), assignedShip.Id);
        }

        private void OnTractorBeamTargetChanged(int targetObjectId, int tractorBeamTarget)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            currentTowingTargetId = tractorBeamTarget;
            UpdateFireButton();
        }
        
        private void OnCharacterSelected(SpawnedObject selection)
        {
            if (selection == null)
            {
                currentSelectedTargetId = -1;
            }
            else
            {
                currentSelectedTargetId = selection.Id;
            }

            UpdateFireButton();
        }

        /// <summary>
        /// The four cases are: no selection and no tow shows nothing; no selection while towing
        /// shows cancel only; a selection without a tow shows fire only; a selection while towing
        /// shows cancel only. Fire and cancel are never visible together. Cancel visibility depends
        /// only on whether something is being towed.
        /// </summary>
        private void UpdateFireButton()
        {
            if (currentSelectedTargetId == -1)
            {
                fireButtonContainer.SetActive(false);
                
                if (currentTowingTargetId == -1)
                {
                    cancelButtonContainer.SetActive(false);
                }
                else
                {
                    cancelButtonContainer.SetActive(true);
                }
            }
            else
            {
                if (currentTowingTargetId == -1)
                {
                    fireButtonContainer.SetActive(true);
                    cancelButtonContainer.SetActive(false);
                }
                else
                {
                    fireButtonContainer.SetActive(false);
                    cancelButtonContainer.SetActive(true);
                }
            }
        }

        /// <summary>
        /// The value is stored for the inspector and also pushed into the hold button, so the
        /// button's hold timing follows the ship's current wind-up.
        /// </summary>
        private void OnWindUpTimeChanged(int targetObjectId, float value)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            windUpTime = value;
            fireButton.SetWindUpDuration(windUpTime);
        }

        /// <summary>
        /// As with wind-up, values for other ships are dropped. The cooldown is handed to the hold
        /// button, which applies it.
        /// </summary>
        private void OnCooldownChanged(int targetObjectId, float value)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            cooldown = value;
            fireButton.SetCooldown(cooldown);
        }
    }
}
