/*
 * Tracks which spawned characters with an active comm signal this ship's antenna knows of, which
 * of them are currently within comm range, and one selected target. Global signal listeners
 * registered in Awake feed in comm-signal, despawn, identification and range changes. Nothing is
 * added until the assigned ship has an id; then existing objects are scanned and a loop refreshes
 * the in-range set about once a second. commTargetsInRange is kept as a subset of allCommTargets,
 * and each addition or removal in either raises its matching event. The selection is checked every
 * frame and cleared once its target falls out of range.
 */
using System;
using System.Collections.Generic;

using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;

using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;

using EditorAttributes;

using UnityEngine;

using Signals = deVoid.Utils.Signals;

namespace VALVATOR.Ship.Shared
{
    public class CommunicationsAntenna : MonoBehaviour
    {
        public AssignedShip AssignedShip => assignedShip;
        public float MaxCommRange => maxCommRange;
        /// <summary>
        /// Clamped on read, so a signal can store a value above the maximum (5000 with max 3000
        /// reads as 3000), and that value takes effect again if the maximum later rises.
        /// </summary>
        public float CurrentCommRange => Mathf.Clamp(currentCommRange, 0, maxCommRange);

        [SerializeField] protected AssignedShip assignedShip;
        [Space(10)]
        [SerializeField] private float maxCommRange = 3000;
        [SerializeField] private float currentCommRange = 3000;
        /// <summary>
        /// -1 means nothing is selected; SelectCharacter keeps this in step with selectedObject so
        /// id-based handlers can compare ids without touching the object.
        /// </summary>
        [SerializeField, ReadOnly] private int selectedObjectId = -1;
        [Space(10)]
        [SerializeField, ReadOnly] private SpawnedObject selectedObject;

        [Space(10)]
        [SerializeField] protected SerializedDictionary<int, SpawnedObject> allCommTargets = new();
        [SerializeField] protected SerializedDictionary<int, SpawnedObject> commTargetsInRange = new();

        /// <summary>
        /// The ship's own object, resolved in OnIdSet; every range check measures from its position
        /// and reports out of range while it is null.
        /// </summary>
        private SpawnedObject _assignedShipSpawnedObject;

        /// <summary>
        /// Milliseconds between in-range refreshes.
        /// </summary>
        private const int SlowUpdateInterval = 1000;
        /// <summary>
        /// Frames waited before the first refresh, offsetting this loop from other components that
        /// poll on the same schedule.
        /// </summary>
        private const int SlowUpdateFrameStagger = 11;

        public event Action<SpawnedObject> OnCommSignalAddedEvent;
        public event Action<SpawnedObject> OnCommSignalRemovedEvent;
        public event Action<SpawnedObject> OnCommSignalInRangeAddedEvent;
        public event Action<SpawnedObject> OnCommSignalInRangeRemovedEvent;
        public event Action<SpawnedObject> OnCharacterSelectedEvent;

        public SpawnedObject SelectedObject => selectedObject;

        private void Awake()
        {
            Signals.Get<CharacterCommSignalChangedSignal>()
                .AddListener(OnCommSignalChanged);

            Signals.Get<CharacterIdentifiedByChangedSignal>()
                .AddListener(OnIdentifiedByChanged);

            Signals.Get<CharacterDespawnedSignal>()
                .AddListener(OnCharacterDespawned);

            Signals.Get<CurrentCommRangeChangedSignal>()
                .AddListener(CurrentCommRangeChanged);

            Signals.Get<MaxCommRangeChangedSignal>()
                .AddListener(MaxCommRangeChanged);

            // Each subscription here is removed in OnDestroy, so the static signal hubs hold no
            // handlers of a destroyed antenna.
            assignedShip.OnIdSet += OnIdSet;
        }

        private void OnDestroy()
        {
            Signals.Get<CharacterCommSignalChangedSignal>()
                .RemoveListener(OnCommSignalChanged);

            Signals.Get<CharacterIdentifiedByChangedSignal>()
                .RemoveListener(OnIdentifiedByChanged);

            Signals.Get<CharacterDespawnedSignal>()
                .RemoveListener(OnCharacterDespawned);

            Signals.Get<CurrentCommRangeChangedSignal>()
                .RemoveListener(CurrentCommRangeChanged);

            Signals.Get<MaxCommRangeChangedSignal>()
                .RemoveListener(MaxCommRangeChanged);

            assignedShip.OnIdSet -= OnIdSet;
        }

        private void LateUpdate()
        {
            ReleaseSelectionIfOutOfRange();
        }

        /// <summary>
        /// Replays each existing object's current signal through OnCommSignalChanged, treating a
        /// missing CharacterState as off, so targets that appeared before the ship had an id are
        /// picked up; the refresh loop starts only after this seeding.
        /// </summary>
        private void OnIdSet(int id)
        {
            _assignedShipSpawnedObject = SpawnedObject
                .GetSpawnedObjectById(id);

            var spawnedObjects = FindObjectsByType<SpawnedObject>();

            foreach (var spawnedObject in spawnedObjects) {
                var characterCommSignal = spawnedObject.CharacterState?.CommSignal ?? false;
                OnCommSignalChanged(spawnedObject.Id, characterCommSignal);
            }

            SlowUpdateAsync().Forget();
        }

        private async UniTaskVoid SlowUpdateAsync() {
            // Cancels when this component is destroyed, which ends both the initial frame wait and
            // the repeating delay.
            var token = this.GetCancellationTokenOnDestroy();

            // Stagger from other comms/sensors
            await UniTask.DelayFrame(SlowUpdateFrameStagger, cancellationToken: token);

            while (!token.IsCancellationRequested) {
                UpdateSignalsBasedOnCommRange();
                await UniTask.Delay(SlowUpdateInterval, cancellationToken: token);
            }
        }

