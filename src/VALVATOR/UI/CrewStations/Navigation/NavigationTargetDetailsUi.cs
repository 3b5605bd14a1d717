/*
 * Shows the selected target's details, switching between the target panel and the no-target panel
 * by the sensors' selection count. The guidance buttons appear only when the selected object is
 * not the assigned ship; the base UpdateSelection fills in the rest.
 */
using VALVATOR.NPCs.Spawning;
using VALVATOR.UI.Shared;
using UnityEngine;

namespace VALVATOR.UI.CrewStations.Navigation
{
    public class NavigationTargetDetailsUi : SensorsTargetDetailsUiBase
    {
        [SerializeField] private GameObject guidanceButtonContainer;
        
        protected override void OnCharacterSelected(SpawnedObject selectedObject)
        {
            // An empty selection list takes priority even when selectedObject is non-null, and
            // UpdateSelection is skipped.
            if (navigationSensors.SelectedObjects.Count == 0)
            {
                targetInfoContainer.SetActive(false);
                noTargetContainer.SetActive(true);
                guidanceButtonContainer.SetActive(false);
                return;
            }

            targetInfoContainer.SetActive(true);
            noTargetContainer.SetActive(false);

            if (selectedObject != null && selectedObject.Id != navigationSensors.AssignedShip.Id)
            {
                guidanceButtonContainer.SetActive(true);
            }
            else
            {
                guidanceButtonContainer.SetActive(false);
            }
            
            UpdateSelection(selectedObject);
        }
    }
}
