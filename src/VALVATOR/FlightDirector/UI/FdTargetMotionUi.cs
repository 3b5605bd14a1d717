/*
 * Drives the motion panel for whatever the FdSensors panel has selected. It offers meander, hold
 * position, follow and combat-motion toggles, a normalized speed slider, and pickers for follow
 * and attack targets and for go-to-point clicks. Selection changes arrive in OnCharacterSelected,
 * which refreshes the toggles from one object's NpcMotionState or from all movable selected
 * objects, and resets the sensor click mode when the selection changes. User choices become
 * SetMotionState or SetNormalizedSpeed cues sent to each movable selected object. The follow and
 * combat toggles first switch FdSensors into a target-selection click mode and open a picker; its
 * ship button or close button returns the mode to Default and runs the refresh again. A shared
 * pause flag suppresses cues while the code sets the controls itself, and two signals keep the
 * ship images in step with the assigned ship's sprite.
 */
using System.Collections.Generic;
using System.Linq;
using VALVATOR;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using deVoid.Utils;
using EditorAttributes;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI
{
    public class FdTargetMotionUi : MonoBehaviour
    {
        // ====================================
        // Inspector
        // ====================================
        [SerializeField] private FdSensors fdSensors;
        [Space(10)]
        [SerializeField] private GameObject motionContainer;
        [SerializeField] private GameObject speedControlsContainer;
        [SerializeField] private ToggleGroup speedControlsToggleGroup;
        [SerializeField] private Toggle meanderToggle;
        [SerializeField] private Toggle holdPositionToggle;
        [SerializeField] private Toggle followToggle;
        [SerializeField] private Toggle combatMotionToggle;
        [SerializeField] private Slider normalizedSpeedSlider;
        /// <summary>
        /// Each of these images shows the assigned ship's sprite and is updated by OnShipAssigned
        /// and OnCharacterSensorSpriteChanged.
        /// </summary>
        [SerializeField] private Image[] selectShipImages;

        [Header("Target Selection: Follow")]
        [SerializeField] private ShowAndHideEffect followTargetSelection;
        [SerializeField] private Button followTargetSelectionCloseButton;
        [SerializeField] private Button followShipButton;

        [Header("Target Selection: Attack Motion")]
        [SerializeField] private ShowAndHideEffect attackMotionTargetSelection;
        [SerializeField] private Button attackMotionTargetSelectionCloseButton;
        [SerializeField] private Button attackMotionShipButton;

        [Header("Target Selection: Go To Point")]
        [SerializeField] private Button sensorBackgroundButton;
        [SerializeField] private RectTransform blipContainer;

        // ====================================
        // Private Variable Declarations
        // ====================================
        private bool _pauseUiNotificationCueExecution;
        /// <summary>
        /// Last selection handled by OnCharacterSelected; the comparison against it detects a
        /// change, and the picker close handlers pass it back in to re-run the refresh.
        /// </summary>
        private SpawnedObject _selectedObject;
        private int _previousSelectionCount;

        // ====================================
        // Monobehaviour Event Functions
        // ====================================
        private void OnEnable()
        {
            fdSensors.OnCharacterSelectedEvent += OnCharacterSelected;
            fdSensors.OnSensorClickModeChanged += OnSensorClickModeChanged;
            meanderToggle.onValueChanged.AddListener(OnMeanderToggleChanged);
            holdPositionToggle.onValueChanged.AddListener(OnHoldPositionToggleChanged);
            followToggle.onValueChanged.AddListener(OnFollowToggleChanged);
            combatMotionToggle.onValueChanged.AddListener(OnAttackMotionToggleChanged);
            normalizedSpeedSlider.onValueChanged.AddListener(OnNormalizedSpeedSliderChanged);
            // Signals subscriptions are removed in OnDisable along with the rest, so a disabled
            // panel stops updating its images.
            Signals.Get<ShipAssignedSignal>().AddListener(OnShipAssigned);
            Signals.Get<CharacterSensorSpriteChangedSignal>().AddListener(OnCharacterSensorSpriteChanged);
            
            followTargetSelectionCloseButton.onClick.AddListener(OnCloseFollowTargetSelection);
            followShipButton.onClick.AddListener(OnFollowShipButtonClicked);
            attackMotionTargetSelectionCloseButton.onClick.AddListener(OnCloseAttackMotionTargetSelection);
            attackMotionShipButton.onClick.AddListener(OnAttackMotionShipButtonClicked);
            sensorBackgroundButton.onClick.AddListener(OnSensorBackgroundButtonClicked);
        }

        private void OnDisable()
        {
            fdSensors.OnCharacterSelectedEvent -= OnCharacterSelected;
            fdSensors.OnSensorClickModeChanged -= OnSensorClickModeChanged;
            meanderToggle.onValueChanged.RemoveListener(OnMeanderToggleChanged);
            holdPositionToggle.onValueChanged.RemoveListener(OnHoldPositionToggleChanged);
            followToggle.onValueChanged.RemoveListener(OnFollowToggleChanged);
            combatMotionToggle.onValueChanged.RemoveListener(OnAttackMotionToggleChanged);
            normalizedSpeedSlider.onValueChanged.RemoveListener(OnNormalizedSpeedSliderChanged);
            Signals.Get<ShipAssignedSignal>().RemoveListener(OnShipAssigned);
            Signals.Get<CharacterSensorSpriteChangedSignal>().RemoveListener(OnCharacterSensorSpriteChanged);

            followTargetSelectionCloseButton.onClick.RemoveListener(OnCloseFollowTargetSelection);
            followShipButton.onClick.RemoveListener(OnFollowShipButtonClicked);
            attackMotionTargetSelectionCloseButton.onClick.RemoveListener(OnCloseAttackMotionTargetSelection);
            attackMotionShipButton.onClick.RemoveListener(OnAttackMotionShipButtonClicked);
            sensorBackgroundButton.onClick.RemoveListener(OnSensorBackgroundButtonClicked);
        }

        // ====================================
        // Event Handlers
        // ====================================
        private void OnShipAssigned(int id)
        {
            // The signal's id is ignored; the sprite is always read from fdSensors.AssignedShip.
            foreach (Image image in selectShipImages)
            {
                image.sprite = fdSensors.AssignedShip.Sprite;
            }
        }

        private void OnSensorClickModeChanged(FdSensors.SensorClickMode clickMode)
        {
            // Both pickers close when the mode returns to Default or switches to
            // AttackTargetSelection; in FollowTargetSelection or AttackMotionTargetSelection they
            // stay as they are.
            if (clickMode == FdSensors.SensorClickMode.Default ||
                clickMode == FdSensors.SensorClickMode.AttackTargetSelection)
            {
                followTargetSelection.Hide(false);
                attackMotionTargetSelection.Hide(false);
            }
        }

        private void OnCharacterSelected(SpawnedObject selectedObject)
        {
            // An empty selection also clears the tracking fields, so the next non-empty selection
            // always counts as changed.
            var count = fdSensors.SelectedObjects.Count;
            if (count == 0)
            {
                motionContainer.SetActive(false);
                _selectedObject = null;
                _previousSelectionCount = 0;
                fdSensors.SetClickMode(FdSensors.SensorClickMode.Default);
                return;
            }

            // E.g. going from object A to object B, or from one object to three, resets the click
            // mode below; re-selecting the same object with the same count keeps the current mode.
            bool selectedChanged = selectedObject != _selectedObject;
            bool countChanged = count != _previousSelectionCount;

            if (count == 1)
            {
                UpdateSingleSelection(selectedObject);
            }
            else
            {
                UpdateMultiSelection();
            }

            // Stored only after the comparisons above, so they always see the previous call's
            // values.
            _selectedObject = selectedObject;
            _previousSelectionCount = count;

            if (selectedChanged || countChanged)
            {
                fdSensors.SetClickMode(FdSensors.SensorClickMode.Default);
            }
        }

        private void UpdateSingleSelection(SpawnedObject selectedObject)
        {
            // The assigned ship itself gets no motion controls; the check reads AssignedShip.Id,
            // so an assigned ship is expected whenever a non-null object is selected.
            if (!selectedObject || selectedObject.Id == fdSensors.AssignedShip.Id)
            {
                motionContainer.SetActive(false);
                return;
            }

            NpcMotionState motionState = selectedObject.NpcMotionState;
            if (motionState != null && motionState.CanMove)
            {
                motionContainer.SetActive(true);
                meanderToggle.gameObject.SetActive(true);
                holdPositionToggle.gameObject.SetActive(true);
                followToggle.gameObject.SetActive(true);
                speedControlsContainer.SetActive(true);

                // Raised before writing isOn so the toggle handlers neither send cues nor open
                // pickers for state that was only read back.
                _pauseUiNotificationCueExecution = true;

                meanderToggle.isOn = motionState.CurrentMotionState == CharacterMotionStateEnum.Meander;
                holdPositionToggle.isOn = motionState.CurrentMotionState == CharacterMotionStateEnum.HoldPosition;
                followToggle.isOn = motionState.CurrentMotionState is CharacterMotionStateEnum.FollowShip or CharacterMotionStateEnum.FollowObject;
                // Only combatMotionToggle's on state is set here; this method never changes
                // whether it is shown.
                combatMotionToggle.isOn = motionState.CurrentMotionState == CharacterMotionStateEnum.AttackTarget;

                // Handle move-to-point states
                if (motionState.CurrentMotionState is CharacterMotionStateEnum.GoToPoint or CharacterMotionStateEnum.HoldLocationNearPoint or
                    CharacterMotionStateEnum.PatrolBetweenPoints)
                {
                    // For Go To Point, Patrol, all buttons should be deselected which can be accomplished by deactivating the ToggleGroup on the ButtonCluster.
                    speedControlsToggleGroup.allowSwitchOff = true;
                    // A ToggleGroup with allowSwitchOff false refuses to turn off its last active
                    // toggle, so the group has to allow it while all four are cleared.
                    meanderToggle.isOn = false;
                    holdPositionToggle.isOn = false;
                    followToggle.isOn = false;
                    combatMotionToggle.isOn = false;
                    // Restored so that user clicks always leave exactly one mode selected.
                    speedControlsToggleGroup.allowSwitchOff = false;
                }

                // Set while paused, so refreshing the slider sends no SetNormalizedSpeed cue.
                normalizedSpeedSlider.value = motionState.NormalizedSpeed;
                _pauseUiNotificationCueExecution = false;
            }
            else
            {
                // Objects without a motion state, or whose CanMove is false, hide the whole motion
                // panel.
                motionContainer.SetActive(false);
            }
        }

        private void UpdateMultiSelection()
        {
            // Check if any selected objects can move.
            bool anySelectedCanMove = false;
            // Null entries are skipped, and the ?. treats an object with no motion state as unable
            // to move.
            foreach (SpawnedObject spawnedObject in fdSensors.SelectedObjects)
            {
                if (spawnedObject == null)
                    continue;
                if (spawnedObject.NpcMotionState?.CanMove == true)
                {
                    anySelectedCanMove = true;
                    break;
                }
            }

            if (!anySelectedCanMove)
            {
                motionContainer.SetActive(false);
                return;
            }

            // At least one selected object can move, so show the UI.
            motionContainer.SetActive(true);
            meanderToggle.gameObject.SetActive(true);
            holdPositionToggle.gameObject.SetActive(true);
            followToggle.gameObject.SetActive(true);
            // The speed controls are hidden whenever more than one object is selected.
            speedControlsContainer.SetActive(false);

            _pauseUiNotificationCueExecution = true;

            // E.g. two meandering objects and one holding position count as mixed, so all four
            // toggles are cleared.
            if (HasMixedMotionStates())
            {
                speedControlsToggleGroup.allowSwitchOff = true;
                meanderToggle.isOn = false;
                holdPositionToggle.isOn = false;
                followToggle.isOn = false;
                combatMotionToggle.isOn = false;
                speedControlsToggleGroup.allowSwitchOff = false;
            }
            else
            {
                speedControlsToggleGroup.allowSwitchOff = false;
                var commonMotionState = GetCommonMotionState();
                // Reaching here with at least one movable object and no mix guarantees a value;
                // e.g. three objects all in Meander turn on only meanderToggle.
                if (commonMotionState.HasValue)
                {
                    meanderToggle.isOn = commonMotionState.Value == CharacterMotionStateEnum.Meander;
                    holdPositionToggle.isOn = commonMotionState.Value == CharacterMotionStateEnum.HoldPosition;
                    followToggle.isOn = commonMotionState.Value is CharacterMotionStateEnum.FollowShip or CharacterMotionStateEnum.FollowObject;
                    combatMotionToggle.isOn = commonMotionState.Value == CharacterMotionStateEnum.AttackTarget;
                }
            }

            _pauseUiNotificationCueExecution = false;
        }

        /// <summary>
        /// Returns true only when two or more movable selected objects disagree on
        /// CurrentMotionState; objects that cannot move are ignored.
        /// </summary>
        private bool HasMixedMotionStates()
        {
            // First, collect only the objects that can move.
            var movableObjects = new List<SpawnedObject>();
            foreach (SpawnedObject spawnedObject in fdSensors.SelectedObjects)
            {
                if (spawnedObject == null)
                    continue;
                if (spawnedObject.NpcMotionState?.CanMove == true)
                {
                    movableObjects.Add(spawnedObject);
                }
            }

            // If there are one or zero movable objects, we consider the state "uniform."
            if (movableObjects.Count <= 1)
                return false;

            // Use the first movable object's state as our reference.
            CharacterMotionStateEnum firstState = movableObjects[0].NpcMotionState.CurrentMotionState;

            // If any other movable object has a different state, we have a mixed state.
            foreach (SpawnedObject spawnedObject in movableObjects)
            {
                // The first object is compared with itself too, which never returns true, so only
                // the later objects decide the result.
                if (spawnedObject.NpcMotionState.CurrentMotionState != firstState)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the shared state of all movable selected objects, or null when none can move or
        /// they disagree; it uses the same filter as HasMixedMotionStates, so the two always agree.
        /// </summary>
        private CharacterMotionStateEnum? GetCommonMotionState()
        {
            // First, collect only the objects that can move.
            var movableObjects = new List<SpawnedObject>();
            foreach (SpawnedObject spawnedObject in fdSensors.SelectedObjects)
            {
                if (spawnedObject == null)
                    continue;
                if (spawnedObject.NpcMotionState?.CanMove == true)
                {
                    movableObjects.Add(spawnedObject);
                }
            }

            // If no movable objects, return null.
            if (movableObjects.Count == 0)
                return null;

            // Use the first movable object's state as our reference.
            CharacterMotionStateEnum first = movableObjects[0].NpcMotionState.CurrentMotionState;

            foreach (SpawnedObject spawnedObject in movableObjects)
            {
                if (spawnedObject.NpcMotionState.CurrentMotionState != first)
                    return null;
            }

            return first;
        }

        private void OnMeanderToggleChanged(bool isOn)
        {
            // Only a toggle turning on acts; the off event that fires when the group moves to
            // another toggle sends nothing.
            if (_pauseUiNotificationCueExecution || !isOn)
                return;

            foreach (SpawnedObject spawnedObject in fdSensors.SelectedObjects)
            {
                // Each movable selected object gets its own cue by Id, with the enum name sent as
                // a string.
                if (spawnedObject == null || !(spawnedObject.NpcMotionState?.CanMove == true))
                    continue;
                Cue.CreateAndExecute(
                    "Character.SetMotionState",
                    new NpcMotionState.SetStateCue { state = CharacterMotionStateEnum.Meander.ToString() },
                    spawnedObject.Id
                );
            }
        }

        private void OnHoldPositionToggleChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution || !isOn)
                return;

            foreach (SpawnedObject spawnedObject in fdSensors.SelectedObjects)
            {
                if (spawnedObject == null || !(spawnedObject.NpcMotionState?.CanMove == true))
                    continue;
                Cue.CreateAndExecute(
                    "Character.SetMotionState",
                    new NpcMotionState.SetStateCue { state = CharacterMotionStateEnum.HoldPosition.ToString() },
                    spawnedObject.Id
                );
            }
        }

        private void OnFollowToggleChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution || !isOn)
                return;

            // No cue is sent here; the toggle only enters target-selection mode and opens the
            // picker, and the follow cue comes from the picker's ship button.
            fdSensors.SetClickMode(FdSensors.SensorClickMode.FollowTargetSelection);
            followTargetSelection.Show(false);
        }

        private void OnAttackMotionToggleChanged(bool isOn)
        {
            if (_pauseUiNotificationCueExecution || !isOn)
                return;

            fdSensors.SetClickMode(FdSensors.SensorClickMode.AttackMotionTargetSelection);
            attackMotionTargetSelection.Show(false);
        }

        private void OnNormalizedSpeedSliderChanged(float sliderValue)
        {
            if (_pauseUiNotificationCueExecution)
                return;

            foreach (SpawnedObject spawnedObject in fdSensors.SelectedObjects)
            {
                if (spawnedObject == null || !(spawnedObject.NpcMotionState?.CanMove == true))
                    continue;
                Cue.CreateAndExecute(
                    "Character.SetNormalizedSpeed",
                    new MultipurposeFloatValueCue { value = sliderValue },
                    spawnedObject.Id
                );
            }
        }

        private void OnCharacterSensorSpriteChanged(int objectId, Sprite newValue)
        {
            // Only sprite changes for the assigned ship matter, because the images always show
            // that ship.
            if (objectId != fdSensors.AssignedShip.Id)
                return;

            foreach (Image image in selectShipImages)
            {
                image.sprite = newValue;
            }
        }

        private void OnCloseFollowTargetSelection()
        {
            fdSensors.SetClickMode(FdSensors.SensorClickMode.Default);
            // Re-running the refresh with the stored selection brings the toggles back in line
            // with the objects' actual states when the picker closes without a choice.
            OnCharacterSelected(_selectedObject);
        }

        private void OnFollowShipButtonClicked()
        {
            foreach (SpawnedObject spawnedObject in fdSensors.SelectedObjects)
            {
                if (spawnedObject == null || !(spawnedObject.NpcMotionState?.CanMove == true))
                    continue;
                Cue.CreateAndExecute(
                    "Character.SetMotionState",
                    new NpcMotionState.SetStateCue { state = CharacterMotionStateEnum.FollowShip.ToString(), Id = fdSensors.AssignedShip.Id },
                    spawnedObject.Id
                );
            }

            // After sending, it leaves target-selection mode and refreshes the panel through the
            // same path as the close button.
            OnCloseFollowTargetSelection();
        }

        private void OnCloseAttackMotionTargetSelection()
        {
            fdSensors.SetClickMode(FdSensors.SensorClickMode.Default);
            OnCharacterSelected(_selectedObject);
        }

        private void OnAttackMotionShipButtonClicked()
        {
            foreach (SpawnedObject spawnedObject in fdSensors.SelectedObjects)
            {
                if (spawnedObject == null || !(spawnedObject.NpcMotionState?.CanMove == true))
                    continue;
                Cue.CreateAndExecute(
                    "Character.SetMotionState",
                    new NpcMotionState.SetStateCue { state = CharacterMotionStateEnum.AttackTarget.ToString(), Id = fdSensors.AssignedShip.Id },
                    spawnedObject.Id
                );
            }

            // Shares the follow path's ending: the click mode goes back to Default and the panel
            // refreshes from the stored selection.
            OnCloseAttackMotionTargetSelection();
        }

        private void OnSensorBackgroundButtonClicked()
        {
            // The blip container and the current mouse position go to FdSensors, which turns the
            // click into a go-to-point order.
            fdSensors.CharacterGoToPoint(blipContainer, Input.mousePosition);
        }
    }
}
