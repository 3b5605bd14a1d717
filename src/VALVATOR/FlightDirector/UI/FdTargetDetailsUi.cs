/*
 * Shows details for the objects selected in FdSensors. One object gets editable name and
 * classification fields plus its sensor sprite tinted with a gradient. Several objects get a
 * comma-separated list of names, and none hides both containers. Edits are sent as cues to
 * fdSensors.SelectedObject when a field's end-edit fires. They are compared with the values cached
 * at the last refresh, so an unchanged entry sends nothing.
 */
using System;
using System.Linq;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.UI;
using deVoid.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using ZLinq;
using ZLinq.Linq;

namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// Displays details about a selected target in the Target Details UI.
    /// </summary>
    /// <remarks>
    /// Entry points:
    /// - OnEnable() - registers event handlers
    /// - OnDisable() - unregisters event handlers
    /// 
    /// OnCharacterSelected() is the primary event handler, called when the user selects a character using <see cref="FdSensors">Sensors</see>.
    /// Updating the UI per selected target is handled through the UpdateSingleSelection() and UpdateMultiSelection() methods and cue execution.
    /// </remarks>
    public class FdTargetDetailsUi : MonoBehaviour
    {
        #region Unity Objects
        
        /// <summary>
        /// Source of the selection list and the selection event; subscribed in OnEnable.
        /// </summary>
        [SerializeField] private FdSensors fdSensors;
        
        [Header("Single Selection")]
        [SerializeField] private GameObject singleSelectContainer;
        [SerializeField] private TMP_InputField nameEntry;
        [SerializeField] private TMP_InputField classificationEntry;
        [SerializeField] private Image spriteImage;
        /// <summary>
        /// Receives a gradient built from the sensor sprite's hex color.
        /// </summary>
        [SerializeField] private Gradient2 spriteGradient;
        
        [Header("Multi Selection")]
        [SerializeField] private GameObject multiSelectContainer;
        [SerializeField] private TextMeshProUGUI selectedObjectNames;
        
        #endregion

        /// <summary>
        /// The name and classification read at the last single-selection refresh. The end-edit
        /// handlers compare against these values to skip sending cues when nothing changed.
        /// </summary>
        private string _name;
        private string _classification;

        private bool _pauseUiNotificationCueExecution;

        private void OnEnable()
        {
            nameEntry.onEndEdit.AddListener(OnSetName);
            classificationEntry.onEndEdit.AddListener(OnSetClassification);
            
            fdSensors.OnCharacterSelectedEvent += OnCharacterSelected;
        }

        private void OnDisable()
        {
            nameEntry.onEndEdit.RemoveListener(OnSetName);
            classificationEntry.onEndEdit.RemoveListener(OnSetClassification);
            
            fdSensors.OnCharacterSelectedEvent -= OnCharacterSelected;
        }

        /// <summary>
        /// Exactly one container is active for one or more selected objects, and neither for none.
        /// </summary>
        private void OnCharacterSelected(SpawnedObject selectedObject)
        {
            var selectionCount = fdSensors.SelectedObjects.Count;
            
            if (selectionCount == 0)
            {
                singleSelectContainer.SetActive(false);
                multiSelectContainer.SetActive(false);
            }
            else if (selectionCount == 1)
            {
                singleSelectContainer.SetActive(true);
                multiSelectContainer.SetActive(false);
                
                // The container is shown before the update. With a null object the update returns
                // early, and the fields keep their previous contents.
                UpdateSingleSelection(selectedObject);
            }
            else
            {
                singleSelectContainer.SetActive(false);
                multiSelectContainer.SetActive(true);
                
                UpdateMultiSelection();
            }
        }

        private void UpdateSingleSelection(SpawnedObject selectedObject)
        {
            if (selectedObject == null) return;
             
            var characterState = selectedObject.CharacterState;
            if (characterState != null)
            {
                _name = characterState.CharacterName;
                _classification = characterState.Classification;
                
                // don't update the text field if the user is currently editing it
                if (!nameEntry.isFocused)
                {
                    // A field the user is typing in is left alone, so a refresh does not overwrite
                    // an edit in progress; _name is still updated.
                    nameEntry.text = _name;
                }
                
                if (!classificationEntry.isFocused)
                {
                    classificationEntry.text = _classification;
                }
            }

            var appearanceState = selectedObject.NpcAppearanceState;
            if (appearanceState != null)
            {
                // Sprite and gradient update only when the object has an appearance state.
                spriteImage.sprite = appearanceState.SensorSprite;
                
                // Update gradient to make sprite colorful against background
                spriteGradient.EffectGradient = ColorHelper.GetGradientForHexColor(appearanceState.SensorSpriteColor);
            }
        }

        private void UpdateMultiSelection()
        {
            // Objects without a character state are left out, so for three selected ships where
            // one has no state, the text reads "A, B".
            var selectedNames = fdSensors.SelectedObjects.AsValueEnumerable()
                .Where(selectedObject => selectedObject?.CharacterState != null)
                .Select(selectedObject => selectedObject.CharacterState.CharacterName)
                .ToList();
            
            selectedObjectNames.text = string.Join(", ", selectedNames);
        }
        
        private void OnSetName(string newName)
        {
            // Pressing enter or leaving the field with the name unchanged sends nothing.
            if (newName.Equals(_name)) return;
            
            // The cue targets fdSensors.SelectedObject, not the list used elsewhere.
            Cue.CreateAndExecute("Character.SetDetails", 
                new { name = newName }, fdSensors.SelectedObject.Id
            );
        }
        
        private void OnSetClassification(string classification)
        {
            if (_pauseUiNotificationCueExecution) return;
            // The anonymous object's property is named classification after the parameter.
            if (classification.Equals(_classification)) return;

            Cue.CreateAndExecute("Character.SetClassification",
                new { classification }, fdSensors.SelectedObject.Id);
        }
    }
}