        /// <summary>
        /// Compares each known target's range test with its in-range membership: newly in range is
        /// added and announced, newly out is removed and announced, and unchanged targets raise
        /// nothing.
        /// </summary>
        private void UpdateSignalsBasedOnCommRange()
        {
            foreach (var o in allCommTargets.Values) {
                if (IsWithinCommRange(o)) {
                    if (commTargetsInRange.ContainsKey(o.Id)) {
                        continue;
                    }

                    commTargetsInRange.Add(o.Id, o);
                    OnCommSignalInRangeAddedEvent?.Invoke(o);
                    continue;
                }

                if (!commTargetsInRange.ContainsKey(o.Id)) {
                    continue;
                }

                commTargetsInRange.Remove(o.Id);
                OnCommSignalInRangeRemovedEvent?.Invoke(o);
            }
        }

        /// <summary>
        /// Ignored until the ship has an id. Turning off a known target is handled as a despawn;
        /// turning on adds only if the object resolves, has a real id, is not the ship itself, is
        /// not already known, and has a CharacterState.
        /// </summary>
        private void OnCommSignalChanged(int id, bool commSignal)
        {
            if (assignedShip.Id == -1) {
                return;
            }

            if (!commSignal && allCommTargets.ContainsKey(id)) {
                OnCharacterDespawned(id);
                return;
            }

            var spawnedObject = SpawnedObject.GetSpawnedObjectById(id);

            if (spawnedObject == null) {
                return;
            }

            if (spawnedObject.Id == -1) {
                return;
            }

            if (spawnedObject.Id == assignedShip.Id) {
                return;
            }

            if (allCommTargets.ContainsKey(id)) {
                return;
            }

            var characterState = spawnedObject.CharacterState;

            if (characterState == null) {
                return;
            }

            // Uses the object's live CommSignal rather than the commSignal argument to decide
            // whether to add it.
            if (characterState.CommSignal) {
                allCommTargets.Add(id, spawnedObject);
                OnCommSignalAddedEvent?.Invoke(spawnedObject);
            }
        }

        /// <summary>
        /// Runs every LateUpdate, so the selection is dropped on the first frame its target is out
        /// of range rather than waiting for the slow loop.
        /// </summary>
        private void ReleaseSelectionIfOutOfRange()
        {
            if (selectedObject == null || selectedObject.transform == null) {
                return;
            }

            // Release selection if target leaves detection range
            if (!IsWithinCommRange(selectedObject)) {
                SelectCharacter(null);
            }
        }

        private bool IsWithinCommRange(SpawnedObject other)
        {
            if (_assignedShipSpawnedObject == null
                || _assignedShipSpawnedObject.transform == null
                || other == null
                || other.transform == null
            ) {
                return false;
            }

            var antennaPosition = _assignedShipSpawnedObject.transform.position;
            var targetPosition = other.transform.position;
            var toTargetSqr = (targetPosition - antennaPosition).sqrMagnitude;
            // Detectability scales the range per target: range 3000 with detectability 0.5 gives
            // 1500, squared 2,250,000; a target 1600 away gives 2,560,000 and is out. Comparing
            // squares avoids a square root.
            var adjustedRange = CurrentCommRange * other.CharacterState.Detectability;
            var adjustedRangeSqr = adjustedRange * adjustedRange;

            return toTargetSqr <= adjustedRangeSqr;
        }

        /// <summary>
        /// When the selected character's identification changes, the same object is selected again
        /// so OnCharacterSelectedEvent fires and listeners refresh their view of it.
        /// </summary>
        private void OnIdentifiedByChanged(int id, List<int> newIdentifiedBy)
        {
            if (selectedObjectId == id) {
                SelectCharacter(SpawnedObject
                    .GetSpawnedObjectById(id)
                );
            }
        }

        private void OnCharacterDespawned(int id)
        {
            if (!allCommTargets.ContainsKey(id)) {
                return;
            }

            // The selection is cleared before the removal events, so their listeners already see
            // no selection.
            if (id == selectedObjectId) {
                SelectCharacter(null);
            }

            var target = allCommTargets[id];
            allCommTargets.Remove(id);
            OnCommSignalRemovedEvent?.Invoke(target);

            // Remove returns false for targets that were known but not in range, which then raise
            // only the general removal event.
            if (!commTargetsInRange.Remove(id)) {
                return;
            }

            OnCommSignalInRangeRemovedEvent?.Invoke(target);
        }

        /// <summary>
        /// Passing null clears the selection and resets the id to -1; the event fires for every
        /// call, even when the selection is unchanged.
        /// </summary>
        public void SelectCharacter(SpawnedObject selection)
        {
            this.selectedObject = selection;
            OnCharacterSelectedEvent?.Invoke(selection);

            if (selection != null) {
                selectedObjectId = selection.Id;
                return;
            }

            selectedObjectId = -1;
        }

        private void CurrentCommRangeChanged(int targetObjectId, float value)
        {
            // Range signals are broadcast for any object, so only those carrying this ship's id
            // are applied.
            if (assignedShip.Id != targetObjectId) {
                return;
            }

            currentCommRange = value;
        }

        private void MaxCommRangeChanged(int targetObjectId, float value)
        {
            if (assignedShip.Id != targetObjectId) {
                return;
            }

            // Lowering the maximum below the current value shrinks CurrentCommRange at once
            // through the clamp.
            maxCommRange = value;
        }
    }
}
