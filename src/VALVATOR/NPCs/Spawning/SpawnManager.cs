/*
 * Keeps a registry of network-spawned ship and character objects, keyed by an integer from a
 * counter, and creates and removes them in response to signals it listens to while enabled. When
 * the server-start signal arrives, it loads the stage scene additively or reuses it if it is
 * already loaded. Once configs are ready, it spawns the player ship and runs the default script.
 * Despawn requests and stage clearing are queued and drained in Update a fixed number per frame,
 * so large batches are spread across frames. Spawned objects receive this manager through
 * OnSpawned.
 */
using System;
using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using EditorAttributes;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace VALVATOR.NPCs.Spawning
{
    public class SpawnManager : MonoBehaviour
    {
        [SerializeField]
        [SceneDropdown]
        private string stageScene;

        [SerializeField]
        private GameObject shipPrefab;

        [SerializeField]
        private GameObject characterPrefab;

        [SerializeField]
        private GameObject projectilePrefab;
        [SerializeField]
        [Space(10)]
        private CharacterLoader characterLoader;
        [SerializeField]
        [Space(10)]
        private SerializedDictionary<int, GameObject> spawnedObjects = new();
        /// <summary>
        /// Counter for dynamic ids. Ids start at 0 and only increase here, so an id freed by
        /// RemoveObject is not handed out again.
        /// </summary>
        private int _nextObjectId = 0;
        /// <summary>
        /// True only while OnStageLoaded is attached to SceneManager.sceneLoaded. It prevents a
        /// double subscription and lets UnsubscribeFromStageLoaded skip the detach when nothing is
        /// attached.
        /// </summary>
        private bool _isWaitingForStageLoad;
        /// <summary>
        /// Set once InitialSetup has been started for the current server start, so a repeated
        /// stage-load event cannot spawn a second player ship. OnConnectedToServer resets it.
        /// </summary>
        private bool _initialSetupStarted;

        private readonly Queue<string> _despawnByCharacterIdQueue = new();
        private readonly Queue<int> _despawnByDynamicIdQueue = new();
        private readonly Queue<GameObject> _clearStageDestroyQueue = new();
        /// <summary>
        /// The two despawn queues share this one budget, so at most one despawn runs per frame in
        /// total.
        /// </summary>
        private const int DespawnsPerFrame = 1;
        private const int ClearStageObjectsPerFrame = 1;
        /// <summary>
        /// The destroy delay is this base second plus a per-object offset of 0 to 23 sixtieths of a
        /// second; see GetStaggeredDestroyDelay.
        /// </summary>
        private const float DespawnDestroyDelay = 1f;
        private const int DestroyStaggerBuckets = 24;
        private const float DestroyStaggerStep = 1f / 60f;

        private void OnEnable()
        {
            Signals.Get<OnServerStartedSignal>().AddListener(OnConnectedToServer);
            Signals.Get<SpawnCharacterRequestedSignal>().AddListener(SpawnCharacter);
            Signals.Get<RequestSpawnedGameObjectSignal>().AddListener(GetSpawnedGameObject);
            Signals.Get<RequestClearStageSignal>().AddListener(ClearStage);
            Signals.Get<QueueDespawnByCharacterIdSignal>().AddListener(OnQueueDespawnByCharacterId);
            Signals.Get<QueueDespawnByDynamicIdSignal>().AddListener(OnQueueDespawnByDynamicId);
        }

        private void OnDisable()
        {
            Signals.Get<OnServerStartedSignal>().RemoveListener(OnConnectedToServer);
            Signals.Get<SpawnCharacterRequestedSignal>().RemoveListener(SpawnCharacter);
            Signals.Get<RequestSpawnedGameObjectSignal>().RemoveListener(GetSpawnedGameObject);
            Signals.Get<RequestClearStageSignal>().RemoveListener(ClearStage);
            Signals.Get<QueueDespawnByCharacterIdSignal>().RemoveListener(OnQueueDespawnByCharacterId);
            Signals.Get<QueueDespawnByDynamicIdSignal>().RemoveListener(OnQueueDespawnByDynamicId);
            // Also drops a pending sceneLoaded handler, so a disabled manager does not react to a
            // later stage load.
            UnsubscribeFromStageLoaded();
        }

        private void Start()
        {
            // Register the query service once the signal bus is guaranteed to be initialized.
            SpawnedObjectQuery.Register(new SpawnedObjectQueryService());
        }

        /// <summary>
        /// Despawns are processed before stage clearing on each frame, and each advances by its own
        /// per-frame budget.
        /// </summary>
        private void Update()
        {
            ProcessDespawnQueues();
            ProcessClearStageQueue();
        }

        /// <summary>
        /// Despawn requests are only queued here, and ProcessDespawnQueues does the actual work on
        /// a later Update.
        /// </summary>
        private void OnQueueDespawnByCharacterId(string characterId)
        {
            _despawnByCharacterIdQueue.Enqueue(characterId);
        }

        private void OnQueueDespawnByDynamicId(int targetObjectId)
        {
            _despawnByDynamicIdQueue.Enqueue(targetObjectId);
        }

        /// <summary>
        /// The dynamic-id queue runs only when the character-id queue has left budget unused. With
        /// a budget of 1, three character ids and one dynamic id take four frames, and the dynamic
        /// one goes last.
        /// </summary>
        private void ProcessDespawnQueues()
        {
            var processed = 0;

            while (_despawnByCharacterIdQueue.Count > 0 && processed < DespawnsPerFrame)
            {
                var characterId = _despawnByCharacterIdQueue.Dequeue();
                DespawnByCharacterIdImmediate(characterId);
                processed++;
            }

            while (_despawnByDynamicIdQueue.Count > 0 && processed < DespawnsPerFrame)
            {
                var targetObjectId = _despawnByDynamicIdQueue.Dequeue();
                DespawnByDynamicIdImmediate(targetObjectId);
                processed++;
            }
        }

        private void ProcessClearStageQueue()
        {
            var processed = 0;

            // Entries whose object was destroyed after being queued still use up the per-frame
            // budget.
            while (_clearStageDestroyQueue.Count > 0 && processed < ClearStageObjectsPerFrame)
            {
                var rootObj = _clearStageDestroyQueue.Dequeue();
                if (rootObj != null)
                {
                    DestroyRootObject(rootObj);
                }

                processed++;
            }
        }

        /// <summary>
        /// Scans the registry linearly and despawns only the first object whose character state has
        /// a matching CharacterId. A duplicate character id therefore needs one request per object.
        /// No match means nothing happens, and this method does not remove the registry entry
        /// itself.
        /// </summary>
        private void DespawnByCharacterIdImmediate(string characterId)
        {
            foreach (var kvp in spawnedObjects)
            {
                var spawnedObject = kvp.Value?.GetComponent<SpawnedObject>();
                if (spawnedObject != null && spawnedObject.CharacterState?.CharacterId == characterId)
                {
                    ExecuteDespawn(kvp.Value);
                    return;
                }
            }
        }

        /// <summary>
        /// Unknown ids are ignored silently.
        /// </summary>
        private void DespawnByDynamicIdImmediate(int targetObjectId)
        {
            if (spawnedObjects.TryGetValue(targetObjectId, out var go))
            {
                ExecuteDespawn(go);
            }
        }

        /// <summary>
        /// Calls the despawn RPC first, then schedules local destruction after at least one second,
        /// so the object still exists for a while after the RPC call.
        /// </summary>
        private void ExecuteDespawn(GameObject spawnedObjectGo)
        {
            if (spawnedObjectGo == null)
            {
                return;
            }

            var spawnedObject = spawnedObjectGo.GetComponent<SpawnedObject>();
            if (spawnedObject != null)
            {
                spawnedObject.ExecuteDespawnRpc();
            }

            // Objects without a SpawnedObject are still destroyed, using the plain one-second
            // delay.
            Destroy(spawnedObjectGo, GetStaggeredDestroyDelay(spawnedObject));
        }

        /// <summary>
        /// Server-owned networked roots go through NetworkServer.Destroy so Mirror removes them on
        /// clients as well. Anything else is destroyed only locally.
        /// </summary>
        private void DestroyRootObject(GameObject rootObj)
        {
            if (rootObj == null)
            {
                return;
            }

            if (NetworkServer.active && rootObj.TryGetComponent<NetworkIdentity>(out var identity) && identity.isServer)
            {
                NetworkServer.Destroy(rootObj);
                return;
            }

            Destroy(rootObj);
        }

        /// <summary>
        /// Example: Id 50 gives bucket 50 % 24 = 2, so the delay is 1 + 2/60 ≈ 1.033 s. Id -5 gives
        /// bucket 5, so the delay is about 1.083 s. Ids that differ by less than 24 land in
        /// different buckets, and their destruction is spread across frames.
        /// </summary>
        private static float GetStaggeredDestroyDelay(SpawnedObject spawnedObject)
        {
            if (spawnedObject == null)
            {
                return DespawnDestroyDelay;
            }

            var bucket = Mathf.Abs(spawnedObject.Id) % DestroyStaggerBuckets;
            return DespawnDestroyDelay + (bucket * DestroyStaggerStep);
        }

        /// <summary>
        /// If the stage is already loaded, setup continues directly. Otherwise the method
        /// subscribes to sceneLoaded (at most once) and requests an additive load.
        /// </summary>
        private void OnConnectedToServer()
        {
            _initialSetupStarted = false;

            var stageSceneForClient = SceneManager.GetSceneByName(stageScene);
            if (stageSceneForClient.isLoaded)
            {
                OnStageLoaded(stageSceneForClient, LoadSceneMode.Additive);
                return;
            }

            if (!_isWaitingForStageLoad)
            {
                SceneManager.sceneLoaded += OnStageLoaded;
                _isWaitingForStageLoad = true;
            }

            // The load finishes on a later frame, so setup continues in OnStageLoaded.
            SceneManager.LoadScene(stageScene, LoadSceneMode.Additive);
        }

        /// <summary>
        /// Loads of other scenes are ignored. The handler detaches before the setup check, so it
        /// handles at most one stage load per wait.
        /// </summary>
        private void OnStageLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != stageScene)
            {
                return;
            }

            UnsubscribeFromStageLoaded();

            if (_initialSetupStarted)
            {
                return;
            }

            _initialSetupStarted = true;

            // With the stage active, objects instantiated later without a parent go into it, and
            // ClearStage matches objects by that scene.
            SceneManager.SetActiveScene(SceneManager.GetSceneByName(stageScene));
            InitialSetup().Forget();
        }

        private void UnsubscribeFromStageLoaded()
        {
            if (!_isWaitingForStageLoad)
            {
                return;
            }

            SceneManager.sceneLoaded -= OnStageLoaded;
            _isWaitingForStageLoad = false;
        }

        /// <summary>
        /// The 0 stored here and dispatched below equals the ship's dynamic id only when it is the
        /// first object spawned, since GetNextId starts at 0.
        /// </summary>
        private async UniTaskVoid InitialSetup()
        {
            SessionPrefs.SetInt("Assigned Ship ID", 0); // This is the ship that the player will control.
            var shipId = ConfigManager.GetSelectedShipConfigId();
            SessionPrefs.SetString("Assigned Ship Config ID", shipId);
            // A headless start has no menu that waits for the ship configs and the scripts to load.
            await ConfigManager.Instance.GetConfigsStatusAsync();

            // The lookup runs after the config status await, so it reads configs that have
            // finished loading.
            var shipConfig = ShipConfigManager.Instance.GetShipConfigById(shipId);
            // Copying the ship config fields into a CharacterConfig lets the ship go through the
            // same SpawnObject path as characters.
            var characterConfig = new CharacterConfig
            {
                id = shipId,
                name = shipConfig.name,
                classification = shipConfig.classification,
                description = shipConfig.description,
                CommSignal = shipConfig.communications.commSignal,
                appearance = shipConfig.appearance,
                labels = shipConfig.labels
            };
            // The ship spawns at the origin with no rotation, no warp-in and a fresh Guid.
            SpawnObject(shipPrefab, characterConfig, Vector3.zero, Vector3.zero, false, Guid.NewGuid());
            Signals.Get<InitializeShipSignal>().Dispatch(0, shipId, shipConfig);
            // Small delay to ensure the ship is fully spawned and initialized before triggering the script.
            await UniTask.Delay(100);
            Cue.CreateAndExecute("Scripts.TriggerScriptFromFile", new { id = ConfigManager.SelectedDefaultScriptId });
            Cue.CreateAndExecute("Character.AddLabel", new { label = "PlayerShip" });
        }

        /// <summary>
        /// An unknown id logs a warning and spawns nothing. With overrides, the config is a
        /// modified clone, and the Guid comes from the overrides when one is set; otherwise a new
        /// Guid is used.
        /// </summary>
        private void SpawnCharacter(SpawnCharacterInfo info)
        {
            var characterConfig = characterLoader.GetCharacterConfigForId(info.Id);
            if (characterConfig == null)
            {
                Debug.LogWarning($"[{nameof(SpawnManager)}] Cannot find character with ID {info.Id}.");
                return;
            }

            var guid = Guid.NewGuid();
            if (info.Overrides != null)
            {
                characterConfig = ApplyOverrides(info.Id, characterConfig, info.Overrides);
                guid = info.Overrides.Guid ?? Guid.NewGuid();
            }
            SpawnObject(characterPrefab, characterConfig, info.Position, info.Rotation, info.WarpIn, guid);
        }

        /// <summary>
        /// Takes the next dynamic id, swaps the incoming y and z, instantiates and network-spawns
        /// the prefab, registers it, then hands the id and config to its SpawnedObject. Example:
        /// input position (1, 2, 3) becomes (1, 3, 2).
        /// </summary>
        private void SpawnObject(GameObject prefab, CharacterConfig characterConfig, Vector3 position, Vector3 rotationVector, bool warpIn, Guid guid)
        {
            var dynamicId = GetNextId();
            // Have to flip y and z axis since we're not using it ourselves.
            position = new Vector3(position.x, position.z, position.y);
            var spawnPosition = position;
            if (warpIn)
            {
                // Warp-in places the object 100000 units along +x. SetCharacterDetails still
                // receives the swapped position without this offset.
                spawnPosition = position + (Vector3.right * 100000f);
            }

            var rot = Quaternion.Euler(rotationVector);
            // Scale is uniform, taken from the config's Size, or from CharacterConfig.DefaultSize
            // when Size is null.
            var scale = Vector3.one * (characterConfig.Size ?? CharacterConfig.DefaultSize);

            var go = Instantiate(prefab, spawnPosition, rot);
            go.transform.localScale = scale;
            // Scale is set before NetworkServer.Spawn, so the spawn message sent to clients
            // carries it.
            NetworkServer.Spawn(go);

            // The prefab must carry a SpawnedObject, because OnSpawned below is called without a
            // null check.
            var spawnedObject = go.GetComponent<SpawnedObject>();
            // Dictionary.Add throws on a duplicate key; keys come from the increasing counter, so
            // each is new.
            spawnedObjects.Add(dynamicId, go);

            // Do this before we pass on config info.
            spawnedObject.OnSpawned(dynamicId, guid, this);

            // Passing on config info.
            spawnedObject.CharacterState?.SetCharacterDetails(characterConfig, position, warpIn);
        }


        private int GetNextId() => _nextObjectId++;

        /// <summary>
        /// Always answers through the callback; an unknown id yields a null GameObject.
        /// </summary>
        private void GetSpawnedGameObject(int id, Action<int, GameObject> callback)
        {
            spawnedObjects.TryGetValue(id, out var spawnedObject);
            callback(id, spawnedObject);
        }

        /// <summary>
        /// Removing an id that is not registered does nothing.
        /// </summary>
        internal void RemoveObject(int id)
        {
            spawnedObjects.Remove(id, out _);
        }

        /// <summary>
        /// Works in two phases: registry entries are removed at once, while root objects are queued
        /// for destruction across later frames. Player ships are kept in both phases. If the stage
        /// is not loaded, it only logs a warning.
        /// </summary>
        private void ClearStage()
        {
            var stageSceneInfo = SceneManager.GetSceneByName(stageScene);

            if (!stageSceneInfo.isLoaded)
            {
                Debug.LogWarning($"[{nameof(SpawnManager)}] {stageScene} scene is not loaded.");
                return;
            }

            // Keep registry state in sync with stage unloads.
            var idsFromStage = new List<int>();
            foreach (var kvp in spawnedObjects)
            {
                // An entry is dropped when its object is gone, or when it is in the stage scene
                // and is not the player ship, because && binds tighter than ||. Objects in other
                // scenes stay registered.
                if (kvp.Value == null || kvp.Value.scene == stageSceneInfo && kvp.Value.GetComponent<SpawnedObject>()?.IsPlayerShip != true)
                {
                    idsFromStage.Add(kvp.Key);
                }
            }

            // Removal happens in a separate loop, because changing the dictionary while
            // enumerating it would throw.
            foreach (var id in idsFromStage)
            {
                spawnedObjects.Remove(id);
            }

            foreach (var rootObj in stageSceneInfo.GetRootGameObjects())
            {
                // Only root objects are queued, since children go with their root. A player ship
                // is recognized only when its SpawnedObject is on the root itself.
                if (rootObj == null || rootObj.GetComponent<SpawnedObject>()?.IsPlayerShip == true)
                {
                    continue;
                }

                _clearStageDestroyQueue.Enqueue(rootObj);
            }

            Debug.Log($"[{nameof(SpawnManager)}] Queued clearing of all root objects from {stageScene} over multiple frames.");
        }

        /// <summary>
        /// Clones the config through a JSON round trip so the loader's instance stays unchanged.
        /// Empty strings and null values leave a field as it was. If either step fails, a warning
        /// is logged and the original config is used without overrides.
        /// </summary>
        private static CharacterConfig ApplyOverrides(string characterId, CharacterConfig characterConfig, CharacterSpawnOverrides overrides)
        {
            if (JsonHelper.TrySerializeObject(characterConfig, out string serialized) &&
                JsonHelper.TryDeserializeObject(serialized, out CharacterConfig overriddenConfig))
            {
                if (!string.IsNullOrEmpty(overrides.name))
                {
                    overriddenConfig.name = overrides.name;
                }

                if (!string.IsNullOrEmpty(overrides.classification))
                {
                    overriddenConfig.classification = overrides.classification;
                }

                if (overrides.CommSignal.HasValue)
                {
                    overriddenConfig.CommSignal = overrides.CommSignal;
                }

                if (overrides.Size.HasValue)
                {
                    overriddenConfig.Size = overrides.Size;
                }

                if (overrides.MaxHealth.HasValue)
                {
                    // Requires the cloned config to have non-null health and shields objects.
                    overriddenConfig.health.MaxValue = overrides.MaxHealth;
                }

                if (overrides.Health.HasValue)
                {
                    overriddenConfig.health.Value = overrides.Health;
                }

                if (overrides.MaxShields.HasValue)
                {
                    overriddenConfig.shields.MaxValue = overrides.MaxShields;
                }

                if (overrides.Shields.HasValue)
                {
                    overriddenConfig.shields.Value = overrides.Shields;
                }

                return overriddenConfig;
            }

            Debug.LogWarning($"[{nameof(SpawnManager)}] Failed to clone config for character {characterId}. Spawning without overrides.");
            return characterConfig;
        }

        /// <summary>
        /// Editor context-menu helper that logs every registry key.
        /// </summary>
        [ContextMenu("Print Keys")]
        private void PrintKeys()
        {
            Debug.Log($"[{nameof(SpawnManager)}] Keys: [{string.Join(",", spawnedObjects.Keys)}]");
        }

        /// <summary>
        /// Carries the assigned ship id, the ship config id and the ship config, and is dispatched
        /// from InitialSetup right after the player ship spawns.
        /// </summary>
        public class InitializeShipSignal : ASignal<int, string, ShipConfig>
        {
        }
    }
}
