/*
 * Keeps a ship's sensor roster of spawned characters, keyed by id, and the current selection among
 * them, all driven by global signals. Awake subscribes to the click, spawn, despawn, per-character
 * change and blip-visibility signals, and OnDestroy removes that same set. Spawns and despawns
 * update the dictionary and raise events. Clicks, auto-selection and hiding blips all go through
 * SelectCharacter, which replaces the whole selection and raises the selected event. A change
 * signal for a selected character only sets a pending flag, so LateUpdate raises at most one
 * selected event per frame however many changes arrive.
 */
using EditorAttributes;
using System;
using UnityEngine;
using VALVATOR.CoreTypes;
using AYellowpaper.SerializedCollections;
using System.Collections.Generic;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using deVoid.Utils;

namespace VALVATOR.Ship.Shared
{
    /// <summary>
    /// Derived classes reach the roster and selection through protected members and the Raise
    /// helpers, and can override the despawn, click, visibility and AreBlipsVisible handlers.
    /// </summary>
    public class SensorsBase : MonoBehaviour
    {
        //-----------------------------------------------------------------------------------------------------
        //  Events
        //-----------------------------------------------------------------------------------------------------
        public event Action<SpawnedObject> OnCharacterSpawnedEvent;
        public event Action<SpawnedObject> OnCharacterDespawnedEvent;
        /// <summary>
        /// Raised with the new primary selection, or with null when the selection ends up empty,
        /// including when the own ship is refused as a target.
        /// </summary>
        public event Action<SpawnedObject> OnCharacterSelectedEvent;




        //-----------------------------------------------------------------------------------------------------
        //  Inspector Variables
        //-----------------------------------------------------------------------------------------------------
        [Header("Base Class References")]
        [SerializeField] protected AssignedShip assignedShip;
        /// <summary>
        /// Click signals whose blip type differs from this value are ignored by this instance.
        /// </summary>
        [SerializeField] private BlipType blipType;

        /// <summary>
        /// When on, a newly registered character is selected only if nothing is selected yet and
        /// AreBlipsVisible returns true.
        /// </summary>
        [SerializeField] protected bool autoSelectFirstCharacter = true;
        /// <summary>
        /// When off, SelectCharacter refuses any object whose Id equals assignedShip.Id.
        /// </summary>
        [SerializeField] protected bool allowTargetOwnShip = true;
        /// <summary>
        /// Written only by BlipVisibilityChanged for the assigned ship; setting it false also
        /// clears the selection.
        /// </summary>
        [SerializeField, ReadOnly] protected bool showBlips = true;






        //-----------------------------------------------------------------------------------------------------
        //  Private Variables
        //-----------------------------------------------------------------------------------------------------
        [Space(10)]
        [SerializeField] protected SerializedDictionary<int, SpawnedObject> spawnedObjects = new();
        /// <summary>
        /// The code in this class keeps at most one entry here, and index 0 is treated as the
        /// primary selection.
        /// </summary>
        [SerializeField, ReadOnly] protected List<SpawnedObject> selectedSpawnedObjects = new();

        public const float SensorScale = 0.25f;
        /// <summary>
        /// Set by RefreshSelectedCharacter and cleared in LateUpdate, so several property changes
        /// within one frame produce a single selected event.
        /// </summary>
        bool _refreshPending = false;

        public AssignedShip AssignedShip { get => assignedShip; }
        public SpawnedObject SelectedObject => GetPrimarySelectedObject();
        public IReadOnlyList<SpawnedObject> SelectedObjects => selectedSpawnedObjects;
        /// <summary>
        /// Stays null until assignedShip raises OnIdSet, and then holds whatever
        /// GetSpawnedObjectById returned for that id.
        /// </summary>
        public SpawnedObject AssignedShipSpawnedObject { get; private set; }

