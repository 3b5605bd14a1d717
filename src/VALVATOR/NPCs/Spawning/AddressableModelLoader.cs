/*
 * Loads GameObject models through Addressables on request and hands each one to a caller-supplied
 * callback once it is available. Requests arrive through RequestModelSignal and are queued while
 * the content catalog is loading, then replayed. Each key gets at most one load in flight, with
 * extra callers added to that load's list, and finished handles are cached for later requests. The
 * catalog is reloaded at Start and after a successful content pack sync that touched Addressables
 * paths, and each reload releases every cached model and catalog handle. OnDestroy sets a shutdown
 * flag that in-flight loads check after each await.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using SpaceGraphicsToolkit;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using ZLinq;
using IResourceLocator = UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator;

namespace VALVATOR.NPCs.Spawning
{
    public class AddressableModelLoader : MonoBehaviour
    {
        /// <summary>
        /// Requests received while _catalogsLoaded is false, replayed in arrival order by
        /// ProcessPendingRequests.
        /// </summary>
        private readonly Queue<(string model, Action<GameObject> callback)> _pendingRequests = new();
        /// <summary>
        /// Keyed by trimmed model key; this component owns these handles and releases them on
        /// catalog reload and on destroy.
        /// </summary>
        private readonly Dictionary<string, AsyncOperationHandle<GameObject>> _loadedModelHandles = new();
        /// <summary>
        /// A key being present means a load for it is in flight, so later requests for the same key
        /// only append their callback.
        /// </summary>
        private readonly Dictionary<string, List<Action<GameObject>>> _callbacksAwaitingLoad = new();
        private readonly List<AsyncOperationHandle<IResourceLocator>> _catalogHandles = new();

        /// <summary>
        /// False during a catalog reload so new requests are queued; set true after every load
        /// attempt, including failures, so queued requests are never left waiting.
        /// </summary>
        private bool _catalogsLoaded;
        private bool _catalogLoadInProgress;
        /// <summary>
        /// Set when a refresh is asked for while one is running; the running refresh then loops
        /// once more.
        /// </summary>
        private bool _catalogReloadQueued;
        private bool _isShuttingDown;

        private void OnEnable()
        {
            Signals.Get<RequestModelSignal>().AddListener(OnModelRequested);

            if (ContentPackManager.Instance != null)
            {
                // Subscribes only if the manager instance exists when this component is enabled.
                ContentPackManager.Instance.OnSyncCompleted += HandleContentPackSyncCompleted;
            }
        }

        private void OnDisable()
        {
            Signals.Get<RequestModelSignal>().RemoveListener(OnModelRequested);

            if (ContentPackManager.Instance != null)
            {
                ContentPackManager.Instance.OnSyncCompleted -= HandleContentPackSyncCompleted;
            }

            // Also drops the callbacks of loads in flight, so a load that finishes later still
            // caches its handle but calls nobody.
            ClearPendingRequests();
        }

        private void OnDestroy()
        {
            // Set before releasing anything so loads and catalog reloads still awaiting see it and
            // release their own handles instead of storing them.
            _isShuttingDown = true;
            ClearPendingRequests();
            ReleaseLoadedModelHandles();
            ReleaseCatalogHandles();
        }

        private void Start()
        {
            RefreshCatalogsAsync().Forget();
        }

        private void HandleContentPackSyncCompleted(ContentPackSyncResult result)
        {
            // Reloads only for a successful sync that changed, added or may have deleted files
            // under the Addressables folder.
            if (_isShuttingDown || result == null || !result.success)
            {
                return;
            }

            if (!DidSyncTouchAddressables(result))
            {
                return;
            }

            Debug.Log("[AddressableModelLoader] Content pack sync updated Addressables content. Reloading catalogs.");
            RefreshCatalogsAsync().Forget();
        }

        private void OnModelRequested(string model, Action<GameObject> callback)
        {
            if (_isShuttingDown || string.IsNullOrWhiteSpace(model) || callback == null)
            {
                return;
            }

            // A callback whose target is a destroyed Unity object is dropped here, before it can
            // be queued.
            if (!IsCallbackTargetAlive(callback))
            {
                return;
            }

            // Trimming means " ship " and "ship" share one cache entry and one in-flight load.
            model = NormalizeModelKey(model);

            if (!_catalogsLoaded)
            {
                Debug.Log($"[AddressableModelLoader] Catalogs not yet loaded. Caching request for: {model}");
                _pendingRequests.Enqueue((model, callback));
                return;
            }

            if (TryGetLoadedModel(model, out var loadedModel))
            {
                InvokeCallback(callback, loadedModel, model);
                return;
            }

            if (_callbacksAwaitingLoad.TryGetValue(model, out var callbacks))
            {
                // A second request for a key already loading joins its list; both callbacks are
                // called when that single load finishes.
                callbacks.Add(callback);
                return;
            }

            _callbacksAwaitingLoad[model] = new List<Action<GameObject>> { callback };
            LoadModelAsync(model).Forget();
        }

        private async UniTaskVoid LoadModelAsync(string model)
        {
            var handle = default(AsyncOperationHandle<GameObject>);

            try
            {
                // If this throws before assignment, handle stays default and ReleaseHandle skips
                // it because it is not valid.
                handle = Addressables.LoadAssetAsync<GameObject>(model);
                await handle.Task;

                // Shutdown may have happened during the await; the handle is released rather than
                // cached, because OnDestroy has already released the cache.
                if (_isShuttingDown)
                {
                    ReleaseHandle(handle);
                    return;
                }

                if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
                {
                    _loadedModelHandles[model] = handle;
                    // The handle is cached before callbacks run, so a callback that requests the
                    // same model again gets it straight from the cache.
                    NotifyAwaitingCallbacks(model, handle.Result);
                    return;
                }

                Debug.LogError($"[AddressableModelLoader] Failed to load model: {model}.");
                ReleaseHandle(handle);
                // A null model makes InvokeCallback skip every caller, so failure clears the
                // waiting list without calling anyone.
                NotifyAwaitingCallbacks(model, null);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AddressableModelLoader] Failed to load model: {model}. Exception: {ex}");
                ReleaseHandle(handle);
                NotifyAwaitingCallbacks(model, null);
            }
        }

        private async UniTaskVoid RefreshCatalogsAsync()
        {
            if (_isShuttingDown)
            {
                return;
            }

            // Only one reload runs at a time; a request made during a reload is folded into a
            // single extra pass.
            if (_catalogLoadInProgress)
            {
                _catalogReloadQueued = true;
                return;
            }

            // Example: a sync finishes while the first load awaits, so the flag is set, and after
            // that load completes the loop runs once more and then exits.
            do
            {
                _catalogReloadQueued = false;
                _catalogLoadInProgress = true;

                try
                {
                    await LoadCatalogsInternalAsync();
                }
                finally
                {
                    // Cleared in finally so a thrown exception cannot leave reloads blocked
                    // forever.
                    _catalogLoadInProgress = false;
                }
            }
            while (_catalogReloadQueued && !_isShuttingDown);
        }

        private async UniTask LoadCatalogsInternalAsync()
        {
            try
            {
                // Cleared first so requests arriving during the reload are queued, not loaded from
                // a catalog that is being replaced.
                _catalogsLoaded = false;
                // Models loaded from the old catalog are released, so later requests load them
                // again from the new one.
                ReleaseLoadedModelHandles();
                ReleaseCatalogHandles();

                var folderPath = NormalizeFileSystemPath(ConfigManager.CurrentPlatformAddressablesFolderPath);

                if (!System.IO.Directory.Exists(folderPath))
                {
                    Debug.LogWarning($"[AddressableModelLoader] Addressables folder does not exist: {folderPath}");
                    _catalogsLoaded = true;
                    ProcessPendingRequests();
                    return;
                }

                // Directory scan runs on the thread pool, keeping file system access off the main
                // thread.
                var catalogFiles = await UniTask.RunOnThreadPool(() => System.IO.Directory
                    .GetFiles(folderPath)
                    .AsValueEnumerable()
                    .Where(IsCatalogJsonFile)
                    .Select(NormalizeFileSystemPath)
                    .ToArray());

                if (catalogFiles.Length == 0)
                {
                    Debug.LogWarning($"[AddressableModelLoader] No catalog json files found in: {folderPath}");
                    _catalogsLoaded = true;
                    ProcessPendingRequests();
                    return;
                }

                // Only one catalog is loaded even when several match; the others are just listed
                // in the warning.
                if (catalogFiles.Length > 1)
                {
                    Debug.LogWarning(
                        $"[AddressableModelLoader] Multiple catalogs detected. Using newest file only. Found: {string.Join(", ", catalogFiles)}");
                }

                var catalogPath = SelectNewestCatalogFile(catalogFiles);

                var op = Addressables.LoadContentCatalogAsync(catalogPath);
                await op.ToUniTask();

                // Shutdown during the catalog await releases the new handle and skips replaying
                // queued requests, which OnDestroy has cleared.
                if (_isShuttingDown)
                {
                    ReleaseHandle(op);
                    return;
                }

                if (op.Status == AsyncOperationStatus.Succeeded)
                {
                    _catalogHandles.Add(op);
                    Debug.Log($"[AddressableModelLoader] Loaded catalog: {catalogPath}");
                }
                else
                {
                    Debug.LogError($"[AddressableModelLoader] Failed to load catalog: {catalogPath}");
                    ReleaseHandle(op);
                }

                // Marked loaded even when the catalog failed, so queued requests go ahead and each
                // failed model load is logged on its own.
                _catalogsLoaded = true;
                ProcessPendingRequests();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AddressableModelLoader] Failed to load catalogs. Exception: {ex}");
                // Same as the other paths: any exception still unblocks queued requests.
                _catalogsLoaded = true;
                ProcessPendingRequests();
            }
        }

        private static bool DidSyncTouchAddressables(ContentPackSyncResult result)
        {
            if (result == null)
            {
                return false;
            }

            // Short-circuits on the first list that contains an Addressables path; null lists
            // count as untouched.
            return ContainsAddressablesPath(result.downloadedFiles)
                   || ContainsAddressablesPath(result.updatedFiles)
                   || ContainsAddressablesPath(result.potentialDeletions);
        }

        private static bool ContainsAddressablesPath(IEnumerable<string> relativePaths)
        {
            if (relativePaths == null)
            {
                return false;
            }

            foreach (var path in relativePaths)
            {
                if (ContentPackManager.IsAddressablesRelativePath(path))
                {
                    return true;
                }
            }

            return false;
        }

        private void ProcessPendingRequests()
        {
            // Each replay goes back through OnModelRequested, which now sees _catalogsLoaded true,
            // so nothing is re-queued and dead callback targets are filtered again.
            while (_pendingRequests.Count > 0)
            {
                var (model, callback) = _pendingRequests.Dequeue();
                OnModelRequested(model, callback);
            }
        }

        private bool TryGetLoadedModel(string model, out GameObject loadedModel)
        {
            loadedModel = null;

            if (!_loadedModelHandles.TryGetValue(model, out var handle))
            {
                return false;
            }

            // A cached handle that has become invalid, failed or lost its result is evicted and
            // released, so the caller starts a fresh load.
            if (!handle.IsValid() || handle.Status != AsyncOperationStatus.Succeeded || handle.Result == null)
            {
                _loadedModelHandles.Remove(model);
                ReleaseHandle(handle);
                return false;
            }

            loadedModel = handle.Result;
            return true;
        }

        private void NotifyAwaitingCallbacks(string model, GameObject loadedModel)
        {
            if (!_callbacksAwaitingLoad.TryGetValue(model, out var callbacks))
            {
                return;
            }

            // Removed before callbacks run, so a callback that requests the same model sees no
            // in-flight entry and the cache answers it.
            _callbacksAwaitingLoad.Remove(model);

            foreach (var callback in callbacks)
            {
                InvokeCallback(callback, loadedModel, model);
            }
        }

        private void ClearPendingRequests()
        {
            _pendingRequests.Clear();
            _callbacksAwaitingLoad.Clear();
        }

        private void ReleaseLoadedModelHandles()
        {
            foreach (var handle in _loadedModelHandles.Values)
            {
                ReleaseHandle(handle);
            }

            _loadedModelHandles.Clear();
        }

        private void ReleaseCatalogHandles()
        {
            foreach (var handle in _catalogHandles)
            {
                ReleaseHandle(handle);
            }

            _catalogHandles.Clear();
        }

        /// <summary>
        /// Only non-null models reach the callback, and an exception thrown inside the callback is
        /// logged so it cannot stop the remaining callbacks.
        /// </summary>
        private static void InvokeCallback(Action<GameObject> callback, GameObject loadedModel, string model)
        {
            if (!IsCallbackTargetAlive(callback) || loadedModel == null)
            {
                return;
            }

            try
            {
                callback(loadedModel);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[AddressableModelLoader] Callback for model '{model}' threw an exception: {ex}");
            }
        }

        private static bool IsCallbackTargetAlive(Action<GameObject> callback)
        {
            if (callback == null)
            {
                return false;
            }

            // Delegates with no target or a non-Unity target count as alive; Unity targets are
            // tested with Unity's overloaded null check, which is true for destroyed objects.
            if (callback.Target is not UnityEngine.Object unityObject)
            {
                return true;
            }

            return unityObject != null;
        }

        private static void ReleaseHandle<TObject>(AsyncOperationHandle<TObject> handle)
        {
            // The validity check lets callers pass default or already-invalid handles without
            // special cases.
            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }
        }

        private static string NormalizeModelKey(string model)
        {
            return model.Trim();
        }

        private static bool IsCatalogJsonFile(string path)
        {
            // Matches file names containing "catalog" in any case with a .json extension:
            // "Catalog_main.JSON" matches, "catalog.hash" does not.
            return System.IO.Path.GetFileName(path).IndexOf("catalog", StringComparison.OrdinalIgnoreCase) >= 0
                   && System.IO.Path.GetExtension(path)
                       .Equals(".json", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires a non-empty array, which the caller checks; on equal write times the earlier
        /// entry in the array wins because the comparison is strict.
        /// </summary>
        private static string SelectNewestCatalogFile(string[] catalogFiles)
        {
            var newestFile = catalogFiles[0];
            var newestUtc = System.IO.File.GetLastWriteTimeUtc(newestFile);

            for (var i = 1; i < catalogFiles.Length; i++)
            {
                var candidate = catalogFiles[i];
                var candidateUtc = System.IO.File.GetLastWriteTimeUtc(candidate);

                if (candidateUtc > newestUtc)
                {
                    newestFile = candidate;
                    newestUtc = candidateUtc;
                }
            }

            return newestFile;
        }

        private static string NormalizeFileSystemPath(string path)
        {
            // Null or whitespace paths are returned unchanged, so Directory.Exists receives them
            // as they are.
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            try
            {
                // Makes the path absolute and uses forward slashes, for example "C:\data\aa"
                // becomes "C:/data/aa"; if GetFullPath throws, only the slashes are changed.
                return System.IO.Path.GetFullPath(path).Replace('\\', '/');
            }
            catch
            {
                return path.Replace('\\', '/');
            }
        }
    }
}
