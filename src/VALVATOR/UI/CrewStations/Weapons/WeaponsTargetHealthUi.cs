/*
 * Shows health and shield fractions for the target selected on the sensors, but only when the
 * assigned ship has identified it. It subscribes to the selection event only while enabled. A null
 * selection leaves both sliders as they were.
 */
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.CrewStations.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Weapons
{
    public class WeaponsTargetHealthUi : MonoBehaviour
    {
        [SerializeField]
        private WeaponsTractorBeamSensorsBase sensors;

        [Header("Single Selection")]
        [SerializeField]
        private CycleProtectedSlider healthSlider;
        
        [SerializeField]
        private CycleProtectedSlider shieldsSlider;

        private void OnEnable()
        {
            sensors.OnCharacterSelectedEvent += UpdateSelection;
        }

        private void OnDisable()
        {
            sensors.OnCharacterSelectedEvent -= UpdateSelection;
        }

        private void UpdateSelection(SpawnedObject selectedObject)
        {
            if (selectedObject == null) return;

            // For unidentified targets, both bars are hidden, so their values are not shown.
            if (!IsIdentified(selectedObject))
            {
                healthSlider.gameObject.SetActive(false);
                shieldsSlider.gameObject.SetActive(false);
                return;
            }
            
            NpcHealthState healthState = selectedObject.NpcHealthState;
            if (healthState != null)
            {
                // A bar is shown only when its maximum is positive. When the maximum is zero, the
                // bar is hidden and its value is set to 0 instead of dividing.
                healthSlider.gameObject.SetActive(healthState.MaxHealth > 0);
                shieldsSlider.gameObject.SetActive(healthState.MaxShields > 0);

                // Each slider receives the current value divided by the maximum, written through
                // SafeSetValue rather than by setting the value directly.
                healthSlider.SafeSetValue(healthState.MaxHealth > 0 ? healthState.Health / healthState.MaxHealth : 0);
                shieldsSlider.SafeSetValue(healthState.MaxShields > 0 ? healthState.Shields / healthState.MaxShields : 0);
            }
            else
            {
                healthSlider.gameObject.SetActive(false);
                shieldsSlider.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Uses the same identification rule as the target details panel: the assigned ship counts
        /// as identified to itself once IdentifiedBy is non-null; any other target needs the ship's
        /// id in that set.
        /// </summary>
        private bool IsIdentified(SpawnedObject selectedObject)
        {
            if (selectedObject == null || selectedObject.CharacterState == null || selectedObject.CharacterState.IdentifiedBy == null) return false;
            if (selectedObject.Id == sensors.AssignedShip.Id) return true;
            return selectedObject.CharacterState.IdentifiedBy.Contains(sensors.AssignedShip.Id);
        }
    }
}
