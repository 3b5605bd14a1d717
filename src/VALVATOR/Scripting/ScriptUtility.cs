/*
 * Loads cues, cue cards, scripts and shared condition JSON from the content pack's Scripting
 * folders into in-memory caches, and runs those items by ID on request. A reload reads the
 * condition files first, then reads the three executable kinds at the same time on the thread
 * pool. It then inlines condition references into each cue and cue card, and swaps the new caches
 * in only after all of that succeeds. The outcome goes into one shared status object, which is
 * returned to the caller and passed to OnScriptsReloaded. The trigger methods take JSON payloads,
 * look items up in the current caches and await their Execute calls one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using EditorAttributes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Scripting
{
    /// <summary>
    /// A scene singleton that ConfigManager drives through its script-config load request; Instance
    /// is set in Awake and cleared only by that same component.
    /// </summary>
    public class ScriptUtility : MonoBehaviour
    {
        /// <summary>
        /// Cues keyed by Id, shown read-only in the inspector; each reload replaces the whole
        /// dictionary rather than editing it.
        /// </summary>
        [SerializeField, ReadOnly] private SerializedDictionary<string, Cue> cueCache = new();
        [SerializeField, ReadOnly] private SerializedDictionary<string, CueCard> cueCardCache = new();
        [SerializeField, ReadOnly] private SerializedDictionary<string, Script> scriptCache = new();
        /// <summary>
        /// Raw, unexpanded condition JSON keyed by Id, ignoring case, so ResolveConditionId can
        /// expand references at run time against the last successful load.
        /// </summary>
        private Dictionary<string, JObject> conditionCache = new(StringComparer.OrdinalIgnoreCase);

        // Relative sub-directories under ContentPackPath
        private const string ParentDirectory = "Scripting";
        /// <summary>
        /// Each folder below is read from ContentPackPath/Scripting/&lt;name&gt;, including all of
        /// its subfolders.
        /// </summary>
        private const string CueSubdirectory = "Cues";
        private const string CueCardSubdirectory = "CueCards";
        private const string ScriptSubdirectory = "Scripts";
        /// <summary>
        /// This value is also the JSON key that ExpandCondition reads for an array of child
        /// conditions.
        /// </summary>
        private const string ConditionSubdirectory = "Conditions";
        /// <summary>
        /// A file counts as an override when any folder on its path below the kind's root has this
        /// name, in any letter case.
        /// </summary>
        private const string CustomSubdirectory = "Custom";
        public static ScriptUtility Instance { get; private set; }

        /// <summary>
        /// Provider function to retrieve all NPCs in the scene.
        /// Set this from the game project (e.g., in a bootstrap or scene script).
        /// </summary>
        public static Func<INpc[]> GetNpcsProvider = null;

        /// <summary>
        /// Raised once per finished load by the caller that started it; callers that join a running
        /// load do not raise it again.
        /// </summary>
        public event Action<ConfigLoadStatus> OnScriptsReloaded;

        /// <summary>
        /// One static instance is reset and refilled on every load, so every caller receives the
        /// same object and a later load changes it in place.
        /// </summary>
        private static readonly ConfigLoadStatus ScriptConfigStatus = new();

        /// <summary>
        /// Together with _ongoingLoadTask, this lets overlapping LoadScripts calls share one load
        /// instead of starting a second one.
        /// </summary>
        private bool _isLoadingScripts;
        private UniTask<ConfigLoadStatus> _ongoingLoadTask;

        /// <summary>
        /// Only the first instance subscribes to the load request, so a second component cannot
        /// register Initialize twice.
        /// </summary>
        private void Awake()
        {
            // Destroy(this) below removes only this component, not its GameObject, and leaves the
            // existing Instance in place.
            if (Instance == null)
            {
                // If there's no instance, make this one the instance
                Instance = this;

                // Register for initialization
                ConfigManager.OnRequestScriptConfigLoad += Initialize;
            }
            else if (Instance != this)
            {
                // If there's another instance, destroy this one
                Destroy(this);
            }
        }

        /// <summary>
        /// A duplicate that was destroyed never subscribed, so it must not unsubscribe the real
        /// instance or clear Instance.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance != this)
            {
                return;
            }

            ConfigManager.OnRequestScriptConfigLoad -= Initialize;
            Instance = null;
        }

        /// <summary>
        /// Handler for ConfigManager's load request; it passes the requested default script id on
        /// to LoadScripts.
        /// </summary>
        private async UniTask<ConfigLoadStatus> Initialize(string defaultScriptId)
        {
            return await LoadScripts(defaultScriptId);
        }

        /// <summary>
        /// Loads Scripts from the "Scripting/Scripts" directory.
        /// </summary>
        public async UniTask<ConfigLoadStatus> LoadScripts(string defaultScriptId = null)
        {
            // While a load is running, later callers await the same task and get the same status.
            // Because of the Preserve call below, that task can be awaited more than once.
            if (_isLoadingScripts)
            {
                return await _ongoingLoadTask;
            }

            _isLoadingScripts = true;
            // A null argument falls back to ConfigManager.SelectedDefaultScriptId, so the caller's
            // id wins when one is given.
            _ongoingLoadTask = InternalLoadScripts(
                defaultScriptId ?? ConfigManager.SelectedDefaultScriptId
            ).Preserve();

            try
            {
                var result = await _ongoingLoadTask;
                // An exception thrown by a subscriber is logged and does not stop the result from
                // being returned.
                try
                {
                    OnScriptsReloaded?.Invoke(result);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[ScriptUtility] Exception while invoking OnScriptsReloaded: {e}");
                }

                return result;
            }
            finally
            {
                // Runs on success and on failure, so the next call starts a new load instead of
                // awaiting a finished task.
                _isLoadingScripts = false;
                _ongoingLoadTask = default;
            }
        }

        /// <summary>
        /// Clears the status first, so ready is true only when this load finds the default script.
        /// If any step throws, the old caches stay in place, because they are replaced only after
        /// every step has finished.
        /// </summary>
        private async UniTask<ConfigLoadStatus> InternalLoadScripts(string defaultScriptId)
        {
            ScriptConfigStatus.ready = false;
            ScriptConfigStatus.errors.Clear();

            try
            {
                var cuePath = Path.Combine(ConfigManager.ContentPackPath, ParentDirectory, CueSubdirectory);
                var conditionPath = Path.Combine(ConfigManager.ContentPackPath, ParentDirectory, ConditionSubdirectory);
                var cueCardPath = Path.Combine(ConfigManager.ContentPackPath, ParentDirectory, CueCardSubdirectory);
                var scriptPath = Path.Combine(ConfigManager.ContentPackPath, ParentDirectory, ScriptSubdirectory);

                // Conditions must be complete before the executables are loaded, because
                // ResolveConditions needs the whole set. The three executable kinds do not depend
                // on each other, so they load together.
                var loadedConditions = await LoadConditionsAsync(conditionPath);
                var (loadedCues, loadedCueCards, loadedScripts) = await UniTask.WhenAll(
                    LoadExecutablesFromDirectoryAsync<Cue>(cuePath),
                    LoadExecutablesFromDirectoryAsync<CueCard>(cueCardPath),
                    LoadExecutablesFromDirectoryAsync<Script>(scriptPath)
                );

                // Changes the freshly loaded cue and cue card objects in place before they replace
                // the caches, so callers never see unresolved references.
                ResolveConditions(loadedCues, loadedCueCards, loadedConditions);

                cueCache = loadedCues;
                cueCardCache = loadedCueCards;
                scriptCache = loadedScripts;
                conditionCache = loadedConditions;

                // Looks the default id up in the new script cache. When it is found, its label
                // becomes the status text for the UI.
                var defaultScript = GetScriptById(defaultScriptId);

                if (defaultScript != null)
                {
                    ScriptConfigStatus.ready = true;
                    ScriptConfigStatus.uiString = defaultScript.label;
                }
                else
                {
                    // A missing default script leaves ready false and adds an error, while the
                    // caches still hold the newly loaded content.
                    var msg = $"Script ({defaultScriptId}) not found.";
                    Debug.LogError($"[ScriptUtility] {msg}");
                    ScriptConfigStatus.errors.Add(msg);
                }
            }
            catch (Exception ex)
            {
                // A failure while reading a file or resolving conditions ends up here and is
                // reported through the status errors instead of being thrown to the caller.
                var msg = $"Failed to load scripts: {ex}";
                Debug.LogError($"[ScriptUtility] {msg}");
                ScriptConfigStatus.errors.Add(msg);
            }

            return ScriptConfigStatus;
        }

        /// <summary>
        /// Reads every .json file under the folder on the thread pool and returns the raw JSON by
        /// Id. Files that cannot be parsed, and files without an Id, are logged and skipped, and
        /// they do not reach the status errors.
        /// </summary>
        private static async UniTask<Dictionary<string, JObject>> LoadConditionsAsync(string directory)
        {
            return await UniTask.RunOnThreadPool(async () =>
            {
                // Keeps the source path and the override flag for each Id so later duplicates can
                // be judged against the entry that was kept.
                var loaded = new Dictionary<string, (JObject json, string sourceFile, bool isCustom)>(StringComparer.OrdinalIgnoreCase);

                // A missing conditions folder is not an error here; it just yields an empty set,
                // unlike the executable folders, which log a warning.
                if (!Directory.Exists(directory))
                {
                    return new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                }

                var files = Directory.GetFiles(directory, "*.json", SearchOption.AllDirectories);
                // Sorting makes the first-file-wins rule for duplicates repeatable. For example,
                // a/x.json is kept over b/x.json when both have the same Id.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                foreach (var file in files)
                {
                    JObject json;

                    try
                    {
                        json = JObject.Parse(await File.ReadAllTextAsync(file));
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[ScriptUtility] Failed to parse condition '{file}': {e}");
                        continue;
                    }

                    // The key is read exactly as "Id"; the JObject indexer is case-sensitive, so
                    // "id" would count as missing.
                    var id = (string)json["Id"];

                    if (string.IsNullOrWhiteSpace(id))
                    {
                        Debug.LogError($"[ScriptUtility] Condition '{file}' has no Id.");
                        continue;
                    }

                    var isCustom = IsInCustomDirectory(directory, file);

                    // Override rule: a file under a Custom folder replaces a kept file that is not
                    // under one, whatever the sort order. Any other duplicate keeps the first
                    // file.
                    if (loaded.TryGetValue(id, out var existing))
                    {
                        if (isCustom && !existing.isCustom)
                        {
                            Debug.LogWarning($"[ScriptUtility] Custom condition '{id}' overrides '{existing.sourceFile}'.");
                            loaded[id] = (json, file, true);
                            continue;
                        }

                        Debug.LogWarning($"[ScriptUtility] Duplicate condition '{id}' in '{file}'; keeping '{existing.sourceFile}'.");
                        continue;
                    }

                    loaded[id] = (json, file, isCustom);
                }

                // Drops the bookkeeping and keeps only the JSON, with the same case-insensitive
                // comparer.
                var result = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

                foreach (var pair in loaded)
                {
                    result[pair.Key] = pair.Value.json;
                }

                return result;
            });
        }

        /// <summary>
        /// Replaces each cue's and cue card's Condition with a fully expanded tree. Inline
        /// conditions take priority over a ConditionId reference.
        /// </summary>
        private static void ResolveConditions(
            SerializedDictionary<string, Cue> cues,
            SerializedDictionary<string, CueCard> cueCards,
            Dictionary<string, JObject> conditions)
        {
            foreach (var cue in cues.Values)
            {
                cue.Condition = ResolveCondition(
                    cue.Condition,
                    cue.conditionId,
                    $"Cue '{cue.id}'",
                    conditions
                );
            }

            foreach (var cueCard in cueCards.Values)
            {
                cueCard.Condition = ResolveCondition(
                    cueCard.Condition,
                    cueCard.conditionId,
                    $"CueCard '{cueCard.id}'",
                    conditions
                );
            }
        }

        /// <summary>
        /// Returns null when the owner has no condition at all. A reference that cannot be resolved
        /// becomes an object with ConditionType "__invalid__" instead of null, so the owner still
        /// has a condition.
        /// </summary>
        private static JObject ResolveCondition(
            JObject condition,
            string conditionId,
            string ownerDescription,
            Dictionary<string, JObject> conditions)
        {
            // When both are set, only the inline condition is used; it is still expanded, because
            // its own nodes may hold references.
            if (condition != null)
            {
                if (!string.IsNullOrWhiteSpace(conditionId))
                {
                    Debug.LogWarning($"[ScriptUtility] {ownerDescription} contains both Condition and ConditionId; using Condition.");
                }

                // Each owner starts with an empty visited set, so the cycle check only follows one
                // chain of references at a time.
                return ExpandCondition(
                    condition,
                    conditions,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                );
            }

            if (string.IsNullOrWhiteSpace(conditionId))
            {
                return null;
            }

            return ResolveId(
                conditionId,
                conditions,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            ) ?? new JObject { ["ConditionType"] = "__invalid__" };
        }

        /// <summary>
        /// Returns a copy in which every ConditionId node is replaced by the expanded stored
        /// condition. Nodes are followed through the single Condition property and through the
        /// Conditions array.
        /// </summary>
        private static JObject ExpandCondition(
            JObject json,
            Dictionary<string, JObject> conditions,
            HashSet<string> visited)
        {
            if (json == null)
            {
                return null;
            }

            var id = (string)json["ConditionId"];

            // A referencing node is replaced as a whole, so any other properties on that node are
            // dropped.
            if (!string.IsNullOrWhiteSpace(id))
            {
                return ResolveId(id, conditions, visited)
                    ?? new JObject { ["ConditionType"] = "__invalid__" };
            }

            // The copy leaves the stored and inline JSON untouched, so one stored condition can be
            // expanded into many owners without sharing nodes.
            var clone = (JObject)json.DeepClone();

            if (clone["Condition"] is JObject condition)
            {
                clone["Condition"] = ExpandCondition(condition, conditions, visited);
            }

            // Only array items that are objects are expanded; other values are copied as they are.
            if (clone[ConditionSubdirectory] is JArray children)
            {
                for (var i = 0; i < children.Count; i++)
                {
                    if (children[i] is JObject child)
                    {
                        children[i] = ExpandCondition(child, conditions, visited);
                    }
                }
            }

            return clone;
        }

        /// <summary>
        /// Looks up and expands a stored condition. It returns null for an unknown Id or for a
        /// cycle, and callers turn that null into the "__invalid__" object.
        /// </summary>
        private static JObject ResolveId(
            string id,
            Dictionary<string, JObject> conditions,
            HashSet<string> visited)
        {
            if (!conditions.TryGetValue(id, out var stored))
            {
                Debug.LogError($"[ScriptUtility] ConditionId '{id}' was not found.");
                return null;
            }

            // The visited set holds the chain of Ids currently being expanded. For example, if A
            // refers to B and B refers to A, the inner lookup of A fails here, so A resolves to
            // the "__invalid__" object.
            if (!visited.Add(id))
            {
                Debug.LogError($"[ScriptUtility] ConditionId cycle detected at '{id}'.");
                return null;
            }

            var expanded = ExpandCondition(stored, conditions, visited);
            // Removing the Id after expansion lets the same condition appear in separate branches,
            // as in A with children B and B, without being reported as a cycle.
            visited.Remove(id);
            return expanded;
        }

        /// <summary>
        /// Expands a condition reference at run time against the last loaded conditionCache. It
        /// returns null for a blank Id and the "__invalid__" object when the Id is missing or part
        /// of a cycle.
        /// </summary>
        public JObject ResolveConditionId(string conditionId)
        {
            if (string.IsNullOrWhiteSpace(conditionId))
            {
                return null;
            }

            return ResolveId(
                conditionId,
                conditionCache,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            ) ?? new JObject { ["ConditionType"] = "__invalid__" };
        }

        /// <summary>
        /// Loads Executables (Cue, and CueCards, and Scripts) from the specified directory and its subdirectories.
        /// Parses each file as a Executable object and adds it to the executables dictionary if successful.
        /// Runs off the main thread.
        /// </summary>
        private static async UniTask<SerializedDictionary<string, TExecutable>> LoadExecutablesFromDirectoryAsync<TExecutable>(string directory)
            where TExecutable : class
        {
            // Unlike condition files, executables that fail to deserialize are skipped without a
            // message here, and a file that cannot be read throws through to InternalLoadScripts.
            return await UniTask.RunOnThreadPool(async () =>
            {
                // This map uses the default comparer, so two executables whose Ids differ only in
                // letter case are both kept.
                var loaded = new Dictionary<string, (TExecutable executable, string sourceFile, bool isCustom)>();

                if (!Directory.Exists(directory))
                {
                    Debug.LogWarning($"[ScriptUtility] Directory '{directory}' does not exist.");
                    return new SerializedDictionary<string, TExecutable>();
                }

                var files = Directory.GetFiles(directory, "*.json", SearchOption.AllDirectories);
                // Same ordering and Custom override rule as the condition loader, so duplicate
                // handling matches for every kind.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);

                foreach (var file in files)
                {
                    var fileContent = await File.ReadAllTextAsync(file);
                    
                    if (!JsonHelper.TryDeserializeObject<TExecutable>(fileContent, out var executable))
                    {
                        continue;
                    }

                    // An object whose Id cannot be found, or whose Id is empty, is skipped. A
                    // whitespace-only Id passes, because this uses IsNullOrEmpty.
                    var id = GetExecutableId(executable);
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }

                    var isCustom = IsInCustomDirectory(directory, file);

                    if (loaded.TryGetValue(id, out var existing))
                    {
                        var existingPath = GetRelativePathForLogging(directory, existing.sourceFile);
                        var currentPath = GetRelativePathForLogging(directory, file);
                        var typeName = typeof(TExecutable).Name;

                        if (isCustom && !existing.isCustom)
                        {
                            Debug.LogWarning($"[ScriptUtility] Duplicate {typeName} ID '{id}' found in '{currentPath}'. Using Custom file instead of '{existingPath}'.");
                            loaded[id] = (executable, file, true);
                            continue;
                        }

                        Debug.LogWarning($"[ScriptUtility] Duplicate {typeName} ID '{id}' found in '{currentPath}'. Keeping existing file '{existingPath}'.");
                        continue;
                    }

                    loaded[id] = (executable, file, isCustom);
                }

                var cacheDictionary = new SerializedDictionary<string, TExecutable>();
                foreach (var pair in loaded)
                {
                    var (id, (executable, _, _)) = pair;

                    // SECONDARY CALLBACK: Trigger initialization for scripts. This is not done in the constructor, because it can lack the full caches.
                    if (executable is Script script)
                    {
                        // Each script is initialised once, after duplicates are settled, so
                        // scripts that lose to another file are never initialised.
                        script.Initialize();
                    }

                    cacheDictionary[id] = executable;
                }

                return cacheDictionary;
            });
        }

        private static string GetExecutableId(object executable)
        {
            // Finds a public instance field named Id, ignoring case, by reflection. A property
            // with that name is not found, so such a type yields null and its files are skipped.
            return executable.GetType().GetField("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(executable) as string;
        }

        /// <summary>
        /// Example: with the root .../Cues, the file .../Cues/Mods/custom/a.json gives the parts
        /// Mods, custom and a.json, so the result is true.
        /// </summary>
        private static bool IsInCustomDirectory(string rootDirectory, string filePath)
        {
            var relativePath = GetRelativePathForLogging(rootDirectory, filePath);
            var pathParts = relativePath.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries
            );

            return pathParts.Any(part => string.Equals(part, CustomSubdirectory, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Used for messages and for the Custom check. If the relative path cannot be computed, the
        /// full path is returned instead.
        /// </summary>
        private static string GetRelativePathForLogging(string rootDirectory, string filePath)
        {
            try
            {
                return Path.GetRelativePath(rootDirectory, filePath);
            }
            catch
            {
                return filePath;
            }
        }

        /// <summary>
        /// Triggers the Cue associated with the specified ID.
        /// </summary>
        /// <param name="data">Serialized JSON string</param>
        public async UniTask TriggerCueById(string data, int targetObjectId)
        {
            // The folder path is only used in the not-found message; the lookup goes to the
            // in-memory cache.
            await TriggerByIdGeneric<Cue>(data, Path.Combine(ParentDirectory, CueSubdirectory), targetObjectId);
        }

        /// <summary>
        /// Triggers the Cue-Card associated with the specified ID.
        /// </summary>
        /// <param name="data">Serialized JSON string</param>
        public async UniTask TriggerCueCardById(string data, int targetObjectId)
        {
            await TriggerByIdGeneric<CueCard>(data, Path.Combine(ParentDirectory, CueCardSubdirectory), targetObjectId);
        }
        
        public async UniTask TriggerScriptById(string data, int targetObjectId)
        {
            await TriggerByIdGeneric<Script>(data, Path.Combine(ParentDirectory, ScriptSubdirectory), targetObjectId);
        }

        /// <summary>
        /// Parses the payload's id, chooses the cache that matches TExecutable, and awaits that
        /// item's Execute on the target. Every failure is logged and none is thrown to the caller.
        /// </summary>
        private async UniTask TriggerByIdGeneric<TExecutable>(string data, string subdirectory, int targetObjectId) where TExecutable : class
        {
            try
            {
                if (JsonHelper.TryDeserializeObject<TriggerCueOrCueCardByIdData>(data, out var scriptData))
                {
                    TExecutable executable = null;
                    // The type check picks the cache, and the switch below picks the matching
                    // Execute overload. The three types share no common call here.
                    if (typeof(TExecutable) == typeof(Cue))
                    {
                        executable = cueCache.TryGetValue(scriptData.id, out var cue) ? cue as TExecutable : null;
                    }
                    else if (typeof(TExecutable) == typeof(CueCard))
                    {
                        executable = cueCardCache.TryGetValue(scriptData.id, out var card) ? card as TExecutable : null;
                    }
                    else if (typeof(TExecutable) == typeof(Script))
                    {
                        executable = scriptCache.TryGetValue(scriptData.id, out var script) ? script as TExecutable : null;
                    }
                    
                    if (executable != null)
                    {
                        // Execute the found executable
                        switch (executable)
                        {
                            case Cue cue:
                                await cue.Execute(targetObjectId);
                                break;
                            case CueCard cueCard:
                                await cueCard.Execute(targetObjectId);
                                break;
                            case Script script:
                                await script.Execute(targetObjectId);
                                break;
                        }
                        // Returns right after execution, so the not-found message below is reached
                        // only when the lookup failed.
                        return;
                    }

                    Debug.LogError($"[ScriptUtility] No executable with ID '{scriptData.id}' found in {subdirectory}.");
                }
                else
                {
                    Debug.LogError("[ScriptUtility] Failed to parse data: " + data);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[ScriptUtility] Failed to execute Trigger By ID generic: {data}. Exception: {ex}");
            }
        }

        /// <summary>
        /// Triggers the specified Cue-Card on Labeled Characters in the scene.
        /// </summary>
        /// <param name="data"></param>
        public async UniTask TriggerCueCardOnLabeledCharacters(string data)
        {
            // For each NPC from the provider, runs the optional cue card and then the inline cues,
            // in order, against the Id the NPC reports for a matching label.
            if (JsonHelper.TryDeserializeObject<TriggerCueCardOnLabeledCharactersCue>(data, out var payload))
            {
                if (GetNpcsProvider == null)
                {
                    Debug.LogError("[ScriptUtility] No provider registered for NPCs.");
                    return;
                }

                CueCard cueCard = null;

                // An unknown cue card id is logged but does not stop the call; if inline cues are
                // present, only those run.
                if (!string.IsNullOrWhiteSpace(payload.cueCardId) &&
                    !cueCardCache.TryGetValue(payload.cueCardId, out cueCard))
                {
                    Debug.LogError($"[ScriptUtility] No Cue Card with ID '{payload.cueCardId}' found.");
                }

                // With no card and no inline cues there is nothing to run. The message is logged
                // only when no card id was given, because a wrong id was already reported above.
                if (cueCard == null && (payload.cues == null || payload.cues.Count == 0))
                {
                    if (string.IsNullOrWhiteSpace(payload.cueCardId))
                    {
                        Debug.LogError("[ScriptUtility] Labeled Character Action cue requires a CueCardId or at least one inline Cue.");
                    }

                    return;
                }

                if (payload.labels == null || payload.labels.Count == 0)
                {
                    Debug.LogError("[ScriptUtility] Labeled Character Action cue requires at least one label.");
                    return;
                }

                // The provider is called once per trigger, so NPCs that appear during execution
                // are not picked up.
                INpc[] npcs = GetNpcsProvider();

                foreach (INpc npc in npcs)
                {
                    if (npc == null)
                        continue;

                    foreach (var label in payload.labels)
                    {
                        // The first matching label wins; the break below makes an NPC run once
                        // even when it has several of the listed labels.
                        if (npc.TryGetIdIfHasLabel(label, out int id))
                        {
                            if (cueCard != null)
                            {
                                await cueCard.Execute(id);
                            }

                            // A payload with a card and no cue list runs only the card for this
                            // NPC.
                            if (payload.cues == null)
                            {
                                break;
                            }

                            foreach (var cue in payload.cues)
                            {
                                if (cue == null)
                                {
                                    Debug.LogError("[ScriptUtility] Labeled Character Action cue contains a null inline Cue.");
                                    continue;
                                }

                                await cue.Execute(id);
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                Debug.LogError($"[ScriptUtility] Failed to parse Labeled Character Action cue: {data}");
            }
        }

        /// <summary>
        /// Executes a wait based on the provided MultipurposeFloatValueCue data.
        /// The wait duration is specified in seconds.
        /// </summary>
        public async UniTask ExecuteWaitForSecondsCue(string data)
        {
            // The value is read as seconds. For example, 1.5 waits 1.5 seconds, while 0 or a
            // negative value returns at once.
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var waitData))
            {
                if (waitData.value <= 0)
                {
                    return; // No wait needed for zero or negative values
                }
                await UniTask.Delay(TimeSpan.FromSeconds(waitData.value));
            }
            else
            {
                Debug.LogError("[ScriptUtility] Failed to parse Delay cue: " + data);
            }
        }

        /// <summary>
        /// Retrieves a Script by its ID from the cache.
        /// Returns null if the Script is not found - handled by GetValueOrDefault.
        /// </summary>
        public Script GetScriptById(string id) => scriptCache.GetValueOrDefault(id);

        /// <summary>
        /// Retrieves a Cue by its ID from the cache.
        /// Returns null if the Cue is not found - handled by GetValueOrDefault.
        /// </summary>
        public Cue GetCueById(string id) => cueCache.GetValueOrDefault(id);

        /// <summary>
        /// Retrieves a CueCard by its ID from the cache.
        /// Returns null if the CueCard is not found - handled by GetValueOrDefault.
        /// </summary>
        public CueCard GetCueCardById(string id) => cueCardCache.GetValueOrDefault(id);

        /// <summary>
        /// Returns the current dictionary; a reload replaces it, so a reference kept by a caller
        /// keeps pointing at the old set.
        /// </summary>
        public SerializedDictionary<string, Script> ScriptCache => scriptCache;
    }
}
