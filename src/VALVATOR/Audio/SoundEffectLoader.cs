/*
 * Reads sound effect definitions from JSON files under the content pack's sound effects folder,
 * groups them into one collection per file, and answers clip and id requests that arrive over
 * signals. Start begins a single asynchronous load. Until it finishes, requests are queued by key,
 * then flushed in a finally block that also dispatches the loaded signal even if loading threw.
 * The flightDirector flag picks which signal set is used and turns off preloading, so in that mode
 * clips load only on first request through GetSoundEffectForId. Loaded clips are stored on the
 * SoundEffect objects and reused by later requests.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Config;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.Networking;

namespace VALVATOR.Audio
{
    public class SoundEffectLoader : MonoBehaviour
    {
        /// <summary>
        /// Chooses the Fd-prefixed signals for listening and dispatching, and skips clip preloading
        /// during config load.
        /// </summary>
        [SerializeField] private bool flightDirector;

        /// <summary>
        /// Keyed by trimmed id; filled only after every config file has been read, with later files
        /// overwriting earlier entries that share an id.
        /// </summary>
        [SerializeField, Space(10f)]
        private SerializedDictionary<string, SoundEffect> soundEffects = new SerializedDictionary<string, SoundEffect>();
        
        public const string ResourcesSubdirectory = "Audio/SoundEffects/";
        
        /// <summary>
        /// One entry is appended per config file that parses, named from the file name.
        /// </summary>
        [SerializeField, Space(10f)]
        private List<SoundEffectCollection> collections;
        public List<SoundEffectCollection> Collections => collections;

        /// <summary>
        /// Compared case-insensitively against Path.GetExtension, which includes the leading dot,
        /// e.g. ".WAV" is accepted.
        /// </summary>
        public static List<string> SupportedExtensions { get; } = new()
        {
            ".mp3", 
            ".ogg",
            ".wav",
        };
        
        /// <summary>
        /// Requests received before loading finishes, keyed by id or path; each key keeps its
        /// callbacks in arrival order until FlushPendingRequests answers them.
        /// </summary>
        private readonly Dictionary<string, List<System.Action<AudioClip, bool>>> _pendingAudioClipRequests = new();
        private readonly Dictionary<string, List<System.Action<string>>> _pendingIdRequestsByPath = new();

        private float _loadStartTime;
        private bool _soundEffectsLoaded;

#region Unity Lifecycle
        private void OnEnable()
        {
            if (flightDirector)
            {
                Signals.Get<FdRequestSoundEffectAudioClipSignal>().AddListener(OnRequestSoundEffectAudioClip);
                Signals.Get<FdRequestSoundEffectIdFromPathSignal>().AddListener(OnSoundEffectIdRequestedFromPath);
            }
            else
            {
                Signals.Get<RequestSoundEffectAudioClipSignal>().AddListener(OnRequestSoundEffectAudioClip);
                Signals.Get<RequestSoundEffectIdFromPathSignal>().AddListener(OnSoundEffectIdRequestedFromPath);
            }
        }

        private void OnDisable()
        {
            if (flightDirector)
            {
                Signals.Get<FdRequestSoundEffectAudioClipSignal>().RemoveListener(OnRequestSoundEffectAudioClip);
                Signals.Get<FdRequestSoundEffectIdFromPathSignal>().RemoveListener(OnSoundEffectIdRequestedFromPath);
            }
            else
            {
                Signals.Get<RequestSoundEffectAudioClipSignal>().RemoveListener(OnRequestSoundEffectAudioClip);
                Signals.Get<RequestSoundEffectIdFromPathSignal>().RemoveListener(OnSoundEffectIdRequestedFromPath);
            }
        }

        private void Start()
        {
            LoadSoundEffectConfigs().Forget();
        }
#endregion


#region Public Accessors

        private void OnRequestSoundEffectAudioClip(string id, System.Action<AudioClip, bool> callback)
        {
            // Queued rather than answered now, because before loading ends the dictionary would
            // not yet hold the requested id.
            if (!_soundEffectsLoaded)
            {
                // Queue the request until audio loading is complete
                if (_pendingAudioClipRequests.TryGetValue(id, out var list))
                {
                    list.Add(callback);
                }
                else
                {
                    _pendingAudioClipRequests[id] = new List<System.Action<AudioClip, bool>> { callback };
                }
                return;
            }

            OnSoundEffectAudioClipRequested(id, callback).Forget();
        }
        
        private async UniTaskVoid OnSoundEffectAudioClipRequested(string id, System.Action<AudioClip, bool> callback)
        {
            SoundEffect soundEffect = await GetSoundEffectForId(id);
            // The callback gets a null clip and false when the effect is missing or its load
            // failed; the flag is true only when varyPitch is set.
            callback.Invoke(soundEffect?.clip, soundEffect is { varyPitch: true });
        }

        /// <summary>
        /// Returns the cached effect when its clip is present, otherwise validates the path and
        /// loads the clip from disk. Calls made before loading finishes, such as direct ones from
        /// SoundEffectController, return null for ids not already in the serialized dictionary,
        /// because ids are added only at the end of the load.
        /// </summary>
        public async UniTask<SoundEffect> GetSoundEffectForId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            if (!soundEffects.TryGetValue(id, out var effect))
            {
                Debug.LogWarning($"[SoundEffectLoader] Sound effect with ID '{id}' not found.");
                return null;
            }

            if (effect.clip != null)
            {
                return effect;
            }
            
            if (!TryGetValidAudioPath(effect.path, out var fullPath))
            {
                return null;
            }

            // A failed load stores null, so the next request for this id tries the load again.
            effect.clip = await TryLoadAudioClipAsync(fullPath, effect.path);
            return effect.clip != null ? effect : null;
        }

        public SoundEffect GetSoundEffectForIdIfLoaded(string id)
        {
            // Never loads: answers only for effects whose clip is already present.
            return soundEffects.TryGetValue(id, out var effect) && effect.clip != null ? effect : null;
        }

        private void OnSoundEffectIdRequestedFromPath(string relativePath, System.Action<string> callback)
        {
            if (!_soundEffectsLoaded)
            {
                // Queue the request until audio loading is complete
                if (_pendingIdRequestsByPath.TryGetValue(relativePath, out var list))
                {
                    list.Add(callback);
                }
                else
                {
                    _pendingIdRequestsByPath[relativePath] = new List<System.Action<string>> { callback };
                }
                return;
            }

            ResolveSoundEffectIdFromPath(relativePath, callback);
        }

        private void ResolveSoundEffectIdFromPath(string relativePath, System.Action<string> callback)
        {
            // Linear, case-insensitive match on the relative path; the first matching value in
            // dictionary order wins.
            var effect = soundEffects.Values.FirstOrDefault(se => 
                string.Equals(se.path, relativePath, System.StringComparison.OrdinalIgnoreCase));
            if (effect != null)
            {
                callback?.Invoke(effect.id);
            }
            else
            {
                Debug.LogWarning($"[SoundEffectLoader] No sound effect found for path: {relativePath}");
                callback?.Invoke(null);
            }
        }
#endregion


#region Loading

        private async UniTaskVoid LoadSoundEffectConfigs()
        {
            // Start time for the duration reported by EstimateMemoryUsage.
            _loadStartTime = Time.realtimeSinceStartup;

            try
            {
                var configFiles = GetJsonConfigFiles();
                var loadedEffects = new List<SoundEffect>();

                foreach (var file in configFiles)
                {
                    var effects = await ReadAndDeserializeConfigAsync(file);
                    if (effects == null)
                    {
                        Debug.LogError($"[SoundEffectLoader] Could not read or parse sound effects config file at {file}.");
                        continue;
                    }
                    
                    foreach (var effect in effects)
                    {
                        // Trimmed so dictionary keys match ids that callers pass without
                        // surrounding whitespace.
                        effect.id = effect.id.Trim();
                        // Each preload is awaited in turn, so clips load one after another; the
                        // else branch clears any clip so every non-preloaded effect loads on first
                        // request.
                        if (!flightDirector && effect.preload && TryGetValidAudioPath(effect.path, out var fullPath))
                        {
                            effect.clip = await TryLoadAudioClipAsync(fullPath, effect.path);
                        }
                        else
                        {
                            effect.clip = null;
                        }
                    }
                    loadedEffects.AddRange(effects);
                    
                    // Example: "Engine_Sound_Effects.json" becomes "Engine Sound Effects", then
                    // "Engine ", then "Engine".
                    var collection = new SoundEffectCollection(Path.GetFileNameWithoutExtension(file)
                        .Replace("_", " ")
                        .Replace("Sound Effects", "")
                        .Trim(), effects);
                    collections.Add(collection);
                }

                // Runs only after the file loop completes, so if an exception stops the loop,
                // effects from files already read are not added here, although their collections
                // were.
                foreach (var effect in loadedEffects)
                {
                    soundEffects[effect.id] = effect;
                }

                EstimateMemoryUsage();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[SoundEffectLoader] Failed to load sound effects. Exception: {ex.Message}");
            }
            finally
            {
                // Runs even after an exception, so queued callers are answered and the loaded
                // signal is sent in every case.
                _soundEffectsLoaded = true;
                FlushPendingRequests();

                if (flightDirector)
                {
                    Signals.Get<FdSoundEffectsLoadedSignal>().Dispatch();
                }
                else
                {
                    Signals.Get<SoundEffectsLoadedSignal>().Dispatch();
                }
            }
        }

        private void FlushPendingRequests()
        {
            // Clip requests go through the asynchronous lookup and may still load clips; the lists
            // are cleared afterwards, and requests arriving now bypass the queue because the
            // loaded flag is already set.
            if (_pendingAudioClipRequests.Count > 0)
            {
                foreach (var (id, callbacks) in _pendingAudioClipRequests)
                {
                    foreach (var callback in callbacks)
                    {
                        OnSoundEffectAudioClipRequested(id, callback).Forget();
                    }
                }
                _pendingAudioClipRequests.Clear();
            }

            if (_pendingIdRequestsByPath.Count > 0)
            {
                foreach (var (path, callbacks) in _pendingIdRequestsByPath)
                {
                    foreach (var callback in callbacks)
                    {
                        ResolveSoundEffectIdFromPath(path, callback);
                    }
                }
                _pendingIdRequestsByPath.Clear();
            }
        }

        private static string[] GetJsonConfigFiles()
        {
            string baseDir = Path.Combine(
                ConfigManager.ContentPackPath,
                FileUtilities.NormalizePathSeparators(ResourcesSubdirectory));

            // A missing folder yields no files, so loading finishes with no effects but still
            // signals completion.
            return !Directory.Exists(baseDir) ? System.Array.Empty<string>() : Directory.GetFiles(baseDir, "*.json", SearchOption.AllDirectories);
        }

        /// <summary>
        /// effects is set inside the read callback and stays null when the file cannot be read or
        /// its JSON does not parse.
        /// </summary>
        private static async UniTask<SoundEffect[]> ReadAndDeserializeConfigAsync(string fullPath)
        {
            SoundEffect[] effects = null;
            await FileUtilities.TryReadFromFileAsync(
                fullPath, 
                content =>
                {
                    if (!JsonHelper.TryDeserializeObject(content, out effects))
                    {
                        Debug.LogError($"[SoundEffectLoader] Failed to parse sound effects config: {content}");
                    }
                },
                null);
            return effects;
        }
        
        /// <summary>
        /// Checks run in order: relative path validity, supported extension, then file existence;
        /// each failure logs and returns false.
        /// </summary>
        private static bool TryGetValidAudioPath(string relativePath, out string fullPath)
        {
            fullPath = null;
            if (!FileUtilities.IsValidRelativePath(relativePath))
            {
                Debug.LogError($"[SoundEffectLoader] Invalid relative path: {relativePath}");
                return false;
            }
            
            fullPath = FileUtilities.NormalizePathSeparators(
                Path.Combine(ConfigManager.ContentPackPath, 
                FileUtilities.NormalizePathSeparators(ResourcesSubdirectory), 
                relativePath));
            var extension = Path.GetExtension(fullPath);
            if (!SupportedExtensions.Contains(extension, System.StringComparer.OrdinalIgnoreCase))
            {
                Debug.LogError($"[SoundEffectLoader] Unsupported audio file extension: {extension} for file: {relativePath}");
                return false;
            }

            if (!File.Exists(fullPath))
            {
                Debug.LogError($"[SoundEffectLoader] Audio file does not exist at path: {fullPath}");
                return false;
            }
            
            return true;
        }

        private static async UniTask<AudioClip> TryLoadAudioClipAsync(string fullPath, string relativePath)
        {
            // Turns the file system path into a file URI for UnityWebRequest.
            var absolutePath = new System.Uri(fullPath).AbsoluteUri;
            
            using var req = UnityWebRequestMultimedia.GetAudioClip(absolutePath, AudioType.UNKNOWN);
            try
            {
                // The UniTask await throws UnityWebRequestException on a failed request; the
                // result check below handles that case.
                await req.SendWebRequest();
            }
            catch (UnityWebRequestException)
            {
                // Handled by the result check below.
            }
            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[SoundEffectLoader] Failed to load audio: {relativePath}");
                return null;
            }

            return DownloadHandlerAudioClip.GetContent(req);
        }

        private void EstimateMemoryUsage()
        {
            long totalMemory = 0;
            int clipCount = 0;
            foreach (SoundEffect effect in soundEffects.Values)
            {
                if (!effect.clip)
                {
                    continue;
                }

                // Counts 4 bytes per sample per channel; e.g. 44100 samples in 2 channels gives
                // 352,800 bytes.
                totalMemory += effect.clip.samples * effect.clip.channels * 4;
                ++clipCount;
            }

            // Integer division truncates, so a total under 1 MB reports 0.
            long totalMemoryMb = totalMemory / (1024 * 1024);
            float estimationTime = Time.realtimeSinceStartup - _loadStartTime;
            Debug.Log($"[SoundEffectLoader] Loaded {clipCount} sound effects over {estimationTime:F1} seconds. Estimated memory usage: {totalMemoryMb} MB.");
        }

#endregion
    }
    
    /// <summary>
    /// Serializable data holding one sound effect id, defaulting to an empty string.
    /// </summary>
    [System.Serializable]
    public class PlaySoundEffectCue
    {
        public string id = "";
    }

    /// <summary>
    /// Serializable data holding a list of sound effect ids.
    /// </summary>
    [System.Serializable]
    public class PlayRandomSoundEffectCue
    {
        public string[] ids;
    }
}
