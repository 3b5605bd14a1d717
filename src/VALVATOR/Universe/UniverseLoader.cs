/*
 * Loads location and star map definitions from JSON files under the content pack's Universe folder
 * and answers star map requests that arrive through two signals. Awake registers the signal
 * handlers and Start begins the asynchronous load, so requests can arrive before loading finishes.
 * Those early requests are queued by key and answered once both folders have been read. Star maps
 * are built after locations because each map looks up its location IDs in the loaded locations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Universe;
using Template.Scripts.Utilities;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace VALVATOR.Universe
{
    public class UniverseLoader : MonoBehaviour
    {
        /// <summary>
        /// Files are read from ContentPackPath/Universe/Locations and
        /// ContentPackPath/Universe/StarMaps, including all nested subfolders.
        /// </summary>
        private const string UniverseDirectory = "Universe";
        private const string LocationsSubdirectory = "Locations";
        private const string StarMapsSubdirectory = "StarMaps";

        [Space(10f)]
        [SerializeField] private SerializedDictionary<string, StarMap>  starMaps  = new();
        [Space(10f)]
        [SerializeField] private SerializedDictionary<string, Location> locations = new();

        /// <summary>
        /// Decides whether an incoming request is answered at once or queued. Set only after both
        /// load steps have returned, even if either one logged an exception.
        /// </summary>
        private bool _universeLoaded = false;

        /// <summary>
        /// Each key holds every callback that asked for it before loading finished. For example,
        /// two early requests for "alpha" give one entry with two callbacks, and both later receive
        /// the same StarMap.
        /// </summary>
        private readonly Dictionary<string, List<Action<StarMap>>>            _pendingStarMapRequests     = new();
        private readonly Dictionary<Guid, List<Action<List<StarMap>>>> _pendingStarMapListRequests = new();

        public class RequestStarMapSignal : ASignal<string, Action<StarMap>> { }
        public class RequestStarMapListSignal : ASignal<Guid, Action<List<StarMap>>> { }

        private void Awake()
        {
            // Registered in Awake rather than Start so that requests sent by other objects during
            // startup are queued instead of missed.
            Signals.Get<RequestStarMapSignal>().AddListener(OnStarMapRequested);
            Signals.Get<RequestStarMapListSignal>().AddListener(OnStarMapListRequested);
        }

        private void OnDestroy()
        {
            // Unregistering keeps the signals from calling into this component after it has been
            // destroyed.
            Signals.Get<RequestStarMapSignal>().RemoveListener(OnStarMapRequested);
            Signals.Get<RequestStarMapListSignal>().RemoveListener(OnStarMapListRequested);
        }

        private void Start() => LoadUniverse().Forget();

        private async UniTaskVoid LoadUniverse()
        {
            // Locations must be loaded first, because InitializeStarMaps resolves each star map's
            // locationIds against the locations dictionary.
            await LoadLocations();
            await LoadStarMaps();

            // Set before flushing so that a callback which raises a new request while the queues
            // are being drained is answered directly and does not add to a dictionary that is
            // being enumerated.
            _universeLoaded = true;

            FlushPendingStarMapRequests();
            FlushPendingListRequests();
        }

        private async UniTask LoadLocations()
        {
            var locationsFolder = Path.Combine(ConfigManager.ContentPackPath, UniverseDirectory, LocationsSubdirectory);

            try
            {
                // Only the directory scan runs on the thread pool. Reading and parsing each file
                // happens in the loop below.
                var locationFiles = await UniTask.RunOnThreadPool(
                    () => Directory.GetFiles(locationsFolder, "*.json", SearchOption.AllDirectories));

                foreach (var filePath in locationFiles)
                {
                    // A file that cannot be read, cannot be parsed, or has a null or repeated ID
                    // is logged and skipped. The rest of the folder still loads.
                    if (!FileUtilities.TryReadFromFile(filePath, out string data))
                    {
                        Debug.LogError($"[UniverseLoader] Failed to read location data from file: {filePath}.");
                        continue;
                    }

                    if (!JsonHelper.TryDeserializeObject(data, out Location location))
                    {
                        Debug.LogError($"[UniverseLoader] Failed to parse location data from file: {filePath}.");
                        continue;
                    }

                    // A null id is rejected here, but an empty string passes TryAdd and is
                    // reported later by ValidateLocations.
                    if (location.id == null || !locations.TryAdd(location.id, location))
                    {
                        Debug.LogError($"[UniverseLoader] Location from file '{filePath}' has a missing or duplicate ID.");
                        continue;
                    }
                }

                ValidateLocations();
            }
            catch (Exception e)
            {
                // A missing folder or any other exception ends location loading. Files added
                // before the exception stay in the dictionary, and star map loading still runs.
                Debug.LogError($"[UniverseLoader] Failed to load locations from '{locationsFolder}'. Exception: {e.Message}");
            }
        }

        /// <summary>
        /// Only logs problems. A location with an empty ID, name or description stays loaded and
        /// usable.
        /// </summary>
        private void ValidateLocations()
        {
            foreach ((var locationId, var location) in locations)
            {
                if (string.IsNullOrEmpty(location.id))
                {
                    Debug.LogError($"[UniverseLoader] Location '{location.name}' has no ID.");
                }

                if (string.IsNullOrEmpty(location.name))
                {
                    Debug.LogError($"[UniverseLoader] Location '{location.id}' has no name.");
                }

                if (string.IsNullOrEmpty(location.description))
                {
                    Debug.LogError($"[UniverseLoader] Location '{location.id}' has no description.");
                }
            }
        }

        private async UniTask LoadStarMaps()
        {
            var starMapsFolder = Path.Combine(ConfigManager.ContentPackPath, UniverseDirectory, StarMapsSubdirectory);

            try
            {
                var starMapFiles = await UniTask.RunOnThreadPool(
                    () => Directory.GetFiles(starMapsFolder, "*.json", SearchOption.AllDirectories));

                foreach (var filePath in starMapFiles)
                {
                    if (!FileUtilities.TryReadFromFile(filePath, out string data))
                    {
                        Debug.LogError($"[UniverseLoader] Failed to read star map data from file: {filePath}.");
                        continue;
                    }

                    if (!JsonHelper.TryDeserializeObject(data, out StarMap starMap))
                    {
                        Debug.LogError($"[UniverseLoader] Failed to parse star map data from file: {filePath}.");
                        continue;
                    }

                    if (starMap.id == null || !starMaps.TryAdd(starMap.id, starMap))
                    {
                        Debug.LogError($"[UniverseLoader] Star map from file '{filePath}' has a missing or duplicate ID.");
                        continue;
                    }
                }

                InitializeStarMaps();
            }
            catch (Exception e)
            {
                Debug.LogError($"[UniverseLoader] Failed to load star maps from '{starMapsFolder}'. Exception: {e.Message}");
            }
        }

        /// <summary>
        /// Attaches the matching Location objects to each map and then calls Initialize, so
        /// Initialize can rely on starMap.locations already being filled.
        /// </summary>
        private void InitializeStarMaps()
        {
            foreach ((string starMapId, StarMap starMap) in starMaps)
            {
                if (string.IsNullOrEmpty(starMap.id))
                {
                    Debug.LogError($"[UniverseLoader] A star map has no ID.");
                    // A map with an empty ID stays in the dictionary but receives no locations and
                    // is never initialized.
                    continue;
                }

                foreach (var locationId in starMap.locationIds)
                {
                    // IDs that match no loaded location are skipped without a log entry, so a map
                    // can end up with fewer locations than it lists.
                    if (locations.TryGetValue(locationId, out var location))
                    {
                        starMap.locations.Add(location);
                    }
                }

                starMap.Initialize();
            }
        }

        private void OnStarMapRequested(string starMapId, Action<StarMap> callback)
        {
            if (!_universeLoaded)
            {
                if (_pendingStarMapRequests.TryGetValue(starMapId, out var pending))
                {
                    pending.Add(callback);
                }
                else
                {
                    _pendingStarMapRequests[starMapId] = new List<Action<StarMap>> { callback };
                }
                return;
            }

            // The universe is already loaded at this point, so the callback runs synchronously
            // inside the signal dispatch.
            ResolveStarMapRequest(starMapId, callback);
        }

        private void ResolveStarMapRequest(string starMapId, Action<StarMap> callback)
        {
            if (string.IsNullOrEmpty(starMapId))
            {
                // An empty or null ID returns without invoking the callback, so the caller
                // receives no reply.
                return;
            }

            if (!starMaps.TryGetValue(starMapId, out var starMap))
            {
                Debug.LogError($"[UniverseLoader] Star Map ID {starMapId} not found.");
                // An unknown ID is logged, and the callback is still invoked with null so the
                // caller can handle the missing map.
                callback?.Invoke(null);
                return;
            }

            callback?.Invoke(starMap);
        }

    private void FlushPendingStarMapRequests()
    {
        if (_pendingStarMapRequests.Count == 0) return;

        foreach ((string starMapId, List<Action<StarMap>> callbacks) in _pendingStarMapRequests)
        {
            foreach (var callback in callbacks)
            {
                ResolveStarMapRequest(starMapId, callback);
            }
        }

        // Cleared after the loop because removing entries during enumeration would invalidate the
        // enumerator.
        _pendingStarMapRequests.Clear();
    }

    private void OnStarMapListRequested(Guid requestId, Action<List<StarMap>> callback)
    {
        if (!_universeLoaded)
        {
            if (_pendingStarMapListRequests.TryGetValue(requestId, out var pending))
            {
                pending.Add(callback);
            }
            else
            {
                _pendingStarMapListRequests[requestId] = new List<Action<List<StarMap>>> { callback };
            }
            return;
        }

        ResolveStarMapListRequest(requestId, callback);
    }

    /// <summary>
    /// requestId only groups queued callbacks. Every callback gets all loaded star maps, regardless
    /// of its ID.
    /// </summary>
    private void ResolveStarMapListRequest(Guid requestId, Action<List<StarMap>> callback)
    {
        // A new list is built for each callback, so one caller changing its list does not affect
        // the others. The StarMap objects inside are shared.
        var list = new List<StarMap>();
        foreach ((string _, StarMap starMap) in starMaps)
        {
            list.Add(starMap);
        }
        callback?.Invoke(list);
    }

    private void FlushPendingListRequests()
    {
        if (_pendingStarMapListRequests.Count == 0) return;

        foreach ((Guid requestId, List<Action<List<StarMap>>> callbacks) in _pendingStarMapListRequests)
        {
            foreach (var callback in callbacks)
            {
                ResolveStarMapListRequest(requestId, callback);
            }
        }

        _pendingStarMapListRequests.Clear();
    }
}
}
