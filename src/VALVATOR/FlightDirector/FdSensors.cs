/*
 * Turns clicks on the Flight Director sensor display into selection changes and into motion or
 * combat orders for the selected characters. A click-mode value decides what the next click means.
 * In Default, a blip click selects the blip, or toggles it when Ctrl is held. In the
 * target-selection modes, a Cue goes to every selected character that can act on the clicked blip,
 * and the mode then falls back to Default. Clicks on empty sensor space go through
 * CalculateSensorPoint, which maps the screen point to a world position using the screen UI's view
 * angle and top-down flag. Listeners added in Awake and removed in OnDestroy pass each changed
 * character id to RefreshSelectedCharacter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.FlightDirector.UI;
using VALVATOR.NPCs.Spawning;
using VALVATOR.NPCs.Steering;
using VALVATOR.Scripting;
using VALVATOR.Ship.Shared;
using deVoid.Utils;
using EditorAttributes;
using UnityEngine;


namespace VALVATOR.FlightDirector
{
    /// <summary>
    /// Shares spawnedObjects and selectedSpawnedObjects with SensorsBase. Every command below reads
    /// the current selection list and ends by setting sensorClickMode back to Default.
    /// </summary>
    public class FdSensors : SensorsBase
    {
        /// <summary>
        /// Decides what the next sensor click means. Every mode except Default lasts for one click
        /// only, because each handler that consumes a click sets the mode back to Default.
        /// </summary>
        public enum SensorClickMode
        {
            Default,
            FollowTargetSelection,
            AttackMotionTargetSelection,
            AttackTargetSelection,
            RamTargetSelection,
            /// <summary>
            /// Also read by CharacterPatrolToPoint. In this mode a click on empty space patrols to
            /// that point, while a click on a blip patrols to the edge of that blip.
            /// </summary>
            PatrolWaypointSelection
        }

        /// <summary>
        /// Payload element for patrol cues. The builders below store world z in Y and world y in Z,
        /// so these fields do not follow the transform's axis order.
        /// </summary>
        private struct WaypointData
        {
            public float X;
            public float Y;
            public float Z;
        }
        
        /// <summary>
        /// The rect width of sensorBackground sets the scale in CalculateSensorPoint, so resizing
        /// this background changes the world distance a click maps to.
        /// </summary>
        [Header("Child Class References")]
        [SerializeField] private RectTransform sensorBackground;
        /// <summary>
        /// Supplies TopDownView and ViewAngleDegrees, which the point-click handlers read at the
        /// moment of each click.
        /// </summary>
        [SerializeField] private FdSensorScreenUi fdSensorScreenUi;

        /// <summary>
        /// Shown read-only in the Inspector. Change it through SetClickMode so that listeners of
        /// OnSensorClickModeChanged are told.
        /// </summary>
        [SerializeField, ReadOnly] private SensorClickMode sensorClickMode;

        /// <summary>
        /// Raised with the new mode, and only when the mode actually changes.
        /// </summary>
        public event Action<SensorClickMode> OnSensorClickModeChanged;
        
        #region Unity Methods

        /// <summary>
        /// Subscribes to fourteen character-state signals. Each one is paired with a RemoveListener
        /// in OnDestroy, so a signal added here needs its removal added there too.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            
            Signals.Get<CharacterHealthRegenRateChangedSignal>().AddListener(OnCharacterHealthRegenRateChanged);
            Signals.Get<CharacterHealthRegenEnabledChangedSignal>().AddListener(OnCharacterHealthRegenEnabledChanged);
            Signals.Get<CharacterDamageAbsorptionEnabledChangedSignal>().AddListener(OnCharacterDamageAbsorptionEnabledChanged);
            Signals.Get<CharacterShieldsRegenRateChangedSignal>().AddListener(OnCharacterShieldsRegenRateChanged);
            Signals.Get<CharacterShieldsRegenEnabledChangedSignal>().AddListener(OnCharacterShieldsRegenEnabledChanged);
            Signals.Get<CharacterMotionStateChangedSignal>().AddListener(OnCharacterMotionStateChanged);
            Signals.Get<CharacterNormalizedSpeedChangedSignal>().AddListener(OnCharacterNormalizedSpeedChanged);
            Signals.Get<CharacterNormalizedTurnSpeedChangedSignal>().AddListener(OnCharacterNormalizedTurnSpeedChanged);
            Signals.Get<CharacterCombatStateChangedSignal>().AddListener(OnCharacterCombatStateChanged);
            Signals.Get<CharacterLabelsChangedSignal>().AddListener(OnCharacterLabelsChanged);
            Signals.Get<CharacterEnemiesChangedSignal>().AddListener(OnCharacterEnemiesChanged);
            Signals.Get<CharacterWeaponsPercentChangedSignal>().AddListener(OnCharacterWeaponsPercentChanged);
            Signals.Get<CharacterShieldsPercentChangedSignal>().AddListener(OnCharacterShieldsPercentChanged);
            Signals.Get<CharacterEnginesPercentChangedSignal>().AddListener(OnCharacterEnginesPercentChanged);
        }
        
        /// <summary>
        /// Mirrors Awake one for one. A missed removal would leave the signal calling into a
        /// destroyed component.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            Signals.Get<CharacterHealthRegenRateChangedSignal>().RemoveListener(OnCharacterHealthRegenRateChanged);
            Signals.Get<CharacterHealthRegenEnabledChangedSignal>().RemoveListener(OnCharacterHealthRegenEnabledChanged);
            Signals.Get<CharacterDamageAbsorptionEnabledChangedSignal>().RemoveListener(OnCharacterDamageAbsorptionEnabledChanged);
            Signals.Get<CharacterShieldsRegenRateChangedSignal>().RemoveListener(OnCharacterShieldsRegenRateChanged);
            Signals.Get<CharacterShieldsRegenEnabledChangedSignal>().RemoveListener(OnCharacterShieldsRegenEnabledChanged);
            Signals.Get<CharacterMotionStateChangedSignal>().RemoveListener(OnCharacterMotionStateChanged);
            Signals.Get<CharacterNormalizedSpeedChangedSignal>().RemoveListener(OnCharacterNormalizedSpeedChanged);
            Signals.Get<CharacterNormalizedTurnSpeedChangedSignal>().RemoveListener(OnCharacterNormalizedTurnSpeedChanged);
            Signals.Get<CharacterCombatStateChangedSignal>().RemoveListener(OnCharacterCombatStateChanged);
            Signals.Get<CharacterLabelsChangedSignal>().RemoveListener(OnCharacterLabelsChanged);
            Signals.Get<CharacterEnemiesChangedSignal>().RemoveListener(OnCharacterEnemiesChanged);
            Signals.Get<CharacterWeaponsPercentChangedSignal>().RemoveListener(OnCharacterWeaponsPercentChanged);
            Signals.Get<CharacterShieldsPercentChangedSignal>().RemoveListener(OnCharacterShieldsPercentChanged);
            Signals.Get<CharacterEnginesPercentChangedSignal>().RemoveListener(OnCharacterEnginesPercentChanged);
        }

        #endregion Unity Methods
        
        #region Event Receivers

        /// <summary>
        /// Resets the click mode when a despawn empties a selection that included this character.
        /// wasSelected stays false for an id not found in spawnedObjects, so an unknown id never
        /// changes the mode. Example: with selection {A}, if A despawns and the base call leaves
        /// the selection empty, the mode returns to Default; if B despawns while only A is
        /// selected, the mode is kept.
        /// </summary>
        protected override void OnCharacterDespawned(int id)
        {
            // Check if the despawned character was part of the current selection BEFORE calling base
            var wasSelected = false;
            if (spawnedObjects.ContainsKey(id))
            {
                var despawnedObject = spawnedObjects[id];
                wasSelected = selectedSpawnedObjects.Contains(despawnedObject);
            }
            
            // Let base class handle the actual despawning and destruction
            base.OnCharacterDespawned(id);
            
            // Reset the click mode when no characters are selected anymore
            if (wasSelected && selectedSpawnedObjects.Count == 0)
            {
                SetClickMode(SensorClickMode.Default);
            }
        }

        /// <summary>
        /// Stores the value every time but raises OnSensorClickModeChanged only on a real change.
        /// Setting Default while already in Default is therefore silent.
        /// </summary>
        internal void SetClickMode(SensorClickMode newValue)
        {
            var settingChanged = sensorClickMode != newValue;

            sensorClickMode = newValue;

            if (settingChanged)
            {
                OnSensorClickModeChanged?.Invoke(sensorClickMode);
            }
        }

        /// <summary>
        /// Handles a blip click according to the current mode. Blips of other types are ignored,
        /// and an unknown id only logs a warning, leaving the mode as it was. In a target-selection
        /// mode, the clicked id becomes the target for the whole selection instead of changing the
        /// selection.
        /// </summary>
        protected override void OnCharacterClicked(int id, BlipType blipType)
        {
            // Only handle character clicks
            if (blipType != BlipType.FlightDirector) return;
            
            if (!spawnedObjects.ContainsKey(id))
            {
                Debug.LogWarning($"[FdSensors] Attempted to click non-existent object with ID {id}");

                return;
            }

            var clickedObject = spawnedObjects[id];

            switch (sensorClickMode)
            {
                // Ctrl+click adds or removes the blip and keeps the rest of the selection. A plain
                // click hands over to the base class's single selection.
                case SensorClickMode.Default:
                    // Check for multi-select modifier keys (left or right Ctrl)
                    if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                    {
                        ToggleCharacterSelection(clickedObject);
                    }
                    else
                    {
                        base.SelectCharacter(clickedObject);
                    }

                    break;

                case SensorClickMode.FollowTargetSelection:
                    CharacterFollowTarget(id);

                    break;

                case SensorClickMode.RamTargetSelection:
                    CharacterRamTarget(id);

                    break;

                case SensorClickMode.PatrolWaypointSelection:
                    CharacterPatrolToTarget(id);

                    break;

                case SensorClickMode.AttackMotionTargetSelection:
                    CharacterAttackMotionTarget(id);

                    break;

                case SensorClickMode.AttackTargetSelection:
                    CharacterAttackTarget(id);

                    break;

                // Every current enum value has a case, so this branch logs only for a
                // SensorClickMode value that has no case here or for an out-of-range cast.
                default:
                    Debug.LogError($"[FdSensors] Unknown sensor click mode: {sensorClickMode}");

                    break;
            }
        }

        /// <summary>
        /// Each of these handlers drops the new value and passes only the id on, so
        /// RefreshSelectedCharacter gets the same call whichever property changed.
        /// </summary>
        private void OnCharacterHealthRegenRateChanged(int id, float newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterHealthRegenEnabledChanged(int id, bool newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterShieldsRegenRateChanged(int id, float newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterShieldsRegenEnabledChanged(int id, bool newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterDamageAbsorptionEnabledChanged(int id, bool newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterMotionStateChanged(int id, int newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterNormalizedSpeedChanged(int id, float newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterNormalizedTurnSpeedChanged(int id, float newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterCombatStateChanged(int id, int newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterLabelsChanged(int id, List<string> newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterEnemiesChanged(int id, List<string> newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterWeaponsPercentChanged(int id, float newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterShieldsPercentChanged(int id, float newValue) =>
            RefreshSelectedCharacter(id);

        private void OnCharacterEnginesPercentChanged(int id, float newValue) =>
            RefreshSelectedCharacter(id);

        #endregion Event Receivers

        #region Character/Character Instance Controls

        /// <summary>
        /// Replaces the whole selection with the given list, keeping its order. Raises the
        /// selection event once, with whatever GetPrimarySelectedObject returns for the new list.
        /// </summary>
        internal void SelectCharacters(List<SpawnedObject> newSpawnedObjects)
        {
            selectedSpawnedObjects.Clear();
            selectedSpawnedObjects.AddRange(newSpawnedObjects);

            // Use base class method to raise the event
            RaiseOnCharacterSelectedEvent(GetPrimarySelectedObject());
        }

        // Toggle a character's selection state (for ctrl+click multi-select)
        private void ToggleCharacterSelection(SpawnedObject spawnedObject)
        {
            // A null object changes nothing and raises no event.
            if (spawnedObject == null) return;

            // Membership decides the direction: a selected object is removed, and any other object
            // is appended at the end. The event is raised afterwards even if the selection is now
            // empty.
            if (selectedSpawnedObjects.Contains(spawnedObject))
            {
                selectedSpawnedObjects.Remove(spawnedObject);
            }
            else
            {
                selectedSpawnedObjects.Add(spawnedObject);
            }

            // Raise selection event
            RaiseOnCharacterSelectedEvent(GetPrimarySelectedObject());
        }

        // Add a character to the current selection without clearing existing selections
        internal void AddToSelection(SpawnedObject spawnedObject)
        {
            // Null and already-selected objects return without raising the event, so repeated
            // calls never create a duplicate entry.
            if (spawnedObject == null || selectedSpawnedObjects.Contains(spawnedObject))
                return;

            selectedSpawnedObjects.Add(spawnedObject);
            RaiseOnCharacterSelectedEvent(GetPrimarySelectedObject());
        }

        /// <summary>
        /// Sends the Following motion state, with the clicked id, to each selected character that
        /// can move. The third argument routes the cue to that character. The null-conditional
        /// check skips null entries, characters with no motion state and those with CanMove false.
        /// The mode resets even if no character took the order.
        /// </summary>
        private void CharacterFollowTarget(int id)
        {
            foreach (var selectedSpawnedObject in selectedSpawnedObjects)
            {
                // Skip objects that don't support motion states (temporary fix)
                if (selectedSpawnedObject?.NpcMotionState?.CanMove != true)
                    continue;
                
                Cue.CreateAndExecute("Character.SetMotionState",
                                     new { state = (int)CharacterMotionStateEnum.Following, Id = id },
                                     selectedSpawnedObject.Id);
            }
            SetClickMode(SensorClickMode.Default);
        }

        /// <summary>
        /// Same pattern as CharacterFollowTarget, but with the Ramming state.
        /// </summary>
        private void CharacterRamTarget(int id)
        {
            foreach (var selectedSpawnedObject in selectedSpawnedObjects)
            {
                // Skip objects that don't support motion states (temporary fix)
                if (selectedSpawnedObject?.NpcMotionState?.CanMove != true)
                    continue;
                
                Cue.CreateAndExecute("Character.SetMotionState",
                                     new { state = (int)CharacterMotionStateEnum.Ramming, Id = id },
                                     selectedSpawnedObject.Id);
            }
            SetClickMode(SensorClickMode.Default);
        }

        /// <summary>
        /// Same pattern, with the AttackingMotionTarget state. CharacterAttackTarget also calls
        /// this method after sending its combat cues.
        /// </summary>
        private void CharacterAttackMotionTarget(int id)
        {
            foreach (var selectedSpawnedObject in selectedSpawnedObjects)
            {
                // Skip objects that don't support motion states (temporary fix)
                if (selectedSpawnedObject?.NpcMotionState?.CanMove != true)
                    continue;
                
                Cue.CreateAndExecute("Character.SetMotionState",
                                     new { state = (int)CharacterMotionStateEnum.AttackingMotionTarget, Id = id },
                                     selectedSpawnedObject.Id);
            }

            SetClickMode(SensorClickMode.Default);
        }

        /// <summary>
        /// Makes two passes over the selection. First, characters that can attack get the Attacking
        /// combat state; then CharacterAttackMotionTarget sends AttackingMotionTarget to those that
        /// can move. A character that can attack but not move gets only the combat order, and one
        /// that can move but not attack gets only the motion order.
        /// </summary>
        private void CharacterAttackTarget(int id)
        {
            foreach (var selectedSpawnedObject in selectedSpawnedObjects)
            {
                // Skip objects that don't support combat states (temporary fix)
                if (selectedSpawnedObject?.NpcCombatState?.CanAttack != true)
                    continue;
                
                Cue.CreateAndExecute("Character.SetCombatState",
                                     new { state = (int)CharacterCombatStateEnum.Attacking, Id = id },
                                     selectedSpawnedObject.Id);
            }
            
            // Resetting here and again inside CharacterAttackMotionTarget raises the change event
            // only once, because the second call finds Default already set.
            SetClickMode(SensorClickMode.Default);

            CharacterAttackMotionTarget(id);
        }

        /// <summary>
        /// Handles a click on empty sensor space while in FollowTargetSelection: each movable
        /// selected character gets HoldingPosition at the clicked point. In any other mode it
        /// returns at once and leaves the mode unchanged.
        /// </summary>
        internal void CharacterGoToPoint(RectTransform blipContainer, Vector3 mousePosition)
        {
            if (sensorClickMode != SensorClickMode.FollowTargetSelection) return;

            foreach (var selectedSpawnedObject in selectedSpawnedObjects)
            {
                // Skip objects that don't support motion states (temporary fix)
                if (selectedSpawnedObject?.NpcMotionState?.CanMove != true)
                    continue;
                
                // The axis the 2D display cannot show is taken from the character's own position:
                // world y in top-down view, world z otherwise. The same click can therefore give
                // each character a different point at its own height or depth.
                var hiddenCoordinate = fdSensorScreenUi.TopDownView
                                           ? selectedSpawnedObject.transform.position.y
                                           : selectedSpawnedObject.transform.position.z;

                var worldPosition = CalculateSensorPoint(blipContainer,
                                                         hiddenCoordinate,
                                                         mousePosition,
                                                         fdSensorScreenUi.ViewAngleDegrees);

                // Create a position object
                var position = new
                {
                    x = worldPosition.x,
                    y = worldPosition.y,
                    z = worldPosition.z
                };

                // Send the cue
                Cue.CreateAndExecute("Character.SetMotionState",
                                     new { state = (int)CharacterMotionStateEnum.HoldingPosition, Point = position },
                                     selectedSpawnedObject.Id);
            }

            SetClickMode(SensorClickMode.Default);
        }

        /// <summary>
        /// Builds a two-point patrol for each movable selected character: out to the edge of the
        /// clicked target, then back to where the character stands now. If
        /// SpawnedObject.GetSpawnedObjectById cannot find the target id, the method logs an error
        /// and only resets the mode.
        /// </summary>
        private void CharacterPatrolToTarget(int id)
        {
            var targetSpawnedObject = SpawnedObject.GetSpawnedObjectById(id);

            if (targetSpawnedObject == null)
            {
                Debug.LogError($"[FdSensors] CharacterPatrolToTarget: Target object with ID {id} not found");

                SetClickMode(SensorClickMode.Default);

                return;
            }

            // Calculate the boundary radius (distance from center to edge) of the target
            var targetRadius = SteeringHelpers.CalculateObjectRadius(targetSpawnedObject.transform);

            // The target radius is computed once, and each ship's own radius is added to it, so
            // the first waypoint sits where the two bounds just touch. Example: a target at the
            // origin with radius 10 and a ship at (30, 0, 0) with radius 5 give direction (1, 0,
            // 0) and a first waypoint at (15, 0, 0). A ship at the target's exact centre gets a
            // zero direction from normalized, so its first waypoint is the target centre.
            foreach (var selectedSpawnedObject in selectedSpawnedObjects)
            {
                // Skip objects that don't support motion states (temporary fix)
                if (selectedSpawnedObject?.NpcMotionState?.CanMove != true)
                    continue;
                
                // Calculate the boundary radius of the selected ship
                var selectedShipRadius = SteeringHelpers.CalculateObjectRadius(selectedSpawnedObject.transform);
                
                // Calculate direction from target to selected ship
                var directionToSelected = (selectedSpawnedObject.transform.position - targetSpawnedObject.transform.position).normalized;
                
                // Calculate closest valid position: target center + unit direction * (target radius + selected ship radius)
                var closestAllowedPosition = targetSpawnedObject.transform.position + 
                                           directionToSelected * (targetRadius + selectedShipRadius);
                
                // Create waypoints in the correct order for patrol:
                // 1. First waypoint: The closest position to the target that the selected ship should move to immediately
                // 2. Second waypoint: The current ship's starting position (for patrol return)
                var firstWaypoint = new WaypointData
                {
                    X = closestAllowedPosition.x,
                    Y = closestAllowedPosition.z,
                    Z = closestAllowedPosition.y
                };
                // The return leg uses the ship's position at the time of the click, with the same
                // y/z swap as the first waypoint.
                var secondWaypoint = new WaypointData
                {
                    X = selectedSpawnedObject.transform.position.x,
                    Y = selectedSpawnedObject.transform.position.z,
                    Z = selectedSpawnedObject.transform.position.y
                };
                // Order matters: element 0 is visited first, and element 1 is the return point.
                var waypoints = new[] { firstWaypoint, secondWaypoint };

                // Send the cue
                Cue.CreateAndExecute("Character.SetMotionState",
                                     new { state = (int)CharacterMotionStateEnum.Patrolling, waypoints = waypoints },
                                     selectedSpawnedObject.Id);
            }

            SetClickMode(SensorClickMode.Default);
        }

        /// <summary>
        /// Counterpart of CharacterPatrolToTarget for a click on empty space. It acts only in
        /// PatrolWaypointSelection, converts the screen point to a world point for each character,
        /// and sends a two-waypoint patrol from the clicked point back to the character's current
        /// position.
        /// </summary>
        internal void CharacterPatrolToPoint(RectTransform blipContainer, Vector3 mousePosition)
        {
            if (sensorClickMode != SensorClickMode.PatrolWaypointSelection) return;

            foreach (var selectedSpawnedObject in selectedSpawnedObjects)
            {
                // Skip objects that don't support motion states (temporary fix)
                if (selectedSpawnedObject?.NpcMotionState?.CanMove != true)
                    continue;
                
                // Same hidden-axis choice as CharacterGoToPoint, so the clicked point keeps each
                // character's own height or depth.
                var hiddenCoordinate = fdSensorScreenUi.TopDownView
                                           ? selectedSpawnedObject.transform.position.y
                                           : selectedSpawnedObject.transform.position.z;

                var firstWaypointPosition = CalculateSensorPoint(blipContainer,
                                                                 hiddenCoordinate,
                                                                 mousePosition,
                                                                 fdSensorScreenUi.ViewAngleDegrees);

                // Create waypoints array in the correct order for patrol:
                // 1. First waypoint: The clicked position
                // 2. Second waypoint: The ship's current position
                var firstWaypoint = new WaypointData
                {
                    X = firstWaypointPosition.x,
                    Y = firstWaypointPosition.z,
                    Z = firstWaypointPosition.y
                };
                var secondWaypoint = new WaypointData
                {
                    X = selectedSpawnedObject.transform.position.x,
                    Y = selectedSpawnedObject.transform.position.z,
                    Z = selectedSpawnedObject.transform.position.y
                };
                var waypoints = new[] { firstWaypoint, secondWaypoint };

                // Send the cue
                Cue.CreateAndExecute("Character.SetMotionState",
                                     new { state = (int)CharacterMotionStateEnum.Patrolling, waypoints = waypoints },
                                     selectedSpawnedObject.Id);
            }

            SetClickMode(SensorClickMode.Default);
        }

        /// <summary>
        /// Maps a screen point over blipContainer to a world position. The point is made local to
        /// the container, divided by the container's size, then scaled by sensorBackground width /
        /// 0.25 to give the two visible sensor values A and B. A becomes world x directly, and B is
        /// solved for one remaining axis using the view angle and the caller's hiddenCoordinate.
        /// Example: a background width of 100 gives a scale of 400, so a point at 0.1 of the
        /// container width yields x = 40.
        /// </summary>
        internal Vector3 CalculateSensorPoint(RectTransform blipContainer,
                                              float hiddenCoordinate,
                                              Vector3 mousePosition,
                                              float viewAngleDegrees)
        {
            var worldPosition = Vector3.zero;

            // Get position in local space of reticle container
            // Use null for the camera to indicate we're using a screen space overlay canvas
            RectTransformUtility.ScreenPointToLocalPointInRectangle(blipContainer,
                                                                    mousePosition,
                                                                    null,
                                                                    out var localPoint);

            // Normalize to 0-1 range
            var normalizedMousePos = new Vector3(localPoint.x / blipContainer.rect.width,
                                                 localPoint.y / blipContainer.rect.height,
                                                 0f);

            // Scale by sensor background width
            var sensorScale = sensorBackground.rect.width / 0.25f;

            // Both values use the width-based scale, so a container whose height differs from its
            // width does not change the scale applied to B.
            var sensorValueA = normalizedMousePos.x * sensorScale;
            var sensorValueB = normalizedMousePos.y * sensorScale;

            // Convert angle from degrees to radians for trigonometric calculations
            var viewAngleRadians = viewAngleDegrees * Mathf.Deg2Rad;

            // Calculate direction vector components using trigonometry
            var xComponent = Mathf.Cos(viewAngleRadians);
            var yComponent = Mathf.Sin(viewAngleRadians);

            // Explicitly calculate x, y, z coordinates based on which direction has larger component
            if (xComponent > yComponent)
            {
                // X direction is dominant
                worldPosition.x = sensorValueA;
                // In this branch, where cos is larger than sin, the hidden value fills world y and
                // z is solved from B = z·cos + y·sin. Example: angle 0 gives cos 1 and sin 0, so z
                // = B. At angle 30 with B = 100 and hidden 20, z = (100 − 10) / 0.866 ≈ 103.9.
                worldPosition.y = hiddenCoordinate;
                worldPosition.z = (sensorValueB - (hiddenCoordinate * yComponent)) / xComponent;
            }
            else
            {
                // Y direction is dominant
                worldPosition.x = sensorValueA;
                // Reached when sin is at least cos; the hidden value fills world z and y is solved
                // from B = y·sin + z·cos. Example: angle 90 gives sin 1 and cos about 0, so y ≈ B.
                worldPosition.y = (sensorValueB - (hiddenCoordinate * xComponent)) / yComponent;
                worldPosition.z = hiddenCoordinate;
            }

            return worldPosition;
        }

        #endregion Character-Level Controls
        
        #region Abstract Method Implementations

        /// <summary>
        /// Acts only for this sensor's own ship id; other ids are ignored.
        /// </summary>
        protected override void BlipVisibilityChanged(int targetObjectId, bool value)
        {
            if (assignedShip.Id != targetObjectId) return;

            showBlips = value;
        }

        /// <summary>
        /// Returns true on every call.
        /// </summary>
        protected override bool AreBlipsVisible() => true;

        #endregion Abstract Method Implementations
    }
}
