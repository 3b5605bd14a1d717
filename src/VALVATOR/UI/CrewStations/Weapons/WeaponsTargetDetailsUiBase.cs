/*
 * Fills the weapons-station target panel from the sensors' selection. An identified target shows
 * its name and classification; an unidentified one shows a placeholder. The panel also shows the
 * sensor sprite with its color gradient. It subscribes to the selection event only while enabled.
 * Subclasses extend it through RefreshPrecisionTargeting, which runs only when the target has a
 * character state, and can reuse the identified and deep-scanned checks. Both checks are keyed on
 * the assigned ship's id.
 */
using VALVATOR.Ship.CrewStations.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Template.Scripts.Utilities;
using UnityEngine.UI.Extensions;
using System.Linq;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;

namespace VALVATOR.UI.CrewStations.Weapons
{
    public class WeaponsTargetDetailsUiBase : MonoBehaviour
    {
        [SerializeField]
        private WeaponsTractorBeamSensorsBase sensors;
        
        [SerializeField]
        private GameObject targetInfoContainer;
        
        [SerializeField]
        private GameObject noTargetContainer;
        
        [SerializeField]
        private TextMeshProUGUI targetName;
        
        [SerializeField]
        private TextMeshProUGUI targetClassification;
        
        [SerializeField]
        private GameObject unidentifiedObject;
        
        [SerializeField]
        private Image spriteImage;
        
        [SerializeField]
        private Gradient2 spriteGradient;
        
        [SerializeField]
        private Sprite unidentifiedSprite;

        /// <summary>
        /// Hold the raw name and classification before bracket stripping and upper-casing. They are
        /// written only for identified targets.
        /// </summary>
        private string _name;
        private string _classification;
        private bool _pauseUiNotificationCueExecution;
        
        private void OnEnable()
        {
            sensors.OnCharacterSelectedEvent += OnCharacterSelected;
        }

        private void OnDisable()
        {
            sensors.OnCharacterSelectedEvent -= OnCharacterSelected;
        }

        private void OnCharacterSelected(SpawnedObject selectedObject)
        {
            // If no objects selected, hide all info
            if (sensors.SelectedObjects.Count == 0)
            {
                targetInfoContainer.SetActive(false);
                noTargetContainer.SetActive(true);
                return;
            }

            // Which container is shown depends on the selection count, but the details come from
            // the event argument. A null argument with a non-empty selection switches containers
            // and leaves the previous text in place.
            targetInfoContainer.SetActive(true);
            noTargetContainer.SetActive(false);
            UpdateSelection(selectedObject);
        }

        private void UpdateSelection(SpawnedObject selectedObject)
        {
            if (selectedObject == null) return;

            bool isIdentified = IsIdentified(selectedObject);

            CharacterStateBase characterState = selectedObject.CharacterState;
            if (characterState != null)
            {
                if (isIdentified)
                {
                    targetName.gameObject.SetActive(true);
                    targetClassification.gameObject.SetActive(true);
                    unidentifiedObject.SetActive(false);
                    
                    _name = characterState.CharacterName;
                    _classification = characterState.Classification;

                    // Bracketed parts are removed before upper-casing, for both the name and the
                    // classification.
                    targetName.text = TextUtility.RemoveBracketedText(_name).ToUpper();
                    targetClassification.text = TextUtility.RemoveBracketedText(_classification).ToUpper();
                }
                else
                {
                    targetName.gameObject.SetActive(false);
                    targetClassification.gameObject.SetActive(false);
                    unidentifiedObject.SetActive(true);
                }
                
                // Runs after the labels are set, and only when a character state exists, so
                // subclasses never see a target without one.
                RefreshPrecisionTargeting(selectedObject, isIdentified);
            }
            
            NpcAppearanceState appearanceState = selectedObject.NpcAppearanceState;
            if (appearanceState != null)
            {
                // The sprite and gradient are updated even without a character state. An
                // unidentified target gets the generic sprite but still gets its real color
                // gradient, built from the hex color string.
                spriteImage.sprite = isIdentified ? appearanceState.SensorSprite : unidentifiedSprite;
                spriteGradient.EffectGradient = ColorHelper.GetGradientForHexColor(appearanceState.SensorSpriteColor);
            }
        }

        protected virtual void RefreshPrecisionTargeting(SpawnedObject selectedObject, bool isIdentified) {}

        protected bool IsIdentified(SpawnedObject selectedObject)
        {
            if (selectedObject == null || selectedObject.CharacterState == null || selectedObject.CharacterState.IdentifiedBy == null) return false;
            // The assigned ship counts as identified to itself, but only after the null checks
            // pass, so a null IdentifiedBy still yields false.
            if (selectedObject.Id == sensors.AssignedShip.Id) return true;
            return selectedObject.CharacterState.IdentifiedBy.Contains(sensors.AssignedShip.Id);
        }

        protected bool IsDeepScanned(SpawnedObject selectedObject)
        {
            // True only when the assigned ship's id is in DeepScannedBy. A missing state or a null
            // set counts as not scanned.
            if (selectedObject == null || selectedObject.CharacterState == null || selectedObject.CharacterState.DeepScannedBy == null) return false;
            if (selectedObject.Id == sensors.AssignedShip.Id) return false; // Own ship can't be deep scanned
            return selectedObject.CharacterState.DeepScannedBy.Contains(sensors.AssignedShip.Id);
        }
    }
}