        //-----------------------------------------------------------------------------------------------------
        //  Unity Methods
        //-----------------------------------------------------------------------------------------------------
        //-----------------------------------------------------------------------------------------------------
        protected virtual void Awake()
        {
            // assignedShip must be assigned before Awake runs, because the OnIdSet subscription at
            // the end dereferences it.
            Signals.Get<CharacterClickedSignal>().AddListener(OnCharacterClicked);
            Signals.Get<CharacterSpawnedSignal>().AddListener(OnCharacterSpawned);
            Signals.Get<CharacterDespawnedSignal>().AddListener(OnCharacterDespawned);
            Signals.Get<CharacterNameChangedSignal>().AddListener(OnCharacterNameChanged);
            Signals.Get<CharacterClassificationChangedSignal>().AddListener(OnCharacterClassificationChanged);
            Signals.Get<CharacterDescriptionChangedSignal>().AddListener(OnCharacterDescriptionChanged);
            Signals.Get<CharacterSensorSpriteChangedSignal>().AddListener(OnCharacterSensorSpriteChanged);
            Signals.Get<CharacterSensorSpriteColorChangedSignal>().AddListener(OnCharacterSensorSpriteColorChanged);
            Signals.Get<CharacterIdentifiedByChangedSignal>().AddListener(OnCharacterIdentifiedByChanged);
            Signals.Get<CharacterDeepScannedByChangedSignal>().AddListener(OnCharacterDeepScannedByChanged);
            Signals.Get<CharacterHealthChangedSignal>().AddListener(OnCharacterHealthChanged);
            Signals.Get<CharacterMaxHealthChangedSignal>().AddListener(OnCharacterMaxHealthChanged);
            Signals.Get<CharacterShieldsChangedSignal>().AddListener(OnCharacterShieldsChanged);
            Signals.Get<CharacterMaxShieldsChangedSignal>().AddListener(OnCharacterMaxShieldsChanged);
            Signals.Get<SensorBlipVisibilityChangedSignal>().AddListener(BlipVisibilityChanged);

            assignedShip.OnIdSet += OnIdSet;
        }
        //-----------------------------------------------------------------------------------------------------
        protected virtual void OnDestroy()
        {
            // Mirrors Awake exactly, so any handler added there must also be removed here;
            // otherwise the signal keeps a reference to this destroyed component.
            Signals.Get<CharacterClickedSignal>().RemoveListener(OnCharacterClicked);
            Signals.Get<CharacterSpawnedSignal>().RemoveListener(OnCharacterSpawned);
            Signals.Get<CharacterDespawnedSignal>().RemoveListener(OnCharacterDespawned);
            Signals.Get<CharacterNameChangedSignal>().RemoveListener(OnCharacterNameChanged);
            Signals.Get<CharacterClassificationChangedSignal>().RemoveListener(OnCharacterClassificationChanged);
            Signals.Get<CharacterDescriptionChangedSignal>().RemoveListener(OnCharacterDescriptionChanged);
            Signals.Get<CharacterSensorSpriteChangedSignal>().RemoveListener(OnCharacterSensorSpriteChanged);
            Signals.Get<CharacterSensorSpriteColorChangedSignal>().RemoveListener(OnCharacterSensorSpriteColorChanged);
            Signals.Get<CharacterIdentifiedByChangedSignal>().RemoveListener(OnCharacterIdentifiedByChanged);
            Signals.Get<CharacterDeepScannedByChangedSignal>().RemoveListener(OnCharacterDeepScannedByChanged);
            Signals.Get<CharacterHealthChangedSignal>().RemoveListener(OnCharacterHealthChanged);
            Signals.Get<CharacterMaxHealthChangedSignal>().RemoveListener(OnCharacterMaxHealthChanged);
            Signals.Get<CharacterShieldsChangedSignal>().RemoveListener(OnCharacterShieldsChanged);
            Signals.Get<CharacterMaxShieldsChangedSignal>().RemoveListener(OnCharacterMaxShieldsChanged);
            Signals.Get<SensorBlipVisibilityChangedSignal>().RemoveListener(BlipVisibilityChanged);

            assignedShip.OnIdSet -= OnIdSet;
        }

        private void Start()
        {
            // Raises the selected event with null, so listeners start from an empty selection
            // before any existing objects are registered.
            SelectCharacter(null);
            // Objects already present are fed through the spawn handler, whose id check skips any
            // that a spawn signal registered between Awake and Start.
            foreach (var spawnedObject in FindObjectsByType<SpawnedObject>())
                OnCharacterSpawned(spawnedObject.Id, spawnedObject.gameObject);
        }

        private void OnIdSet(int id)
        {
            var match = SpawnedObject.GetSpawnedObjectById(id);
            AssignedShipSpawnedObject = match;
        }

        protected virtual void LateUpdate()
        {
            // Because this runs in LateUpdate, listeners see all of this frame's changes to the
            // selected character at once.
            if (_refreshPending)
            {
                _refreshPending = false;
                OnCharacterSelectedEvent?.Invoke(GetPrimarySelectedObject());
            }
        }

        //-----------------------------------------------------------------------------------------------------
        //  Message Handling Methods
        //-----------------------------------------------------------------------------------------------------
        private void OnCharacterSpawned(int id, GameObject spawnedGameObject)
        {
            // The GameObject carried by the signal is resolved to its SpawnedObject component; a
            // missing component is logged and the spawn is dropped.
            var spawnedObject = spawnedGameObject.GetComponent<SpawnedObject>();
            if (spawnedObject == null)
            {
                Debug.LogError($"[SensorsBase] Spawned object {spawnedGameObject.name} has no SpawnedObject component");
                return;
            }

            // A duplicate id keeps its first registration and raises no second spawn event.
            if (spawnedObjects.ContainsKey(id))
                return; // Already spawned

            spawnedObjects.Add(id, spawnedObject);
            OnCharacterSpawnedEvent?.Invoke(spawnedObject);

            // For example, with auto-select on, an empty selection and visible blips, the first
            // character registered becomes the target; later spawns leave it alone.
            if (!autoSelectFirstCharacter || selectedSpawnedObjects.Count != 0 || !AreBlipsVisible())
                return;

            SelectCharacter(spawnedObject);
        }

