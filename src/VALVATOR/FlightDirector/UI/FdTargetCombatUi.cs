/*
 * Shows hold-fire, auto and attack toggles and benign/hostile buttons for the NPCs currently
 * selected in FdSensors, and turns clicks on them into Cue executions against each selected
 * object. Each selection event from FdSensors runs OnCharacterSelected, which picks the single or
 * multi update. Those updates write toggle states from the NPC models while
 * _pauseUiNotificationCueExecution is set, so the toggle listeners do not echo those writes back
 * as cues. Turning the attack toggle on switches FdSensors into attack target selection and shows
 * a panel. Its attack-ship and close buttons return the click mode to Default and refresh the
 * controls from the current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Combat;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship;
using deVoid.Utils;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.UI;


namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// Manages combat UI controls for targeted ships.
    /// </summary>
    /// <remarks>
    /// The points of entry for this code are:
    /// - OnEnable() - registers event handlers
    /// - OnDisable() - unregisters event handlers
    /// 
    /// The core logic for this script is:
    /// - OnCharacterSelected() - called when the user selects a character, updates the UI based on the selection.
    /// 
    /// All game logic is handled through Cues.
    /// </remarks>
    public class FdTargetCombatUi : MonoBehaviour
    {
        #region Unity Objects

        /// <summary>
        /// Supplies the selection list, the assigned ship and the click mode. OnEnable subscribes
        /// to its events, so it must be assigned before the component is enabled.
        /// </summary>
        [SerializeField] private FdSensors fdSensors;
        // combat controls group
        [Space(10)]
        [SerializeField] private GameObject combatContainer;
        /// <summary>
        /// UpdateMultiSelection sets allowSwitchOff to true when the selection has mixed states, so
        /// all three toggles can show off, and sets it back to false otherwise.
        /// </summary>
        [SerializeField] private ToggleGroup combatControlsToggleGroup;
        [SerializeField] private Toggle holdFireToggle;
        [SerializeField] private Toggle autoToggle;
        [SerializeField] private Toggle attackToggle;
        [SerializeField] private Button becomeBenignButton;
        [SerializeField] private Button becomeHostileButton;
        /// <summary>
        /// Shows the assigned ship's sprite, kept current by the ShipAssigned and sensor-sprite
        /// signals.
        /// </summary>
        [SerializeField] private Image selectShipImage;
        
        // attack target selection group
        [Header("Target Selection: Attack")]
        [SerializeField] private ShowAndHideEffect attackTargetSelection;
        [SerializeField] private Button attackTargetSelectionCloseButton;
        /// <summary>
        /// Confirms the attack: every combat-capable selected object is told to attack the assigned
        /// ship.
        /// </summary>
        [SerializeField] private Button attackShipButton;
        
        #endregion

        /// <summary>
        /// True only while code writes toggle isOn values. Every toggle listener returns at once
        /// when it is set, so refreshing the UI never issues SetCombatState cues. The button
        /// handlers do not check it.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;
        
        // track multi-select changes
        private SpawnedObject _selectedObject;
        /// <summary>
        /// Together with _selectedObject, this holds the values from the previous selection event
        /// so OnCharacterSelected can tell whether the selection changed. Both are reset when the
        /// selection becomes empty.
        /// </summary>
        private int _previousSelectionCount;

        /// <summary>
        /// Every listener added here is removed in OnDisable using the same method group, so a new
        /// subscription must be added in both places.
        /// </summary>
        private void OnEnable()
        {
            fdSensors.OnCharacterSelectedEvent += OnCharacterSelected;
            fdSensors.OnSensorClickModeChanged += OnSensorClickModeChanged;
            
            holdFireToggle.onValueChanged.AddListener(OnHoldFireToggleValueChanged);
            autoToggle.onValueChanged.AddListener(OnAutoToggleValueChanged);
            attackToggle.onValueChanged.AddListener(OnAttackToggleValueChanged);
            
            becomeBenignButton.onClick.AddListener(OnBecomeBenignButtonClicked);
            becomeHostileButton.onClick.AddListener(OnBecomeHostileButtonClicked);
            
            Signals.Get<ShipAssignedSignal>().AddListener(OnShipAssigned);
            Signals.Get<CharacterSensorSpriteChangedSignal>().AddListener(OnCharacterSensorSpriteChanged);
            
            attackTargetSelectionCloseButton.onClick.AddListener(OnCloseAttackTargetSelection);
            attackShipButton.onClick.AddListener(OnAttackShipButtonClicked);
        }

        private void OnDisable()
        {   
            fdSensors.OnCharacterSelectedEvent -= OnCharacterSelected;
            fdSensors.OnSensorClickModeChanged -= OnSensorClickModeChanged;
            
            holdFireToggle.onValueChanged.RemoveListener(OnHoldFireToggleValueChanged);
            autoToggle.onValueChanged.RemoveListener(OnAutoToggleValueChanged);
            attackToggle.onValueChanged.RemoveListener(OnAttackToggleValueChanged);
            
            becomeBenignButton.onClick.RemoveListener(OnBecomeBenignButtonClicked);
            becomeHostileButton.onClick.RemoveListener(OnBecomeHostileButtonClicked);
            
            Signals.Get<ShipAssignedSignal>().RemoveListener(OnShipAssigned);
            Signals.Get<CharacterSensorSpriteChangedSignal>().RemoveListener(OnCharacterSensorSpriteChanged);
            
            attackTargetSelectionCloseButton.onClick.RemoveListener(OnCloseAttackTargetSelection);
            attackShipButton.onClick.RemoveListener(OnAttackShipButtonClicked);
        }

        /// <summary>
        /// The id argument is ignored; the sprite is always read from fdSensors.AssignedShip.
        /// </summary>
        private void OnShipAssigned(int id)
        {
            selectShipImage.sprite = fdSensors.AssignedShip.Sprite;
        }

        private void OnCharacterSensorSpriteChanged(int objectId, Sprite newValue)
        {
            // Sprite changes for any object other than the assigned ship are ignored.
            if (objectId != fdSensors.AssignedShip.Id) return;
            
            selectShipImage.sprite = newValue;
        }

        private void OnSensorClickModeChanged(FdSensors.SensorClickMode clickMode)
        {
            // These three modes hide the attack panel. AttackTargetSelection, which the attack
            // toggle sets, is not in the list, so the panel stays visible in that mode.
            if (clickMode == FdSensors.SensorClickMode.Default || 
                clickMode == FdSensors.SensorClickMode.FollowTargetSelection ||
                clickMode == FdSensors.SensorClickMode.AttackMotionTargetSelection)
            {
                // Hide attack target selection
                attackTargetSelection.Hide(false);
            }
        }

        /// <summary>
        /// selectedObject is the object this event reports. The count comes from the full
        /// fdSensors.SelectedObjects list, so the single-or-multi choice depends on the list, not
        /// on the argument.
        /// </summary>
        private void OnCharacterSelected(SpawnedObject selectedObject)
        {
            var selectionCount = fdSensors.SelectedObjects.Count;
            
            // With an empty selection, the controls are hidden, tracking is cleared and any
            // pending target-selection click mode is cancelled.
            if (selectionCount == 0)
            {
                combatContainer.SetActive(false);
                
                // Reset tracking state
                _selectedObject = null;
                _previousSelectionCount = 0;
                
                // If no characters selected, stop any current action
                fdSensors.SetClickMode(FdSensors.SensorClickMode.Default);
                
                return;
            }
            
            // rubber band selection doesn't call a direct signal to send the selection at once, so it iterates -- tell which unit was the first selected
            bool selectedObjectChanged = selectedObject != _selectedObject;
            // Both comparisons must run before the tracking fields are overwritten below. Example:
            // A is selected, then B is added, so B differs from A and the count goes from 1 to 2,
            // and the click mode resets. An event repeating the same object and count leaves the
            // click mode alone.
            bool selectionCountChanged = selectionCount != _previousSelectionCount;
            
            // Update UI based on selection count
            if (selectionCount == 1)
            {
                // A single selection uses the event's object rather than reading the list.
                UpdateSingleSelection(selectedObject);
            }
            else
            {
                UpdateMultiSelection();
            }
            
            // Track current selection
            _selectedObject = selectedObject;
            _previousSelectionCount = selectionCount;
            
            // If a new selection was made, reset the click mode
            if (selectedObjectChanged || selectionCountChanged)
            {
                // Any selection change cancels a target-selection mode that is in progress, so an
                // attack target is not picked for a different group of ships.
                fdSensors.SetClickMode(FdSensors.SensorClickMode.Default);
            }
        }

        /// <summary>
        /// Hides the controls for a null object or the player's own ship. Otherwise it shows them
        /// only when the object has a combat state that reports CanAttack.
        /// </summary>
        private void UpdateSingleSelection(SpawnedObject selectedObject)
        {
            if (selectedObject == null || selectedObject.Id == fdSensors.AssignedShip.Id)
            {
                // display nothing if no character is selected or if it is the player ship
                combatContainer.SetActive(false);
                
                return;
            }
            
            // step 2: select the relevant models
            
            var combatState = selectedObject.NpcCombatState;
            
            if (combatState != null && combatState.CanAttack)
            {
                // Show controls for NPCs that can attack
                holdFireToggle.gameObject.SetActive(true);
                attackToggle.gameObject.SetActive(true);
                
                // Update toggle state based on current combat state
                var isHostileTowardPlayerShip = selectedObject.NpcAffiliationState?.IsHostileTowardPlayerShip() ?? false;
                // Exactly one of the two affiliation buttons is visible. A missing affiliation
                // state counts as not hostile, so "become hostile" is offered.
                becomeBenignButton.gameObject.SetActive(isHostileTowardPlayerShip);
                becomeHostileButton.gameObject.SetActive(!isHostileTowardPlayerShip);
                
                 // pause notification cue execution while updating UI to prevent recursion
                 _pauseUiNotificationCueExecution = true;
                 
                 // At most one toggle ends up on, the one matching the current state. If the state
                 // matches none of the three, all stay off. The pause flag keeps these writes from
                 // issuing cues.
                 holdFireToggle.isOn = combatState.CurrentCombatState == CharacterCombatStateEnum.HoldFire;
                 autoToggle.isOn = combatState.CurrentCombatState == CharacterCombatStateEnum.Auto;
                 attackToggle.isOn = combatState.CurrentCombatState == CharacterCombatStateEnum.Attack;
                 
                 // While the NPC holds fire, both affiliation buttons are shown but cannot be
                 // clicked.
                 becomeBenignButton.interactable = combatState.CurrentCombatState != CharacterCombatStateEnum.HoldFire;
                 becomeHostileButton.interactable = combatState.CurrentCombatState != CharacterCombatStateEnum.HoldFire;

                 // resume notifications after UI update is complete
                 _pauseUiNotificationCueExecution = false;
                
               // The container is activated only after all child values are set.
               combatContainer.SetActive(true);
            }
            else
            {
                // Hide controls for non-attacking objects
                combatContainer.SetActive(false);
            }
        }

        /// <summary>
        /// Shows the controls if any selected object can attack. It offers an affiliation button
        /// only when every selected object that has an affiliation state agrees, and it turns
        /// toggles on only when all combat-capable objects share one state.
        /// </summary>
        private void UpdateMultiSelection()
        {
            // display only the filtered subset that is available to interact with

            // Step 1: Check if any selected objects can attack
            bool hasAttackingObjects = false;
            
            foreach (var obj in fdSensors.SelectedObjects)
            {
                // One combat-capable object is enough to show the controls.
                if (obj?.NpcCombatState?.CanAttack == true)
                {
                    hasAttackingObjects = true;
                    break;
                }
            }

            if (!hasAttackingObjects)
            {
                // If nothing is attackable, hide combat control UI
                combatContainer.SetActive(false);
                return;
            }
            
            combatContainer.SetActive(true);
            
            holdFireToggle.gameObject.SetActive(true);
            attackToggle.gameObject.SetActive(true);
            
            // Despite their names, these flags record "at least one hostile found" and "at least
            // one non-hostile found". Objects without an affiliation state are skipped.
            bool allAlreadyHostile = false;
            bool allAlreadyBenign = false;
            bool hasValidAffiliation = false;
            
            // step 2: select the relevant models
            
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                // Check for benign/hostile options
                if (selectedObject?.NpcAffiliationState == null)
                {
                    continue;
                }
                
                hasValidAffiliation = true;

                if (selectedObject.NpcAffiliationState.IsHostileTowardPlayerShip())
                {
                    allAlreadyHostile = true;
                }
                else
                {
                    // if not hostile, we can attack it
                    allAlreadyBenign = true;
                }
            }
            
            // True only when at least one affiliation was seen and exactly one flag is set.
            // Example: two hostile ships and one with no affiliation leave hostile true and benign
            // false, so the benign button shows. One hostile and one friendly set both flags, so
            // neither button shows.
            bool uniformAffiliation = hasValidAffiliation && allAlreadyHostile != allAlreadyBenign;
            
            becomeBenignButton.gameObject.SetActive(uniformAffiliation && allAlreadyHostile);
            becomeHostileButton.gameObject.SetActive(uniformAffiliation && allAlreadyBenign);

            // pause notification cue execution while updating UI to prevent recursion
            _pauseUiNotificationCueExecution = true;
            
            // Check if there are mixed combat states among selected objects
            if (HasMixedCombatStates())
            {
                // Turn off all toggles and allow toggle group to be turned off
                combatControlsToggleGroup.allowSwitchOff = true;
                // With mixed states no single toggle is correct, so all three are cleared.
                // allowSwitchOff was set just above so the group accepts this.
                holdFireToggle.isOn = false;
                autoToggle.isOn = false;
                attackToggle.isOn = false;
            }
            else
            {
                // All objects have the same combat state, set the appropriate toggle
                combatControlsToggleGroup.allowSwitchOff = false;
                
                // This branch runs only when states are not mixed, and hasAttackingObjects
                // guarantees at least one capable object, so a value is expected here.
                var commonCombatState = GetCommonCombatState();
                if (commonCombatState.HasValue)
                {
                    holdFireToggle.isOn = commonCombatState.Value == CharacterCombatStateEnum.HoldFire;
                    autoToggle.isOn = commonCombatState.Value == CharacterCombatStateEnum.Auto;
                    attackToggle.isOn = commonCombatState.Value == CharacterCombatStateEnum.Attack;
                }
            }

            // resume notifications after UI update is complete
            _pauseUiNotificationCueExecution = false;
        }
        
        /// <summary>
        /// Considers only objects that can attack. Zero or one such object cannot be mixed, so the
        /// result is false.
        /// </summary>
        private bool HasMixedCombatStates()
        {
            // Create filter list of combat-capable NPCs
            List<SpawnedObject> combatCapableObjects = new List<SpawnedObject>();
            foreach (var obj in fdSensors.SelectedObjects)
            {
                if (obj?.NpcCombatState?.CanAttack == true)
                    combatCapableObjects.Add(obj);
            }
            
            if (combatCapableObjects.Count <= 1)
                return false;
            
            // Example: states HoldFire, HoldFire, Auto give true at the third object. The first
            // object is compared with itself without effect.
            var firstState = combatCapableObjects[0].NpcCombatState.CurrentCombatState;
            
            foreach (var obj in combatCapableObjects)
            {
                if (obj.NpcCombatState.CurrentCombatState != firstState)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the state shared by all combat-capable selected objects. It returns null if
        /// there are none or if they differ, so it is the counterpart of HasMixedCombatStates.
        /// </summary>
        private CharacterCombatStateEnum? GetCommonCombatState()
        {
            // Create filter list of combat-capable NPCs
            List<SpawnedObject> combatCapableObjects = new List<SpawnedObject>();
            foreach (var obj in fdSensors.SelectedObjects)
            {
                if (obj?.NpcCombatState?.CanAttack == true)
                    combatCapableObjects.Add(obj);
            }
            
            if (combatCapableObjects.Count == 0)
                return null;
            
            var firstState = combatCapableObjects[0].NpcCombatState.CurrentCombatState;
            
            foreach (var obj in combatCapableObjects)
            {
                if (obj.NpcCombatState.CurrentCombatState != firstState)
                    return null;
            }

            return firstState;
        }

        /// <summary>
        /// Turning hold fire on issues a HoldFire cue for each combat-capable selected object;
        /// objects that cannot attack are skipped.
        /// </summary>
        private void OnHoldFireToggleValueChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution) return;
            
            if (isOn)
            {
                foreach (var selectedObject in fdSensors.SelectedObjects)
                {
                    if (selectedObject?.NpcCombatState?.CanAttack != true) continue;
                    Cue.CreateAndExecute("Character.SetCombatState", new { state = CharacterCombatStateEnum.HoldFire }, selectedObject.Id);
                }
            }
            else if (!attackToggle.isOn) // Don't allow all toggles off
            {
                // Example: hold fire is turned off while attack is off, so auto is switched on.
                // The pause flag is not set here, so OnAutoToggleValueChanged runs and issues Auto
                // cues for the selection.
                autoToggle.isOn = true;
            }
        }

        private void OnAutoToggleValueChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution) return;
            // Off events are ignored, because another toggle in the group turning on handles the
            // change.
            if (!isOn) return;
            
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (selectedObject?.NpcCombatState?.CanAttack != true) continue;
                Cue.CreateAndExecute("Character.SetCombatState", new { state = CharacterCombatStateEnum.Auto }, selectedObject.Id);
            }
        }

        private void OnAttackToggleValueChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution) return;
            if (!isOn) return;
            
            // No combat-state cue is issued here. The toggle only starts target selection, and the
            // attack is commanded later by OnAttackShipButtonClicked.
            fdSensors.SetClickMode(FdSensors.SensorClickMode.AttackTargetSelection);
            attackTargetSelection.Show(false);
        }

        /// <summary>
        /// Issues RemoveEnemy with the "PlayerShip" label for every selected object that has an
        /// affiliation state, whether or not it can attack.
        /// </summary>
        private void OnBecomeBenignButtonClicked()
        {
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (selectedObject?.NpcAffiliationState == null) continue;
                
                Cue.CreateAndExecute("Character.RemoveEnemy", 
                    new { label = "PlayerShip" }, 
                    selectedObject.Id);
            }
        }

        /// <summary>
        /// Issues AddEnemy with the "PlayerShip" label for every selected object that has an
        /// affiliation state.
        /// </summary>
        private void OnBecomeHostileButtonClicked()
        {
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (selectedObject?.NpcAffiliationState == null) continue;
                
                Cue.CreateAndExecute("Character.AddEnemy", 
                    new { label = "PlayerShip" }, 
                    selectedObject.Id);
            }
        }

        /// <summary>
        /// Cancels target selection, then re-runs the refresh with the last tracked object so the
        /// toggles again reflect each NPC's real combat state, for example clearing a cancelled
        /// attack toggle.
        /// </summary>
        private void OnCloseAttackTargetSelection()
        {
            fdSensors.SetClickMode(FdSensors.SensorClickMode.Default);
            OnCharacterSelected(_selectedObject);
        }

        /// <summary>
        /// Each combat-capable selected object gets an Attack cue carrying the assigned ship's Id
        /// as the target.
        /// </summary>
        private void OnAttackShipButtonClicked()
        {
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                var isValid = selectedObject?.NpcCombatState?.CanAttack == true;
                if (!isValid) continue;
                
                // Command NPC to attack the player ship
                Cue.CreateAndExecute("Character.SetCombatState", 
                    new { state = CharacterCombatStateEnum.Attack, Id = fdSensors.AssignedShip.Id }, 
                    selectedObject.Id);
                
                 // additionally, set the motion state to chase the player ship if possible
                 if (selectedObject?.NpcMotionState?.CanMove == true)
                 {
                     // The chase order is sent only to objects whose motion state reports CanMove.
                     // Objects that cannot move still receive the attack order.
                     Cue.CreateAndExecute("Character.SetMotionState",
                         new { state = CharacterMotionStateEnum.Chase, Id = fdSensors.AssignedShip.Id }, 
                         selectedObject.Id);
                 }
            }
            
            // Closing afterwards resets the click mode and redraws the controls from the updated
            // states.
            OnCloseAttackTargetSelection();
        }
    }
}
