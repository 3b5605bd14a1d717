/*
 * Shows the details of whatever object the communications antenna currently has selected. On the
 * antenna's selection event, a null selection shows the no-target container. Any other selection
 * shows the target container, filled with the object's name, classification and sensor sprite, or
 * with placeholders when the assigned ship has not identified it. Identification uses the same
 * rule as the call panel: the assigned ship itself, or an IdentifiedBy list containing the
 * assigned ship's Id.
 */
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship.Shared;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;
using Image = UnityEngine.UI.Image;

namespace VALVATOR.UI.CrewStations.Communications
{
    public class CommunicationTargetDetailsUi : MonoBehaviour
    {
        [SerializeField]
        private CommunicationsAntenna communicationsAntenna;
        
        [SerializeField] private GameObject targetInfoContainer;
        [SerializeField] private GameObject noTargetContainer;
        
        [SerializeField] private TMPro.TextMeshProUGUI targetName;
        [SerializeField] private TMPro.TextMeshProUGUI targetClassification;
        
        [SerializeField] private GameObject unidentifiedObject;
        [SerializeField] private Image spriteImage;
        [SerializeField] private Gradient2 spriteGradient;
        [SerializeField] private Sprite unidentifiedSprite;

        /// <summary>
        /// Raw name and classification of the last identified target, before bracket removal and
        /// upper-casing.
        /// </summary>
        private string _name;
        private string _classification;

        private bool _pauseUiNotificationCueExecution;

        private void OnEnable()
        {
            communicationsAntenna.OnCharacterSelectedEvent += OnCharacterSelected;
        }
        
        private void OnDisable()
        {
            communicationsAntenna.OnCharacterSelectedEvent -= OnCharacterSelected;
        }
        
        private void OnCharacterSelected(SpawnedObject selectedObject)
        {
            if (selectedObject == null)
            {
                targetInfoContainer.SetActive(false);
                noTargetContainer.SetActive(true);
                return;
            }
            
            targetInfoContainer.SetActive(true);
            noTargetContainer.SetActive(false);
            
            UpdateSelection(selectedObject);
        }

        /// <summary>
        /// Labels are changed only when the object has a CharacterState, and the unidentified
        /// branch only hides them, so their text still holds the previous identified target's
        /// values.
        /// </summary>
        private void UpdateSelection(SpawnedObject selectedObject)
        {
            if (selectedObject == null)
            {
                return;
            }

            var isIdentified = IsIdentified(selectedObject);
            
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
                    targetName.text = TextUtility.RemoveBracketedText(_name).ToUpper();
                    targetClassification.text = TextUtility.RemoveBracketedText(_classification).ToUpper();
                }
                else
                {
                    targetName.gameObject.SetActive(false);
                    targetClassification.gameObject.SetActive(false);
                    unidentifiedObject.SetActive(true);
                }
            }

            NpcAppearanceState npcAppearanceState = selectedObject.NpcAppearanceState;
            if (npcAppearanceState != null)
            {
                // An unidentified object shows the generic sprite but is still tinted with its own
                // sensor colour.
                spriteImage.sprite = isIdentified ? npcAppearanceState.SensorSprite : unidentifiedSprite;
                spriteGradient.EffectGradient = ColorHelper.GetGradientForHexColor(npcAppearanceState.SensorSpriteColor);
            }
        }

        /// <summary>
        /// A null CharacterState or IdentifiedBy means unidentified, even for the assigned ship
        /// itself; otherwise the assigned ship or a matching IdentifiedBy entry counts as
        /// identified.
        /// </summary>
        private bool IsIdentified(SpawnedObject selectedObject)
        {
            if (selectedObject == null || selectedObject.CharacterState == null ||
                selectedObject.CharacterState.IdentifiedBy == null)
            {
                return false;
            }

            if (selectedObject.Id == communicationsAntenna.AssignedShip.Id)
            {
                return true;
            }

            return selectedObject.CharacterState.IdentifiedBy.Contains(communicationsAntenna.AssignedShip.Id);
        }
    }
}
