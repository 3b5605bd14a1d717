/*
 * Shows health and shield bars for the object selected on the navigation sensors. Both bars stay
 * hidden unless the assigned ship has identified the target, or the target is the assigned ship
 * itself. The component listens to the selection event only while enabled, and each bar appears
 * only when its maximum is above zero.
 */
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.Shared;
using UnityEngine;

namespace VALVATOR.UI.CrewStations.Navigation
{
    public class NavigationTargetHealthUi : MonoBehaviour
    {
        [SerializeField] private CrewSensorsSensorsBase navigationSensors;

        [Header("Single Selection")]
        [SerializeField] private CycleProtectedSlider healthSlider;
        [SerializeField] private CycleProtectedSlider shieldsSlider;

        private void OnEnable()
        {
            navigationSensors.OnCharacterSelectedEvent += UpdateSelection;
        }

        private void OnDisable()
        {
            navigationSensors.OnCharacterSelectedEvent -= UpdateSelection;
        }

        private void UpdateSelection(SpawnedObject selectedObject)
        {
            // A null selection leaves the bars as they were.
            if (selectedObject == null) return;

            if (!IsIdentified(selectedObject))
            {
                healthSlider.gameObject.SetActive(false);
                shieldsSlider.gameObject.SetActive(false);
                return;
            }

            var healthState = selectedObject.NpcHealthState;
            if (healthState != null)
            {
                healthSlider.gameObject.SetActive(healthState.MaxHealth > 0);
                shieldsSlider.gameObject.SetActive(healthState.MaxShields > 0);
                // Each bar takes the current-to-maximum ratio, so 30 of 120 health gives 0.25; a
                // zero maximum writes 0 instead of dividing, on a bar that is already hidden.
                healthSlider.SafeSetValue(healthState.MaxHealth  > 0 ? (healthState.Health  / healthState.MaxHealth) : 0);
                shieldsSlider.SafeSetValue(healthState.MaxShields  > 0 ? (healthState.Shields  / healthState.MaxShields) : 0);
            }
            else
            {
                healthSlider.gameObject.SetActive(false);
                shieldsSlider.gameObject.SetActive(false);
            }
        }

        private bool IsIdentified(SpawnedObject selectedObject)
        {
            if (selectedObject == null || selectedObject.CharacterState == null || selectedObject.CharacterState.IdentifiedBy == null)
            {
                return false;
            }

            // The assigned ship always counts as identified, but only once IdentifiedBy exists;
            // any other object needs the assigned ship id in that set.
            if (selectedObject.Id == navigationSensors.AssignedShip.Id) return true;
            
            return selectedObject.CharacterState.IdentifiedBy.Contains(navigationSensors.AssignedShip.Id);
        }
    }
}
