/*
 * Adds precision-targeting toggles (no target, weapons, shields, engines) to the weapons target
 * panel. On each refresh from the base class it records which toggle was on, shows the section
 * only for identified targets, and offers subsystem toggles only for deep-scanned targets whose
 * health state marks that subsystem targetable. If the toggle that was on has just been hidden,
 * the selection falls back to the no-target toggle.
 */
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.CrewStations.Shared;
using VALVATOR.Ship.CrewStations.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Weapons
{
    public class WeaponsTargetDetailsUi : WeaponsTargetDetailsUiBase
    {
        [Header("Precision Targeting")]
        [SerializeField]
        private GameObject precisionTargetingContainer;
        
        [SerializeField]
        private Toggle noTargetToggle;
        
        [SerializeField]
        private Toggle weaponsToggle;
        
        [SerializeField]
        private Toggle shieldsToggle;
        
        [SerializeField]
        private Toggle enginesToggle;
        
        [SerializeField]
        private GameObject notDeepScannedPrompt;

        protected override void RefreshPrecisionTargeting(SpawnedObject selectedObject, bool isIdentified)
        {
            base.RefreshPrecisionTargeting(selectedObject, isIdentified);

            // The current choice is captured before any visibility changes. Toggles are checked in
            // the order weapons, shields, engines; the first one on wins, and if none is on,
            // no-target is the default.
            Toggle prevSelectedToggle = noTargetToggle;
            if (weaponsToggle.isOn)
            {
                prevSelectedToggle = weaponsToggle;
            }
            else if (shieldsToggle.isOn)
            {
                prevSelectedToggle = shieldsToggle;
            }
            else if (enginesToggle.isOn)
            {
                prevSelectedToggle = enginesToggle;
            }
            
            precisionTargetingContainer.SetActive(IsIdentified(selectedObject));
            
            if (!IsDeepScanned(selectedObject))
            {
                weaponsToggle.gameObject.SetActive(false);
                shieldsToggle.gameObject.SetActive(false);
                enginesToggle.gameObject.SetActive(false);
                notDeepScannedPrompt.SetActive(true);
                
                // The no-target toggle is never hidden here. So when it was the previous choice,
                // nothing changes.
                SelectNoTargetIfApplicable(prevSelectedToggle);
                return;
            }
            
            notDeepScannedPrompt.SetActive(false);

            // Some ITargetableObjects do not have weapons (e.g. floating mines, unmanned ships, etc),
            // so we need to check for NpcHealthState to confirm targetable components.
            if (selectedObject.CharacterHealthState is NpcHealthState state)
            {
                // Each subsystem toggle follows its own targetable flag. A target with only
                // engines targetable, for example, shows just the engines toggle.
                weaponsToggle.gameObject.SetActive(state.TargetableWeapons);
                shieldsToggle.gameObject.SetActive(state.TargetableShields);
                enginesToggle.gameObject.SetActive(state.TargetableEngines);
            }
            else
            {
                weaponsToggle.gameObject.SetActive(false);
                shieldsToggle.gameObject.SetActive(false);
                enginesToggle.gameObject.SetActive(false);
            }
            
            SelectNoTargetIfApplicable(prevSelectedToggle);
        }

        private void SelectNoTargetIfApplicable(Toggle prevSelectedToggle)
        {
            // This uses activeSelf rather than activeInHierarchy, so a toggle under a hidden
            // container still counts as available and keeps its state.
            if (!prevSelectedToggle.gameObject.activeSelf)
            {
                noTargetToggle.isOn = true;
            }
        }
    }
}
