/*
 * A sensor blip that is disabled, with no tooltip, when its target cannot be towed.
 */
using UnityEngine;

namespace VALVATOR.UI.CrewStations.Weapons
{
    public class TractorBeamSensorBlipUi : WeaponsSensorBlipUi
    {
        protected override void UpdateBlip()
        {
            // Otherwise the base blip behaviour applies unchanged.
            if (SensorScreenUi != null && TargetSpawnedObject != null &&
                !TargetSpawnedObject.CharacterState.CanBeTowed)
            {
                button.interactable = false;
                tooltip.enabled = false;
            }
            else
            {
                base.UpdateBlip();
            }
        }
    }
}