        //-----------------------------------------------------------------------------------------------------
        protected virtual void OnCharacterDespawned(int id)
        {
            // An unknown id is only logged, so a repeated despawn signal has no further effect.
            if (!spawnedObjects.ContainsKey(id))
            {
                Debug.LogWarning($"[SensorsBase] Attempted to despawn non-existent object with ID {id}");
                return;
            }

            var spawnedObject = spawnedObjects[id];
            spawnedObjects.Remove(id);

            // The despawn event fires while the object is still in the selection; the selected
            // event follows only if it was selected, carrying the next primary, or null once the
            // list is empty.
            OnCharacterDespawnedEvent?.Invoke(spawnedObject);
            if (selectedSpawnedObjects.Contains(spawnedObject))
            {
                selectedSpawnedObjects.Remove(spawnedObject);
                OnCharacterSelectedEvent?.Invoke(GetPrimarySelectedObject());
            }
        }

        //-----------------------------------------------------------------------------------------------------
        protected virtual void OnCharacterClicked(int id, BlipType clickedBlipType)
        {
            // The blip-type check comes before the lookup, so clicks meant for another sensor type
            // never produce the missing-object warning.
            if (clickedBlipType != blipType)
                return;

            if (!spawnedObjects.ContainsKey(id))
            {
                Debug.LogWarning($"[SensorsBase] Attempted to click non-existent object with ID {id}");
                return;
            }

            SelectCharacter(spawnedObjects[id]);
        }

        protected SpawnedObject GetPrimarySelectedObject()
        {
            // Returns null rather than throwing when nothing is selected.
            return selectedSpawnedObjects.Count > 0 ? selectedSpawnedObjects[0] : null;
        }

        protected void SelectCharacter(SpawnedObject spawnedObject)
        {
            // The selection is cleared first, so a refused own-ship target still drops the
            // previous target; for example, with own-ship targeting off and assigned ship id 5,
            // clicking id 5 empties the selection and raises null.
            selectedSpawnedObjects.Clear();

            if (spawnedObject != null)
            {
                if (!allowTargetOwnShip && spawnedObject.Id == assignedShip.Id)
                {
                    OnCharacterSelectedEvent?.Invoke(null);
                    return;
                }

                selectedSpawnedObjects.Add(spawnedObject);
            }

            // Passing null clears the selection and raises the event with null.
            OnCharacterSelectedEvent?.Invoke(spawnedObject);
        }

        //-----------------------------------------------------------------------------------------------------
        private void OnCharacterNameChanged(int id, string newValue)
        {
            // Each change handler ignores the new value and uses only the id, since listeners
            // re-read the selected object when the event fires.
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterClassificationChanged(int id, string newValue)
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterDescriptionChanged(int id, string newValue)
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterSensorSpriteChanged(int id, Sprite newValue)
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterSensorSpriteColorChanged(int id, string newValue)
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterHealthChanged(int id, float newValue)
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterMaxHealthChanged(int id, float newValue)
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterShieldsChanged(int id, float newValue)
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterMaxShieldsChanged(int id, float newValue )
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterIdentifiedByChanged(int id, List<int> value)
        {
            RefreshSelectedCharacter(id);
        }

        private void OnCharacterDeepScannedByChanged(int id, List<int> value)
        {
            RefreshSelectedCharacter(id);
        }

        protected void RefreshSelectedCharacter(int id)
        {
            var affected = false;
            // Null entries are skipped, and the scan stops at the first match because a single
            // match is enough to mark a refresh.
            foreach (var selected in selectedSpawnedObjects)
            {
                if (selected != null && selected.Id == id)
                {
                    affected = true;
                    break;
                }
            }

            if (affected)
                _refreshPending = true;
        }

        //-----------------------------------------------------------------------------------------------------
        protected void RaiseOnCharacterSpawnedEvent(SpawnedObject spawnedObject)
        {
            // Raises this event on behalf of derived classes, which cannot invoke an event
            // declared in this base class directly.
            OnCharacterSpawnedEvent?.Invoke(spawnedObject);
        }

        //-----------------------------------------------------------------------------------------------------
        protected void RaiseOnCharacterDespawnedEvent(SpawnedObject spawnedObject)
        {
            OnCharacterDespawnedEvent?.Invoke(spawnedObject);
        }

        //-----------------------------------------------------------------------------------------------------
        protected void RaiseOnCharacterSelectedEvent(SpawnedObject spawnedObject)
        {
            OnCharacterSelectedEvent?.Invoke(spawnedObject);
        }

        //-----------------------------------------------------------------------------------------------------
        protected virtual void BlipVisibilityChanged(int targetObjectId, bool value)
        {
            // Visibility signals for any other object id are ignored, so only the assigned ship's
            // blip setting affects this sensor.
            if (assignedShip.Id != targetObjectId)
                return;

            showBlips = value;
            if (!showBlips)
                SelectCharacter(null);
        }

        protected virtual bool AreBlipsVisible()
        {
            // Derived classes can override this to add conditions to the auto-select check in
            // OnCharacterSpawned.
            return showBlips;
        }
    }
}
