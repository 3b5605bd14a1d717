/*
 * Loads character definitions from JSON files under the content pack's Characters folder into one
 * cache shared by every CharacterLoader instance, resolving template inheritance along the way.
 * The first instance to reach Start or RequestCharacterConfig owns the load, while other instances
 * subscribe to the static SharedLoaded event and wait for it. Loading reads every file twice: once
 * to map each id to its file, then again to build each config, recursively merging the template it
 * names. When the owner finishes, queued per-id callbacks run first, then SharedLoaded fires and
 * each subscribed instance copies the shared cache into its own inspector dictionary and raises
 * OnLoaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using AYellowpaper.SerializedCollections;
using VALVATOR.Config;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;

namespace VALVATOR.NPCs.Spawning
{
    public class CharacterLoader : MonoBehaviour
    {
        private const string ResourcesSubdirectory = "Characters";
        /// <summary>
        /// Matched against file extensions without regard to case, so ".JSON" files are picked up
        /// too.
        /// </summary>
        private static readonly List<string> SupportedExtensions = new() { ".json" };

        /// <summary>
        /// Static, so every instance and scene shares one set of configs, keyed by each config's
        /// own id rather than its file name.
        /// </summary>
        private static readonly Dictionary<string, CharacterConfig>
            SharedLoadedCharacters = new();

        /// <summary>
        /// Callbacks queued by id while loading is in progress, drained once by
        /// ResolvePendingCharacterRequests after the load.
        /// </summary>
        private static readonly Dictionary<string, List<Action<CharacterConfig>>>
            SharedPendingCharacterRequests = new();

        [Space(10f)]
        [SerializeField] private SerializedDictionary<string, CharacterConfig> loadedCharacters = new();
        private bool _subscribedToSharedLoaded;

        /// <summary>
        /// True only on the instance that started the load; only that instance resets the shared
        /// flags and raises SharedLoaded in the finally block.
        /// </summary>
        private bool _ownsLoad;
        private static event Action SharedLoaded;
        private static bool _sharedIsLoaded;
        private static bool _sharedIsLoading;
        private float _loadStartTime;
        public bool IsLoaded { get; private set; }
        public event Action OnLoaded;

        private void Start()
        {
            // Once a load has completed, a new instance syncs at once instead of waiting for an
            // event that will not fire again.
            if (_sharedIsLoaded)
            {
                OnSharedLoadCompleted();
                return;
            }

            // Subscribing happens before the loading check so that a non-owning instance is
            // notified when the owner finishes.
            SubscribeToSharedLoaded();

            if (_sharedIsLoading)
                return;

            _sharedIsLoading = true;
            _ownsLoad = true;
            LoadCharacterConfigs().Forget();
        }

        private void OnDestroy()
        {
            UnsubscribeFromSharedLoaded();
        }

        public CharacterConfig GetCharacterConfigForId(string id)
        {
            // An unknown id leaves character at its default, so the caller receives null.
            SharedLoadedCharacters.TryGetValue(id, out var character);
            return character;
        }

        public void RequestCharacterConfig(string id, Action<CharacterConfig> callback)
        {
            if (callback == null)
                return;

            if (_sharedIsLoaded)
            {
                callback(GetCharacterConfigForId(id));
                return;
            }

            // While loading is unfinished, an empty id can never match a queued entry, so it is
            // answered with null straight away.
            if (string.IsNullOrEmpty(id))
            {
                callback(null);
                return;
            }

            if (!SharedPendingCharacterRequests.TryGetValue(id, out var requests))
            {
                requests = new List<Action<CharacterConfig>>();
                SharedPendingCharacterRequests[id] = requests;
            }

            requests.Add(callback);

            // If another instance already owns the load, the callback stays queued; otherwise this
            // call starts the load itself and becomes the owner.
            if (_sharedIsLoading)
                return;

            SubscribeToSharedLoaded();
            _sharedIsLoading = true;
            _ownsLoad = true;
            LoadCharacterConfigs().Forget();
        }

        async UniTask LoadCharacterConfigs()
        {
            try
            {
                _loadStartTime = Time.realtimeSinceStartup;
                string charactersFolderPath = Path.Combine(ConfigManager.ContentPackPath, ResourcesSubdirectory);

                // Get all JSON files recursively
                string[] allFiles = await UniTask.RunOnThreadPool(
                    () => Directory.GetFiles(charactersFolderPath, "*", SearchOption.AllDirectories)
                        .Where(f => SupportedExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        .ToArray()
                );

                // Load all character configs and build a lookup dictionary by ID
                var parseTasks = allFiles.Select(async UniTask<(string id, string file)> (file) =>
                {
                    string content = null;
                    // This pass only discovers ids; the parsed config is thrown away and the file
                    // is read again in the second pass.
                    if (await FileUtilities.TryReadFromFileAsync(file, c => content = c) &&
                        JsonHelper.TryDeserializeObject<CharacterConfig>(content, out var config))
                    {
                        return (config.id, file);
                    }

                    return (null, null);
                });

                var parseResults = await UniTask.WhenAll(parseTasks);

                var idToPath = new Dictionary<string, string>();
                // Files that fail to read or parse, or carry an empty id, are skipped here; for a
                // duplicated id the first file in directory order keeps the mapping.
                foreach (var result in parseResults.Where(r => !string.IsNullOrEmpty(r.id)))
                {
                    if (idToPath.TryGetValue(result.id, out var existingPath))
                    {
                        // Log duplicate ID
                        Debug.LogError(
                            $"[CharacterLoader] Duplicate character ID detected: {result.id} in file {result.file}. First occurrence: {existingPath}");
                    }
                    else
                    {
                        idToPath[result.id] = result.file;
                    }
                }

                // Every file is loaded, duplicates included, and each template chain is read from
                // disk again for every character that uses it.
                var characterTasks = allFiles.AsValueEnumerable()
                    .Select(characterPath => LoadCharacterConfigWithTemplate(characterPath, idToPath))
                    .ToArray();
                var characterResults = await UniTask.WhenAll(characterTasks);

                // Results keep the input order, so when two files share an id the later one
                // replaces the earlier one here.
                SharedLoadedCharacters.Clear();
                foreach (var character in characterResults.Where(c => c != null))
                {
                    // Defaults are filled in after merging, so values inherited from a template
                    // are kept.
                    character.InitializeDefaultsForMissingProperties();
                    SharedLoadedCharacters[character.id] = character;
                }

                float duration = Time.realtimeSinceStartup - _loadStartTime;
                Debug.Log($"[CharacterLoader] Loaded {SharedLoadedCharacters.Count} characters over {duration:F1} seconds.");
            }
            catch (Exception e)
            {
                // A failure is only logged; the finally block still marks the shared load as done,
                // so waiting requests get whatever the cache holds, null for any missing id.
                Debug.LogError($"[CharacterLoader] Failed to load character configs. {e.Message}");
            }
            finally
            {
                if (_ownsLoad)
                {
                    _ownsLoad = false;
                    _sharedIsLoading = false;
                    _sharedIsLoaded = true;
                    // Pending callbacks run before SharedLoaded fires, so requesters are answered
                    // before OnLoaded handlers run.
                    ResolvePendingCharacterRequests();
                    SharedLoaded?.Invoke();
                }

                // An owner that unsubscribed, as OnDestroy does, gets no SharedLoaded call, so it
                // syncs here directly.
                if (!_subscribedToSharedLoaded)
                    OnSharedLoadCompleted();
            }
        }

        private void ResolvePendingCharacterRequests()
        {
            foreach (var kvp in SharedPendingCharacterRequests)
            {
                var character = GetCharacterConfigForId(kvp.Key);
                // A callback registered twice for the same id is invoked twice.
                foreach (var callback in kvp.Value.AsValueEnumerable())
                {
                    callback?.Invoke(character);
                }
            }

            SharedPendingCharacterRequests.Clear();
        }

        private void OnSharedLoadCompleted()
        {
            SyncLocalCacheFromShared();
            // Copied from the shared flag, which stays true once set, so every later instance
            // reports loaded.
            IsLoaded = _sharedIsLoaded;

            if (IsLoaded)
                OnLoaded?.Invoke();
        }

        private void SyncLocalCacheFromShared()
        {
            loadedCharacters.Clear();
            foreach (var (id, character) in SharedLoadedCharacters)
            {
                loadedCharacters[id] = character;
            }
        }

        private void SubscribeToSharedLoaded()
        {
            // The flag keeps the handler from being added twice when both Start and
            // RequestCharacterConfig subscribe.
            if (_subscribedToSharedLoaded)
                return;

            SharedLoaded += OnSharedLoadCompleted;
            _subscribedToSharedLoaded = true;
        }

        private void UnsubscribeFromSharedLoaded()
        {
            if (!_subscribedToSharedLoaded)
                return;

            SharedLoaded -= OnSharedLoadCompleted;
            _subscribedToSharedLoaded = false;
        }

        // Accepts a dictionary to look up template paths by their IDs
        private static async UniTask<CharacterConfig> LoadCharacterConfigWithTemplate(
            string characterPath, Dictionary<string, string> allPaths,
            HashSet<string> visitedTemplates = null)
        {
            // Each top-level call starts with a fresh set; only the recursive call passes the set
            // holding the template ids already followed in this chain.
            visitedTemplates ??= new HashSet<string>();

            string content = null;
            if (!await FileUtilities.TryReadFromFileAsync(characterPath, c => content = c) ||
                !JsonHelper.TryDeserializeObject<CharacterConfig>(content, out var characterConfig))
            {
                return null;
            }

            // A config without a template is returned as parsed, with no merging.
            if (string.IsNullOrEmpty(characterConfig.template))
                return characterConfig;

            // Check for circular references
            if (visitedTemplates.Contains(characterConfig.template))
            {
                Debug.LogError($"[CharacterLoader] Circular template reference detected: {characterConfig.template}");
                return null;
            }

            visitedTemplates.Add(characterConfig.template);

            // Use the ID to look up the correct template file
            if (allPaths.TryGetValue(characterConfig.template, out var templatePath))
            {
                var template = await LoadCharacterConfigWithTemplate(templatePath, allPaths, visitedTemplates);
                // A template that failed to load or hit a cycle also leaves the child unmerged.
                if (template != null)
                    characterConfig = MergeConfigs(template, characterConfig);
            }

            visitedTemplates.Remove(characterConfig.template);
            return characterConfig;
        }

        /// <summary>
        /// Builds a new config with the template as base and the child's values layered on top;
        /// neither input is changed.
        /// </summary>
        private static CharacterConfig MergeConfigs(CharacterConfig template, CharacterConfig child)
        {
            // First create a complete copy of the template
            var merged = JsonUtility.FromJson<CharacterConfig>(JsonUtility.ToJson(template));

            // Merge simple string fields (child properties override template properties)
            if (!string.IsNullOrEmpty(child.id)) merged.id = child.id;
            if (!string.IsNullOrEmpty(child.name)) merged.name = child.name;
            if (!string.IsNullOrEmpty(child.classification)) merged.classification = child.classification;
            if (!string.IsNullOrEmpty(child.description)) merged.description = child.description;

            // Merge top-level numeric and boolean fields with child overrides
            merged.CommSignal = child.CommSignal ?? template.CommSignal;
            merged.Size = child.Size ?? template.Size;
            merged.Detectability = child.Detectability ?? template.Detectability;
            merged.CanBeTowed = child.CanBeTowed ?? template.CanBeTowed;

            // Merge label lists - child's labels add to template's labels
            if (child.labels != null)
                merged.labels.AddRange(child.labels);

            // Merge enemies lists - child's enemies add to template's enemies
            if (child.enemies != null)
                merged.enemies.AddRange(child.enemies);

            // Merge appearance config
            merged.appearance = AppearanceConfig.Merge(template.appearance, child.appearance);

            // Merge health config with child overrides
            merged.health = NpcHealthConfig.Merge(template.health, child.health);

            // Merge shields config with child overrides  
            merged.shields = NpcShieldsConfig.Merge(template.shields, child.shields);

            // Merge motion config with child overrides
            merged.motion = NpcMotionConfig.Merge(template.motion, child.motion);

            // Merge combat config with child overrides
            merged.combat = NpcCombatConfig.Merge(template.combat, child.combat);

            // Merge physics config with child overrides
            merged.physics = NpcPhysicsConfig.Merge(template.physics, child.physics);

            // Merge behavior config with child overrides
            merged.behavior = NpcBehaviorConfig.Merge(template.behavior, child.behavior);

            // Merge targetable systems config with child overrides
            merged.targetableSystems = NpcTargetableSystemsConfig.Merge(template.targetableSystems,
                child.targetableSystems);

            // Handle spawnOnDeathCue (CueConfig - complex field that should be properly merged)
            merged.spawnOnDeathCue = child.spawnOnDeathCue ?? template.spawnOnDeathCue;

            // The template field is not touched by the merge, so the result carries the template's
            // own template value.
            return merged;
        }
    }
}
