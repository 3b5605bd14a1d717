/*
 * Saves the game state to JSON snapshot files and loads it back, driven by signals. On save, it
 * asks other listeners for ship, spawned-object and server data, collects them into one
 * SnapshotSaveData, keeps one backup of any existing file and writes the new file under the
 * content pack's Snapshots folder. On load, it resolves a name or relative path to a file and
 * parses it. It then restores the ships and, if `options.characters` is set, clears the stage,
 * respawns characters in batches and reapplies their states by guid. Server data is restored last.
 * A cancellable loop writes an autosave every three minutes, `_loadingInProgress` drops
 * overlapping loads, and `snapshotData` is shared by the save, load and character-restore steps.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using EditorAttributes;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;

namespace VALVATOR.SaveSystem
{
    public class SaveManager : MonoBehaviour
    {
        /// <summary>
        /// Goes through SanitizeSnapshotPath like any other name, so it ends up as
        /// Snapshots/Autosave.json. It is also compared against the requested name to silence the
        /// archive warning.
        /// </summary>
        private const string AutoSaveFileName = "Autosave.json";
        /// <summary>
        /// In seconds; the loop multiplies by 1000, so each wait is 180000 ms.
        /// </summary>
        private const int AutosaveInterval = 3 * 60; // 3 minutes
        /// <summary>
        /// With 45 saved objects, the loaders yield one frame after the 20th and after the 40th
        /// object.
        /// </summary>
        private const int CharactersToLoadPerFrame = 20; // limit KCC spawns per frame to avoid hitches

        [Space(10)]
        [SerializeField]
        [ReadOnly]
        private SnapshotSaveData snapshotData;

        [SerializeField]
        private LoadSnapshotOptions autosaveLoadOptions = new LoadSnapshotOptions();

        /// <summary>
        /// Set for the whole of LoadSnapshotAsync; load requests that arrive meanwhile are dropped,
        /// not queued.
        /// </summary>
        private bool _loadingInProgress;
        private string _snapshotsFolderPath;
        /// <summary>
        /// Belongs to the current autosave loop and is replaced each time RestartAutosaveLoop runs.
        /// </summary>
        private CancellationTokenSource _autosaveCts;

        private void Awake()
        {
            Signals.Get<SaveSnapshotRequestedSignal>().AddListener(SaveSnapshot);
            Signals.Get<LoadSnapshotRequestedSignal>().AddListener(LoadSnapshot);
            Signals.Get<LoadLastAutosaveRequestedSignal>().AddListener(LoadAutoSave);
        }

        private void OnDestroy()
        {
            // Stops the pending autosave delay so the loop cannot write after this component is
            // gone.
            _autosaveCts?.Cancel();
            _autosaveCts?.Dispose();

            Signals.Get<SaveSnapshotRequestedSignal>().RemoveListener(SaveSnapshot);
            Signals.Get<LoadSnapshotRequestedSignal>().RemoveListener(LoadSnapshot);
            Signals.Get<LoadLastAutosaveRequestedSignal>().RemoveListener(LoadAutoSave);
        }

        private void Start()
        {
            // Save and load both build paths from this folder, so they expect Start to have run
            // first.
            _snapshotsFolderPath = Path.Combine(ConfigManager.ContentPackPath, "Snapshots");
            RestartAutosaveLoop();
        }

        private void RestartAutosaveLoop()
        {
            // Cancels the old loop before starting a new one, which also resets the timer. Loading
            // the autosave therefore pushes the next autosave a full interval away.
            _autosaveCts?.Cancel();
            _autosaveCts?.Dispose();
            _autosaveCts = new CancellationTokenSource();
            AutoSaveLoopAsync(_autosaveCts.Token).Forget();
        }

        private async UniTaskVoid AutoSaveLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Cancelling the token ends this wait with an exception, which ends the loop. The
                // check below covers a cancel that arrives just as the delay finishes. Because the
                // save is awaited, the next interval starts only after the write completes.
                await UniTask.Delay(AutosaveInterval * 1000, cancellationToken: token);
                if (!token.IsCancellationRequested)
                    await SaveSnapshotAsync(AutoSaveFileName);
            }
        }

        #region Save

        /// <summary>
        /// Signal handler. A null or empty name produces a timestamped file.
        /// </summary>
        private void SaveSnapshot(string snapshotFileName = null)
        {
            SaveSnapshotAsync(snapshotFileName).Forget();
        }

        private async UniTask SaveSnapshotAsync(string snapshotFileName = null)
        {
            // A fresh object on each save, so lists left over from an earlier save or load are not
            // appended to.
            snapshotData = new SnapshotSaveData();

            // Each listener that answers adds its data through the callback. Only data handed over
            // before Dispatch returns reaches the file, because serialization follows directly.
            Signals.Get<RequestSaveShipDataSignal>()
                .Dispatch(data => { snapshotData.ships.Add(data); });

            Signals.Get<RequestSaveSpawnedObjectDataSignal>()
                .Dispatch(data => { snapshotData.spawnedObjects.Add(data); });

            // `server` is a single value, so if several listeners answer, the last one wins.
            Signals.Get<RequestSaveServerDataSignal>()
                .Dispatch(data => { snapshotData.server = data; });


            if (!JsonHelper.TrySerializeObject(snapshotData, out var serializedData))
            {
                Debug.LogError("[SaveManager] SaveSnapshot: Failed to serialize snapshot data.");
                return;
            }

            if (string.IsNullOrEmpty(snapshotFileName))
            {
                var now = System.DateTime.Now;
                // Minute resolution: two unnamed saves within the same minute get the same
                // Snapshot_yyyy_MM_dd_HH_mm.json name, so the first is archived as _prev by the
                // step below.
                var dateString = now.ToString("yyyy_MM_dd_HH_mm");
                snapshotFileName = $"Snapshot_{dateString}.json";
            }

            // Returns an absolute path inside the snapshots folder with .json appended, or null if
            // the name is unusable.
            var path = SanitizeSnapshotPath(snapshotFileName);
            if (path == null)
            {
                Debug.LogError($"[SaveManager] SaveSnapshot: Invalid snapshot file name '{snapshotFileName}'.");
                return;
            }

            var directory = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(directory))
                return;
            FileUtilities.EnsureDirectoryExists(directory);

            // Keeps one backup per name. Saving "run" twice leaves run.json and run_prev.json; a
            // third save deletes run_prev.json, renames run.json to run_prev.json, then writes the
            // new file. The autosave rotates the same way, but without the warning.
            if (File.Exists(path))
            {
                var archivedPath = Path.Combine(
                    directory,
                    $"{Path.GetFileNameWithoutExtension(path)}_prev{Path.GetExtension(path)}");
                if (File.Exists(archivedPath))
                    File.Delete(archivedPath);

                File.Move(path, archivedPath);
                if (!string.Equals(snapshotFileName, AutoSaveFileName, System.StringComparison.OrdinalIgnoreCase))
                    Debug.LogWarning($"[SaveManager] Snapshot file already exists. Renamed to {Path.GetFileName(archivedPath)}.");
            }

            // The write happens only after archiving, so the old file is already moved aside when
            // the new one is created.
            await FileUtilities.WriteToFileAsync(path, serializedData);
        }

        #endregion

        #region Load

        /// <summary>
        /// Signal handler; `options` is passed through unchanged to the ship and server listeners.
        /// </summary>
        private void LoadSnapshot(string snapshotFileName, LoadSnapshotOptions options)
        {
            LoadSnapshotAsync(snapshotFileName, options).Forget();
        }

        private async UniTask LoadSnapshotAsync(string snapshotFileName, LoadSnapshotOptions options)
        {
            // Returns before setting the flag, so a dropped request does not affect the load that
            // is already running.
            if (_loadingInProgress)
                return;
            if (string.IsNullOrEmpty(snapshotFileName))
            {
                Debug.LogError("[SaveManager] LoadSnapshot: Snapshot file name is null or empty.");
                return;
            }

            _loadingInProgress = true;
            try
            {
                string path;
                // A name containing a separator is treated as a relative path under the snapshots
                // folder and must exist exactly there. A plain name gets .json appended and is
                // looked up directly, then searched for in subfolders.
                if (snapshotFileName.NormalizePathSeparators().Contains(Path.DirectorySeparatorChar))
                {
                    path = SanitizeSnapshotPath(snapshotFileName);
                    if (path == null)
                    {
                        Debug.LogError($"[SaveManager] LoadSnapshot: Invalid snapshot path '{snapshotFileName}'.");
                        _loadingInProgress = false;
                        return;
                    }
                    if (!File.Exists(path))
                    {
                        Debug.LogError($"[SaveManager] LoadSnapshot: File not found: {path}");
                        _loadingInProgress = false;
                        return;
                    }
                }
                else
                {
                    // The check is case-sensitive, so "save.JSON" becomes "save.JSON.json".
                    if (!snapshotFileName.EndsWith(".json"))
                        snapshotFileName += ".json";

                    var directPath = Path.Combine(_snapshotsFolderPath, snapshotFileName);
                    if (File.Exists(directPath))
                    {
                        path = directPath;
                    }
                    else
                    {
                        // For example, "run" finds Snapshots/Campaign/run.json when
                        // Snapshots/run.json does not exist. GetFiles returns results in no
                        // defined order, so "first" means whichever file the file system lists
                        // first.
                        var searchResults = Directory.GetFiles(_snapshotsFolderPath, snapshotFileName, SearchOption.AllDirectories);
                        if (searchResults.Length == 0) 
                        {
                            Debug.LogError($"[SaveManager] LoadSnapshot: File not found: {snapshotFileName}");
                            _loadingInProgress = false;
                            return;
                        }
                        if (searchResults.Length > 1)
                            Debug.LogWarning($"[SaveManager] LoadSnapshot: Multiple files found for '{snapshotFileName}', using first match.");

                        path = searchResults[0];
                    }
                }

                var snapshotParsed = false;
                // `snapshotParsed` stays false unless the callback runs and deserialization
                // succeeds; in that case the load stops just below.
                await FileUtilities.TryReadFromFileAsync(path, (content) =>
                {
                    if (!JsonHelper.TryDeserializeObject<SnapshotSaveData>(content, out var data))
                    {
                        Debug.LogError($"[SaveManager] Failed to parse snapshot data: {path}.");
                        _loadingInProgress = false;
                        return;
                    }

                    snapshotData = data;
                    snapshotParsed = true;
                });

                if (!snapshotParsed)
                {
                    _loadingInProgress = false;
                    return;
                }

                // Ships are restored before the stage is cleared. The fixed frame waits that
                // follow give listeners time to act; nothing here waits for them to report
                // completion.
                foreach (var ship in snapshotData.ships)
                {
                    Signals.Get<RequestLoadShipDataSignal>().Dispatch(ship, options);
                }

                // Wait for 4 frames to ensure ships are loaded
                await UniTask.DelayFrame(4);

                if (options.characters)
                {
                    // The object count is taken before clearing and then used as a number of
                    // frames to wait. With 30 objects, the load waits 30 frames plus one second
                    // before spawning.
                    var identifiableObjects = Object.FindObjectsByType<IdentifiableObject>();
                    // Clear current stage
                    Cue.CreateAndExecute("Stage.ClearStage", new {});
                    await UniTask.DelayFrame(identifiableObjects.Length);

                    // wait one extra second to make sure all objects are destroyed
                    await UniTask.Delay(1000);

                    // Every character is spawned before any state is applied, because the state
                    // loaders look up other characters by guid as targets, towers and scanners.
                    await LoadCharacters();

                    // wait for 4 frame to ensure characters are loaded
                    await UniTask.DelayFrame(4);

                    await LoadCharacterStates();
                }

                // Server data is restored last whether or not characters were loaded.
                Signals.Get<RequestLoadServerDataSignal>().Dispatch(snapshotData.server, options);
                _loadingInProgress = false;
            }
            finally
            {
                // Resets the flag even when an exception escapes, for example from the file
                // search, so a failed load does not block later loads.
                _loadingInProgress = false;
            }
        }

        /// <summary>
        /// Splits on separators, strips invalid file-name characters from each segment, drops blank
        /// and ".." segments, appends .json and resolves the result under the snapshots folder. For
        /// example, "../saves/run" becomes Snapshots/saves/run.json, and "/tmp/x" loses its empty
        /// first segment and becomes Snapshots/tmp/x.json. Returns null when nothing is left or the
        /// result escapes the folder.
        /// </summary>
        private string SanitizeSnapshotPath(string snapshotFileName)
        {
            if (string.IsNullOrEmpty(snapshotFileName))
                return null;

            snapshotFileName = snapshotFileName.NormalizePathSeparators();
            
            var invalidChars = Path.GetInvalidFileNameChars();
            var pathParts = snapshotFileName.Split(Path.DirectorySeparatorChar);
            for (var i = 0; i < pathParts.Length; i++)
            {
                pathParts[i] = new string(pathParts[i].AsValueEnumerable().Where(c => !invalidChars.AsValueEnumerable().Contains(c)).ToArray());
            }
            
            // A "." segment is not removed here, but GetFullPath below collapses it.
            var sanitizedParts = pathParts.AsValueEnumerable().Where(p => !string.IsNullOrWhiteSpace(p) && p != "..").ToArray();
            if (sanitizedParts.Length == 0)
                return null;
            snapshotFileName = Path.Combine(sanitizedParts);
            
            if (!snapshotFileName.EndsWith(".json"))
                snapshotFileName += ".json";
            
            var resolvedPath = Path.GetFullPath(Path.Combine(_snapshotsFolderPath, snapshotFileName));
            var resolvedRoot = Path.GetFullPath(_snapshotsFolderPath);
            // The trailing separator matters. With a root of /a/Snapshots, a path resolving to
            // /a/Snapshots2/x.json does not start with "/a/Snapshots/" and is rejected.
            if (!resolvedPath.StartsWith(resolvedRoot + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogError($"[SaveManager] Path '{snapshotFileName}' resolves outside the snapshots folder.");
                NotificationHelper.Create("Invalid Path", 
                    $"The path '{snapshotFileName}' resolves outside the snapshots folder.", 
                    "View");
                return null;
            }

            return resolvedPath;
        }
        
        /// <summary>
        /// Restarts the timer first so no autosave fires shortly after the autosave is loaded, then
        /// loads it with the serialized `autosaveLoadOptions`.
        /// </summary>
        private void LoadAutoSave()
        {
            RestartAutosaveLoop();
            LoadSnapshotAsync(AutoSaveFileName, autosaveLoadOptions).Forget();
        }

        /// <summary>
        /// Spawns one character per saved object through the Stage.SpawnCharacter cue, carrying the
        /// saved identity, guid, health and shield values as overrides.
        /// </summary>
        private async UniTask LoadCharacters()
        {
            var characetersLoaded = 0;
            foreach (var data in snapshotData.spawnedObjects)
            {
                var overrides = new CharacterSpawnOverrides()
                {
                    name = data.name,
                    classification = data.classification,
                    CommSignal = data.commSignal,
                    Size = data.size,
                    Guid = data.guid,
                    MaxHealth = data.maxHealth,
                    Health = data.health,
                    MaxShields = data.maxShields,
                    Shields = data.shields,
                };

                // Position y and z are swapped but rotation is not: a stored position of (1,2,3)
                // is sent as (1,3,2).
                var pos = new { x = data.position.x, y = data.position.z, z = data.position.y };
                var rot = new { x = data.rotation.x, y = data.rotation.y, z = data.rotation.z };
                Cue.CreateAndExecute(
                    "Stage.SpawnCharacter",
                    new { ids = new List<string> { data.characterId }, position = pos, rotation = rot, overrides}
                );

                characetersLoaded++;
                // defer spawning KCC'd spawned objects to try and avoid KCC setup performance spikes
                if (characetersLoaded % CharactersToLoadPerFrame == 0) await UniTask.DelayFrame(1);
            }
        }

        /// <summary>
        /// Looks up each saved object by guid and skips any that did not spawn, then applies the
        /// six state groups to it. Batches yield a frame every CharactersToLoadPerFrame objects, as
        /// in LoadCharacters.
        /// </summary>
        private async UniTask LoadCharacterStates()
        {
            var characetersLoaded = 0;
            for (int index = 0; index < snapshotData.spawnedObjects.Count; index++)
            {
                var data = snapshotData.spawnedObjects[index];

                var spawnedObject = SpawnedObject.GetSpawnedObjectByGuid(data.guid);
                if (spawnedObject == null)
                    continue;

                LoadCharacterMotionState(data, spawnedObject);
                LoadCharacterCombatState(data, spawnedObject);
                LoadCharacterAffiliations(data, spawnedObject);
                LoadCharacterTowedState(data, spawnedObject);
                LoadCharacterIdentifiedByState(data, spawnedObject);
                LoadCharacterDeepScannedByState(data, spawnedObject);

                characetersLoaded++;
                // defer spawning KCC'd spawned objects to try and avoid KCC setup performance spikes
                if (characetersLoaded % CharactersToLoadPerFrame == 0) await UniTask.DelayFrame(1);
            }
        }

        /// <summary>
        /// Idle, Stationary and Trawling set the state alone. Following, Orbiting and Intercepting
        /// need a target guid that still resolves, otherwise the state is skipped without a log.
        /// EnRouteToPoint passes a point, and Bezier passes the list of waypoints.
        /// </summary>
        private static void LoadCharacterMotionState(SpawnedObjectSaveData data, SpawnedObject spawnedObject)
        {
            switch (data.motionState)
            {
                case CharacterMotionStateEnum.Idle:
                case CharacterMotionStateEnum.Stationary:
                case CharacterMotionStateEnum.Trawling:
                    Cue.CreateAndExecute("Character.SetMotionState",
                        new { state = data.motionState },
                        spawnedObject.Id);
                    break;

                case CharacterMotionStateEnum.Following:
                case CharacterMotionStateEnum.Orbiting:
                case CharacterMotionStateEnum.Intercepting:
                    if (!data.motionTargetGuid.HasValue)
                        break;
                    var followMotionTargetObject = SpawnedObject.GetSpawnedObjectByGuid(data.motionTargetGuid.Value);
                    if(followMotionTargetObject == null)
                        break;
                    Cue.CreateAndExecute("Character.SetMotionState",
                        new { state = data.motionState, Id = followMotionTargetObject.Id},
                        spawnedObject.Id);
                    break;

                case CharacterMotionStateEnum.EnRouteToPoint:
                    var point = new { data.targetPoint.x, data.targetPoint.y, data.targetPoint.z };
                    Cue.CreateAndExecute("Character.SetMotionState",
                        new { state = data.motionState, Point = point },
                        spawnedObject.Id);
                    break;

                case CharacterMotionStateEnum.Bezier:
                    var objs = new List<object>();
                    foreach (var waypoint in data.waypoints)
                    {
                        objs.Add(new { waypoint.x, waypoint.y, waypoint.z });
                    }
                    Cue.CreateAndExecute("Character.SetMotionState",
                        new { state = data.motionState, waypoints = objs },
                        spawnedObject.Id);
                    break;

                default:
                    Debug.LogError($"[SaveManager] Unknown character motion state: {data.motionState}");
                    break;
            }
        }

        /// <summary>
        /// Idle and Wander set the state alone. Combat needs a target guid that still resolves,
        /// otherwise the state is skipped without a log.
        /// </summary>
        private static void LoadCharacterCombatState(SpawnedObjectSaveData data, SpawnedObject spawnedObject)
        {
            switch (data.combatState)
            {
                case CharacterCombatStateEnum.Idle:
                case CharacterCombatStateEnum.Wander:
                    Cue.CreateAndExecute("Character.SetCombatState",
                        new { state = data.combatState },
                        spawnedObject.Id);
                    break;

                case CharacterCombatStateEnum.Combat:
                    if (!data.combatTargetGuid.HasValue)
                        break;
                    var combatTargetObject = SpawnedObject.GetSpawnedObjectByGuid(data.combatTargetGuid.Value);
                    if(combatTargetObject == null)
                        break;
                    Cue.CreateAndExecute("Character.SetCombatState",
                    new { state = data.combatState, Id = combatTargetObject.Id},
                    spawnedObject.Id);
                    break;

                default:
                    Debug.LogError($"[SaveManager] Unknown character combat state: {data.combatState}");
                    break;
            }
        }

        private static void LoadCharacterAffiliations(SpawnedObjectSaveData data, SpawnedObject spawnedObject)
        {
            if (data.labels != null && data.labels.Count > 0)
            {
                Cue.CreateAndExecute("Character.SetLabels", 
                    new { labels = data.labels },
                    spawnedObject.Id);
            }

            if (data.enemies != null && data.enemies.Count > 0)
            {
                // The enemy list is sent under the key `labels`, the same key that
                // Character.SetLabels uses.
                Cue.CreateAndExecute("Character.SetEnemies", 
                    new { labels = data.enemies },
                    spawnedObject.Id);
            }
        }

    /// <summary>
    /// The cue runs on the towing object, with this character as its target, so the tractor beam is
    /// reactivated from the tower's side.
    /// </summary>
    private static void LoadCharacterTowedState(SpawnedObjectSaveData data, SpawnedObject spawnedObject)
    {
        if (!data.towedByGuid.HasValue)
            return;

        var towingObject = SpawnedObject.GetSpawnedObjectByGuid(data.towedByGuid.Value);
        if (towingObject == null)
            return;

        Cue.CreateAndExecute(
            "TractorBeam.Activate",
            new { targetId = spawnedObject.Id },
            towingObject.Id);
    }

        private static void LoadCharacterIdentifiedByState(SpawnedObjectSaveData data, SpawnedObject spawnedObject)
        {
            if (data.identifiedBy == null || data.identifiedBy.Count == 0)
                return;

            foreach (var identifiedByGuid in data.identifiedBy)
            {
                var identifierObject = SpawnedObject.GetSpawnedObjectByGuid(identifiedByGuid);
                if (identifierObject == null)
                {
                    // Unresolved identifiers are logged and skipped; the remaining guids are still
                    // applied.
                    Debug.LogError($"[SaveManager] Character identified by unknown object: {identifiedByGuid}");
                    continue;
                }

                Cue.CreateAndExecute(
                    "Character.SetIdentifiedBy",
                    new { id = identifierObject.Id, value = true },
                    spawnedObject.Id);
            }
        }

        private static void LoadCharacterDeepScannedByState(SpawnedObjectSaveData data, SpawnedObject spawnedObject)
        {
            if (data.deepScannedBy == null || data.deepScannedBy.Count == 0)
                return;

            foreach (var deepScannedByGuid in data.deepScannedBy)
            {
                var scannerObject = SpawnedObject.GetSpawnedObjectByGuid(deepScannedByGuid);
                // Unlike the identified-by loop, unresolved scanners are skipped without a log.
                if (scannerObject == null)
                    continue;
                Cue.CreateAndExecute(
                    "Character.SetDeepScannedBy",
                    new { id = scannerObject.Id, value = true },
                    spawnedObject.Id);
            }
        }

        #endregion
    }

    #region Cues
    [System.Serializable]
    public class SaveSnapshotCue
    {
        public string name; // optional file name (if null, uses a datetime based file name)
    }

    [System.Serializable]
    public class LoadSnapshotCue
    {
        public string name;
        /// <summary>
        /// Defaults to an instance so a cue without options still has one; LoadSnapshotAsync reads
        /// `options.characters` without a null check.
        /// </summary>
        public LoadSnapshotOptions options = new LoadSnapshotOptions();
    }

    /// <summary>
    /// Carries no parameters.
    /// </summary>
    [System.Serializable]
    public class LoadLastAutosaveCue {}

    #endregion
}
