/*
 * Keeps a local content-pack folder in step with remote JSON manifests. For each manifest it
 * fetches the remote copy and loads the local one. It then plans new, changed and local-only
 * files, downloads and SHA-256-checks the planned files, and saves a merged local manifest. An
 * update check caches its per-manifest plans as a PendingSyncSession. The download step reuses
 * that session, or runs a fresh check when the requested manifests differ. One isSyncInProgress
 * flag and one linked CancellationTokenSource let a single check or download run at a time.
 * Progress and results go out through events and serialized status fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using deVoid.Utils;
using Newtonsoft.Json;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.Networking;

namespace VALVATOR.Config
{
    /// <summary>
    /// Manages comparing the local content-pack manifest
    /// against the remote manifest hosted on the backend.
    /// Supports multiple manifests per sync run.
    /// </summary>
    public class ContentPackManager : MonoBehaviour
    {
        /// <summary>
        /// Root that manifest and file relative paths are appended to; it only seeds the serialized
        /// field below, so a value stored on the component overrides it.
        /// </summary>
        public const string DefaultRemoteContentPackRootUrl = "https://content-host.example/infinitycommand/contentpack/";
        /// <summary>
        /// Folder created under Application.persistentDataPath when ConfigManager supplies no
        /// content-pack path.
        /// </summary>
        private const string ContentPackFolderName = "ContentPack";
        /// <summary>
        /// First path segment of the per-platform Addressables manifests, and the prefix that
        /// IsAddressablesRelativePath uses to mark a manifest as Addressables content.
        /// </summary>
        private const string AddressablesFolderName = "Addressables";
        /// <summary>
        /// Suffix for the partial file a download writes before it replaces the real file.
        /// </summary>
        private const string TempFileExtension = ".download";
        /// <summary>
        /// Files of this many bytes or fewer are never reused from disk when they are missing from
        /// the local manifest; they are downloaded again, and only larger files go through the size
        /// and SHA-256 reuse checks.
        /// </summary>
        private const long ReuseExistingFileSizeThresholdBytes = 256000;
        /// <summary>
        /// Upper bound on parallel SHA-256 checks of reusable files: half the processor count,
        /// capped at 4 and never below 1. With 8 processors it is 4, with 2 it is 1, and with 1 the
        /// division gives 0, which is raised to 1.
        /// </summary>
        private static readonly int MaxConcurrentLocalHashVerificationTasks = Math.Max(
            1,
            Math.Min(4, Environment.ProcessorCount / 2));

        /// <summary>
        /// Set in Awake to the last instance that woke; OnDestroy leaves it unchanged.
        /// </summary>
        public static ContentPackManager Instance { get; private set; }

        /// <summary>
        /// Read when an update check starts and again for every URL built; a blank value makes the
        /// check fail with an InvalidOperationException before any request is sent.
        /// </summary>
        [Header("Remote Source")]
        [SerializeField] private string remoteContentPackRootUrl = DefaultRemoteContentPackRootUrl;

        /// <summary>
        /// When true, a successful download that touched any Addressables manifest also clears
        /// Unity's AssetBundle cache, and a refused clear turns the whole download result into a
        /// failure even though the files were already written.
        /// </summary>
        [Header("Addressables Cache")]
        [SerializeField] private bool clearAddressablesCacheAfterSuccessfulSync = false;

        /// <summary>
        /// Single lock shared by checks and downloads: RunUpdateCheckAsync and
        /// RunDownloadSessionAsync set it on entry and clear it in finally, while cache clearing,
        /// UI reset and cancellation only read it.
        /// </summary>
        [Header("Status")]
        [SerializeField, ReadOnly] private bool isSyncInProgress;
        /// <summary>
        /// Replaced by ResetProgress at the start of each operation, then updated field by field
        /// through SetProgress and the per-file download callback.
        /// </summary>
        [SerializeField, ReadOnly] private ContentPackSyncProgress currentSyncProgress = new ContentPackSyncProgress();
        /// <summary>
        /// Reused by GetContentPackStatus on every call rather than rebuilt, which is why its error
        /// list is cleared first there.
        /// </summary>
        [SerializeField, ReadOnly] private ConfigLoadStatus contentPackStatus;

        /// <summary>
        /// Outcome of the latest check, or the state a download left behind; the pending-count
        /// properties read its plan, which only lists files to download after a successful check.
        /// </summary>
        [SerializeField, ReadOnly] private ContentPackUpdateCheckResult pendingUpdateCheckResult =
            new ContentPackUpdateCheckResult();

        [SerializeField, ReadOnly] private ContentPackSyncResult lastSyncResult = new ContentPackSyncResult();

        /// <summary>
        /// Linked to the caller's token and this component's destroy token; created when an
        /// operation takes the lock and disposed and nulled in its finally, so CancelCurrentSync
        /// has something to cancel only while work runs.
        /// </summary>
        private CancellationTokenSource _syncCts;
        /// <summary>
        /// Per-manifest plans and manifests from the last successful check. The download step
        /// consumes it, and every download outcome, every failed or canceled check and every new
        /// check start set it back to null.
        /// </summary>
        private PendingSyncSession _pendingSyncSession;

        public bool IsSyncInProgress => isSyncInProgress;
        /// <summary>
        /// True only when the last check succeeded and left at least one file to fetch; after a
        /// completed download the stored plan has an empty download list, so this turns false.
        /// </summary>
        public bool HasPendingContentPackUpdates =>
            pendingUpdateCheckResult.success &&
            pendingUpdateCheckResult.pendingSyncPlan != null &&
            pendingUpdateCheckResult.pendingSyncPlan.filesToDownload.Count > 0;

        /// <summary>
        /// Zero when there is no plan or list, for example after a failed or canceled check.
        /// </summary>
        public int PendingContentPackUpdateCount =>
            pendingUpdateCheckResult.pendingSyncPlan?.filesToDownload?.Count ?? 0;

        /// <summary>
        /// Counts local manifest entries that no remote manifest lists; they are reported and kept
        /// in the saved manifest, and nothing here deletes them.
        /// </summary>
        public int PendingPotentialDeletionCount =>
            pendingUpdateCheckResult.pendingSyncPlan?.potentialDeletions?.Count ?? 0;

        public ContentPackSyncProgress CurrentSyncProgress => currentSyncProgress;
        public ContentPackUpdateCheckResult PendingUpdateCheckResult => pendingUpdateCheckResult;
        public ContentPackSyncResult LastSyncResult => lastSyncResult;

        public event Action<ContentPackSyncProgress> OnSyncProgressChanged;
        public event Action<ContentPackUpdateCheckResult> OnUpdateCheckCompleted;
        public event Action<ContentPackSyncResult> OnSyncCompleted;

        /// <summary>
        /// Registers the signal handlers so other code can start a check or a download without a
        /// reference to this component.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Signals.Get<CheckForContentPackUpdatesSignal>().AddListener(CheckForContentPackUpdates);
            Signals.Get<DownloadContentPackUpdatesSignal>().AddListener(DownloadContentPackUpdates);
        }

        /// <summary>
        /// Unhooks the signals and cancels any running operation before disposing its token source.
        /// </summary>
        private void OnDestroy()
        {
            Signals.Get<CheckForContentPackUpdatesSignal>().RemoveListener(CheckForContentPackUpdates);
            Signals.Get<DownloadContentPackUpdatesSignal>().RemoveListener(DownloadContentPackUpdates);
            _syncCts?.Cancel();
            _syncCts?.Dispose();
            _syncCts = null;
        }

        /// <summary>
        /// Reports readiness from the shared manifest at the content-pack root only. The status is
        /// ready whenever that file exists, even when its JSON cannot be parsed or has no version;
        /// those cases only set the version to "Unknown". A missing file adds an error and marks
        /// the pack not ready.
        /// </summary>
        public async UniTask<ConfigLoadStatus> GetContentPackStatus()
        {
            contentPackStatus.ready = true;
            contentPackStatus.errors.Clear();
            var localManifestPath = ResolveLocalManifestPath("manifest.json");

            if (!File.Exists(localManifestPath))
            {
                contentPackStatus.errors.Add(
                    $"Local manifest not found at '{localManifestPath}'. Content pack is not ready.");
                contentPackStatus.ready = false;
                contentPackStatus.version = "Unknown";
                return contentPackStatus;
            }

            try
            {
                var json = await File.ReadAllTextAsync(localManifestPath);
                if (JsonHelper.TryDeserializeObject(json, out ContentManifest manifest) &&
                    manifest != null &&
                    !string.IsNullOrWhiteSpace(manifest.contentPackVersion))
                {
                    contentPackStatus.version = manifest.contentPackVersion;
                }
                else
                {
                    contentPackStatus.version = "Unknown";
                }
            }
            catch
            {
                // Read and parse exceptions are swallowed here, so a present but unreadable
                // manifest still counts as ready.
                contentPackStatus.version = "Unknown";
            }

            return contentPackStatus;
        }

        /// <summary>
        /// Signal and context-menu handler; the task is fire-and-forget, so its outcome is visible
        /// only through events and the status fields.
        /// </summary>
        [ContextMenu("Check for Content Pack Updates")]
        private void CheckForContentPackUpdates()
        {
            CheckForContentPackUpdatesAsync().Forget();
        }

        [ContextMenu("Download Content Pack Updates")]
        private void DownloadContentPackUpdates()
        {
            DownloadContentPackUpdatesAsync().Forget();
        }

        /// <summary>
        /// Runs the shared-only sync, check then download, without awaiting it.
        /// </summary>
        [ContextMenu("Trigger Shared Content Sync")]
        public void TriggerSharedContentSync()
        {
            SyncSharedContentAsync().Forget();
        }

        [ContextMenu("Trigger Current Platform Addressables Sync")]
        public void TriggerCurrentPlatformAddressablesSync()
        {
            SyncCurrentPlatformAddressablesAsync().Forget();
        }

        /// <summary>
        /// Only requests cancellation; the running operation sees it at its next token check,
        /// reports Canceled and releases the lock in its own finally.
        /// </summary>
        [ContextMenu("Cancel Content Pack Sync")]
        public void CancelCurrentSync()
        {
            if (!isSyncInProgress)
            {
                return;
            }

            _syncCts?.Cancel();
        }

        [ContextMenu("Clear Addressables Cache")]
        public void ClearAddressablesCache()
        {
            ClearAddressablesCacheAsync().Forget();
        }

        /// <summary>
        /// Refused while an operation runs. Puts progress back to Idle and drops stored results
        /// only when they ended Failed or Canceled, so a successful check's pending plan and a
        /// successful sync result survive the reset.
        /// </summary>
        [ContextMenu("Reset Content Pack Sync UI State")]
        public void ResetContentPackSyncUiState()
        {
            if (isSyncInProgress)
            {
                return;
            }

            currentSyncProgress = new ContentPackSyncProgress
            {
                phase = ContentPackSyncPhase.Idle,
                statusMessage = "Ready.",
                localContentPackPath = ResolveLocalContentPackPath(),
                startedAtUtc = string.Empty,
                updatedAtUtc = DateTime.UtcNow.ToString("O"),
                completedAtUtc = string.Empty,
                overallProgress = 0f,
                currentFileProgress = 0f
            };

            if (pendingUpdateCheckResult.finalPhase is ContentPackSyncPhase.Failed or ContentPackSyncPhase.Canceled)
            {
                pendingUpdateCheckResult = new ContentPackUpdateCheckResult();
            }

            if (lastSyncResult.finalPhase is ContentPackSyncPhase.Failed or ContentPackSyncPhase.Canceled)
            {
                lastSyncResult = new ContentPackSyncResult();
            }

            NotifyProgressChanged();
        }

        /// <summary>
        /// Checks and then downloads the shared manifest and the current platform's Addressables
        /// manifest, each owning half of the progress bar.
        /// </summary>
        public UniTask<ContentPackSyncResult> SyncContentPackAsync(CancellationToken cancellationToken = default)
        {
            return RunCombinedSyncAsync(BuildFullSyncRequests(), cancellationToken);
        }

        public UniTask<ContentPackSyncResult> SyncSharedContentAsync(CancellationToken cancellationToken = default)
        {
            return RunCombinedSyncAsync(BuildSharedContentSyncRequests(), cancellationToken);
        }

        public UniTask<ContentPackSyncResult> SyncCurrentPlatformAddressablesAsync(CancellationToken cancellationToken = default)
        {
            return RunCombinedSyncAsync(BuildCurrentPlatformAddressablesSyncRequests(), cancellationToken);
        }

        /// <summary>
        /// Always checks both the shared and the Addressables manifests, whatever session is
        /// cached.
        /// </summary>
        public UniTask<ContentPackUpdateCheckResult> CheckForContentPackUpdatesAsync(
            CancellationToken cancellationToken = default)
        {
            return RunUpdateCheckAsync(BuildFullSyncRequests(), cancellationToken);
        }

        /// <summary>
        /// Uses the cached session when it was built for the same two manifests in the same order;
        /// otherwise it runs a check first.
        /// </summary>
        public UniTask<ContentPackSyncResult> DownloadContentPackUpdatesAsync(
            CancellationToken cancellationToken = default)
        {
            return DownloadContentPackUpdatesAsync(BuildFullSyncRequests(), cancellationToken);
        }

        /// <summary>
        /// Compares two manifests by path and hash. The remote manifest is validated strictly, so a
        /// missing path, missing hash or duplicate path throws; the local one is lenient and drops
        /// bad entries. Paths compare case-insensitively and both loops run in sorted order, so the
        /// plan lists come out sorted. Example: remote {a.bin:H1, b.bin:H2} and local {b.bin:H3,
        /// c.bin} give a.bin as new, b.bin as updated and c.bin as a potential deletion. A null
        /// local manifest acts as empty, making every remote entry new.
        /// </summary>
        public static ContentPackSyncPlan CreateSyncPlan(ContentManifest remoteManifest,
            ContentManifest localManifest)
        {
            if (remoteManifest == null)
            {
                throw new ArgumentNullException(nameof(remoteManifest));
            }

            if (localManifest == null)
            {
                localManifest = new ContentManifest();
            }

            // Validation writes each entry's normalized path back onto the entry, so the manifests
            // passed in are changed in place.
            var remoteEntries = ValidateAndCreateLookup(remoteManifest, nameof(remoteManifest));
            var localEntries = ValidateAndCreateLookup(localManifest, nameof(localManifest), allowMissingHashes: true, skipInvalidEntries: true);
            var syncPlan = new ContentPackSyncPlan();

            foreach (var remotePath in remoteEntries.Keys.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                var remoteEntry = remoteEntries[remotePath];
                if (!localEntries.TryGetValue(remotePath, out var localEntry))
                {
                    syncPlan.filesToDownload.Add(remoteEntry);
                    syncPlan.downloadedFiles.Add(remotePath);
                    continue;
                }

                // A local entry without a hash never equals the remote hash and is treated as
                // updated. A match means no work unless the file is gone from disk, which
                // ScheduleMissingLocalFilesForDownload handles.
                if (!string.Equals(remoteEntry.sha256, localEntry.sha256,
                        StringComparison.OrdinalIgnoreCase))
                {
                    syncPlan.filesToDownload.Add(remoteEntry);
                    syncPlan.updatedFiles.Add(remotePath);
                }
            }

            // Paths only in the local manifest are listed for reporting and are kept in the saved
            // manifest.
            foreach (var localPath in localEntries.Keys.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                if (!remoteEntries.ContainsKey(localPath))
                {
                    syncPlan.potentialDeletions.Add(localPath);
                }
            }

            return syncPlan;
        }

        public static string GetSharedManifestRelativePath()
        {
            return "manifest.json";
        }

        /// <summary>
        /// Builds a forward-slash path such as Addressables/X/manifest.json for the folder name " X
        /// ", trimming the name; a blank name throws.
        /// </summary>
        public static string GetAddressablesManifestRelativePath(string platformFolderName)
        {
            if (string.IsNullOrWhiteSpace(platformFolderName))
            {
                throw new InvalidOperationException("Addressables platform folder name is required.");
            }

            return FileUtilities.NormalizeWindowsToUnix(
                Path.Combine(AddressablesFolderName, platformFolderName.Trim(), "manifest.json"));
        }

        public static string GetCurrentPlatformAddressablesManifestRelativePath()
        {
            return GetAddressablesManifestRelativePath(ConfigManager.GetAddressablesPlatformFolderName());
        }

        /// <summary>
        /// True for the folder itself or anything beneath it, ignoring case:
        /// "addressables/x/manifest.json" matches but "AddressablesOld/manifest.json" does not.
        /// Normalization throws on rooted paths and on "." or ".." segments instead of returning
        /// false.
        /// </summary>
        public static bool IsAddressablesRelativePath(string relativePath)
        {
            var normalizedRelativePath = NormalizeRelativePath(relativePath);
            return !string.IsNullOrWhiteSpace(normalizedRelativePath) && (
                normalizedRelativePath.Equals(AddressablesFolderName, StringComparison.OrdinalIgnoreCase) ||
                normalizedRelativePath.StartsWith(AddressablesFolderName + "/",
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Size-only test used to pick candidates; during a check, only the later hash comparison
        /// lets a file be reused.
        /// </summary>
        public static bool CanReuseExistingLargeLocalFile(ContentManifestEntry remoteEntry,
            bool isMissingFromLocalManifest,
            string localFilePath)
        {
            return TryEvaluateExistingLocalFileReuse(remoteEntry, isMissingFromLocalManifest, localFilePath,
                out _, out _);
        }

        /// <summary>
        /// Adds entries that both manifests agree on but whose file is gone from disk, marking them
        /// as updated, so a lost file is fetched again even though no hash changed. Entries already
        /// scheduled, or missing from the local manifest, are skipped here. Both changed lists are
        /// re-sorted at the end because the appends break the sorted order. A remote path that
        /// resolves outside the content root throws.
        /// </summary>
        public static void ScheduleMissingLocalFilesForDownload(ContentPackSyncPlan syncPlan,
            ContentManifest remoteManifest,
            ContentManifest localManifest, string localContentPackPath)
        {
            if (syncPlan == null)
            {
                throw new ArgumentNullException(nameof(syncPlan));
            }

            if (remoteManifest == null)
            {
                throw new ArgumentNullException(nameof(remoteManifest));
            }

            if (string.IsNullOrWhiteSpace(localContentPackPath))
            {
                throw new InvalidOperationException("Local content-pack path is required.");
            }

            localManifest ??= new ContentManifest();

            var remoteEntries = ValidateAndCreateLookup(remoteManifest, nameof(remoteManifest));
            var localEntries = ValidateAndCreateLookup(localManifest, nameof(localManifest), allowMissingHashes: true, skipInvalidEntries: true);
            // Built from the plan's own entries so a path already scheduled by the hash comparison
            // is not added twice.
            var alreadyScheduled = new HashSet<string>(
                syncPlan.filesToDownload.Select(entry => NormalizeRelativePath(entry.relativePath)),
                StringComparer.OrdinalIgnoreCase);
            var updatedFiles = new HashSet<string>(syncPlan.updatedFiles, StringComparer.OrdinalIgnoreCase);

            foreach (var remotePath in remoteEntries.Keys.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
            {
                if (alreadyScheduled.Contains(remotePath))
                {
                    continue;
                }

                if (!localEntries.ContainsKey(remotePath))
                {
                    continue;
                }

                var localFilePath = ResolveSafeLocalFilePath(localContentPackPath, remotePath);
                if (File.Exists(localFilePath))
                {
                    continue;
                }

                syncPlan.filesToDownload.Add(remoteEntries[remotePath]);

                if (updatedFiles.Add(remotePath))
                {
                    syncPlan.updatedFiles.Add(remotePath);
                }

                alreadyScheduled.Add(remotePath);
            }

            syncPlan.filesToDownload = syncPlan.filesToDownload
                .OrderBy(entry => entry.relativePath, StringComparer.OrdinalIgnoreCase)
                .ToList();
            syncPlan.updatedFiles = syncPlan.updatedFiles
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Runs the size check, then hashes the local file on the thread pool; true only when both
        /// pass.
        /// </summary>
        public static async UniTask<bool> CanReuseExistingLargeLocalFileByHashAsync(
            ContentManifestEntry remoteEntry,
            bool isMissingFromLocalManifest,
            string localFilePath,
            CancellationToken cancellationToken = default)
        {
            return (await VerifyExistingLocalFileReuseByHashAsync(
                remoteEntry,
                isMissingFromLocalManifest,
                localFilePath,
                cancellationToken)).CanReuse;
        }

        /// <summary>
        /// Refuses to run during a check or download and reports its outcome through the progress
        /// fields. Returns false both on cancellation and when Unity declines to clear the cache,
        /// which ClearAddressablesCacheInternalAsync signals by throwing.
        /// </summary>
        public async UniTask<bool> ClearAddressablesCacheAsync(CancellationToken cancellationToken = default)
        {
            if (isSyncInProgress)
            {
                Debug.LogWarning("[ContentPackManager] Cannot clear the Addressables cache while a content-pack operation is in progress.");
                return false;
            }

            var startedAtUtc = DateTime.UtcNow.ToString("O");
            ResetProgress(startedAtUtc, ResolveLocalContentPackPath(), "Preparing to clear the Addressables cache...");

            try
            {
                await ClearAddressablesCacheInternalAsync(
                    cancellationToken,
                    updateProgress: true,
                    progressMessage: "Clearing the Addressables cache...");

                var completedAtUtc = DateTime.UtcNow.ToString("O");
                SetProgress(
                    ContentPackSyncPhase.Succeeded,
                    "Addressables cache cleared.",
                    overallProgress: 1f,
                    currentFileProgress: 1f,
                    completedAtUtc: completedAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);

                return true;
            }
            catch (OperationCanceledException)
            {
                var completedAtUtc = DateTime.UtcNow.ToString("O");
                SetProgress(
                    ContentPackSyncPhase.Canceled,
                    "Addressables cache clear canceled.",
                    overallProgress: null,
                    currentFileProgress: null,
                    completedAtUtc: completedAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);
                return false;
            }
            catch (Exception exception)
            {
                var completedAtUtc = DateTime.UtcNow.ToString("O");
                SetProgress(
                    ContentPackSyncPhase.Failed,
                    $"Addressables cache clear failed. {exception.Message}",
                    overallProgress: null,
                    currentFileProgress: null,
                    completedAtUtc: completedAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);
                Debug.LogError($"[ContentPackManager] Failed to clear the Addressables cache. {exception}");
                return false;
            }
        }

        /// <summary>
        /// Synchronous gate for reusing a file already on disk; checks run in order and the first
        /// failure is described in reason. Reuse needs the file to be absent from the local
        /// manifest, a remote size above the threshold, and a local file of exactly that size.
        /// Example: remote sizeBytes 300000 with a local file of 300000 bytes passes; a remote size
        /// of 256000 fails the threshold; a local file of 299999 bytes fails the size match.
        /// localFileSize stays 0 unless the length was read.
        /// </summary>
        private static bool TryEvaluateExistingLocalFileReuse(ContentManifestEntry remoteEntry,
            bool isMissingFromLocalManifest,
            string localFilePath,
            out long localFileSize,
            out string reason)
        {
            localFileSize = 0;

            // Files listed in the local manifest are judged by manifest hash instead, so their
            // disk contents are not consulted here.
            if (!isMissingFromLocalManifest)
            {
                reason = "The file already exists in the local manifest, so hash-based update rules still apply.";
                return false;
            }

            if (remoteEntry == null)
            {
                reason = "The remote manifest entry is missing.";
                return false;
            }

            if (remoteEntry.sizeBytes <= ReuseExistingFileSizeThresholdBytes)
            {
                reason = $"The file is {remoteEntry.sizeBytes} bytes, which is at or below the 250 KB reuse threshold.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(localFilePath))
            {
                reason = "The local file path is missing.";
                return false;
            }

            if (!File.Exists(localFilePath))
            {
                reason = "The file does not exist locally.";
                return false;
            }

            try
            {
                localFileSize = new FileInfo(localFilePath).Length;
                if (localFileSize != remoteEntry.sizeBytes)
                {
                    reason = $"The local file is {localFileSize} bytes but the remote manifest expects {remoteEntry.sizeBytes} bytes.";
                    return false;
                }

                reason = "The existing local file is larger than 250 KB and matches the expected byte size.";
                return true;
            }
            catch (Exception exception)
            {
                reason = $"Failed to read the local file size. {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Runs the check and, if it succeeded, the download with the same requests, which
        /// therefore match the session just cached. A failed or canceled check becomes a failed
        /// sync result and is announced through OnSyncCompleted too.
        /// </summary>
        private async UniTask<ContentPackSyncResult> RunCombinedSyncAsync(
            IReadOnlyList<ManifestSyncRequest> syncRequests,
            CancellationToken cancellationToken)
        {
            var checkResult = await RunUpdateCheckAsync(syncRequests, cancellationToken);
            if (!checkResult.success || checkResult.canceled)
            {
                var failedSyncResult = CreateSyncResultFromCheckResult(checkResult);
                lastSyncResult = failedSyncResult;
                OnSyncCompleted?.Invoke(failedSyncResult);
                return failedSyncResult;
            }

            return await DownloadContentPackUpdatesAsync(syncRequests, cancellationToken);
        }

        /// <summary>
        /// Check half of a sync. It takes the lock, resets progress and clears any earlier session
        /// before network work, checks each manifest in request order, then merges their plans and
        /// caches them as a PendingSyncSession. Every exit publishes OnUpdateCheckCompleted except
        /// the already-running return, which leaves stored state alone. An empty request list
        /// throws before any state changes.
        /// </summary>
        private async UniTask<ContentPackUpdateCheckResult> RunUpdateCheckAsync(
            IReadOnlyList<ManifestSyncRequest> syncRequests,
            CancellationToken cancellationToken)
        {
            if (syncRequests == null || syncRequests.Count == 0)
            {
                throw new InvalidOperationException("At least one sync request is required.");
            }

            // These URLs only feed logs and result fields; a path that fails to build gives an
            // empty string and is dropped, while CheckManifestForUpdatesAsync builds the URL again
            // and lets that failure throw.
            var remoteManifestUrls = syncRequests
                .Select(request => TryBuildRemoteManifestUrl(request.ManifestRelativePath))
                .Where(url => !string.IsNullOrWhiteSpace(url))
                .ToList();
            var localContentPackPath = ResolveLocalContentPackPath();
            var checkStartedAtUtc = DateTime.UtcNow.ToString("O");
            var remoteManifestUrl = remoteManifestUrls.FirstOrDefault() ?? string.Empty;
            // The first request stands for the whole check in the single-path result fields.
            var localManifestPath = ResolveLocalManifestPath(syncRequests[0].ManifestRelativePath);

            // Rejects overlapping work without touching the progress or cached session of the
            // operation already running.
            if (isSyncInProgress)
            {
                var alreadyRunningResult = new ContentPackUpdateCheckResult
                {
                    success = false,
                    canceled = false,
                    finalPhase = currentSyncProgress.phase,
                    errorMessage = "A content-pack operation is already in progress.",
                    remoteManifestUrl = remoteManifestUrl,
                    remoteManifestUrls = new List<string>(remoteManifestUrls),
                    localManifestPath = localManifestPath,
                    localContentPackPath = localContentPackPath,
                    startedAtUtc = currentSyncProgress.startedAtUtc,
                    completedAtUtc = DateTime.UtcNow.ToString("O")
                };

                Debug.LogWarning($"[ContentPackManager] {alreadyRunningResult.errorMessage}");
                return alreadyRunningResult;
            }

            isSyncInProgress = true;
            _syncCts?.Dispose();
            // Cancellation can then come from the caller, from CancelCurrentSync or from this
            // component being destroyed.
            _syncCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.GetCancellationTokenOnDestroy());

            try
            {
                ResetProgress(checkStartedAtUtc, localContentPackPath, "Preparing content-pack update check...");
                pendingUpdateCheckResult = new ContentPackUpdateCheckResult();
                _pendingSyncSession = null;

                if (string.IsNullOrWhiteSpace(remoteContentPackRootUrl))
                {
                    throw new InvalidOperationException("Remote content-pack root URL is required.");
                }

                Debug.Log($"[ContentPackManager] Starting update check. Local content pack: '{localContentPackPath}'. Manifests: {string.Join(", ", remoteManifestUrls)}");

                FileUtilities.EnsureDirectoryExists(localContentPackPath);
                var manifestResults = new List<ManifestSyncExecutionResult>();

                // Manifests are checked one after another, each reporting progress inside its own
                // window of the overall bar.
                foreach (var syncRequest in syncRequests)
                {
                    manifestResults.Add(await CheckManifestForUpdatesAsync(syncRequest, localContentPackPath,
                        _syncCts.Token));
                }

                // The merged plan is for reporting and pending counts; the download later uses
                // each manifest's own plan.
                var aggregatedPlan = BuildAggregatedSyncPlan(manifestResults);
                var completedAtUtc = DateTime.UtcNow.ToString("O");
                // Completed count equal to the total and progress at 1 leave the progress record
                // looking finished, although no file has been downloaded yet.
                SetProgress(
                    ContentPackSyncPhase.Succeeded,
                    $"Update check complete. New: {aggregatedPlan.downloadedFiles.Count}, Updated: {aggregatedPlan.updatedFiles.Count}, Potential deletions: {aggregatedPlan.potentialDeletions.Count}.",
                    currentRelativePath: string.Empty,
                    currentRemoteUrl: string.Empty,
                    currentFileIndex: 0,
                    totalFilesToDownload: aggregatedPlan.filesToDownload.Count,
                    completedFileCount: aggregatedPlan.filesToDownload.Count,
                    currentFileBytesDownloaded: 0,
                    currentFileBytesExpected: 0,
                    currentFileProgress: 1f,
                    overallProgress: 1f,
                    completedAtUtc: completedAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);

                var checkResult = new ContentPackUpdateCheckResult
                {
                    success = true,
                    canceled = false,
                    finalPhase = ContentPackSyncPhase.Succeeded,
                    remoteManifestUrl = remoteManifestUrl,
                    remoteManifestUrls = new List<string>(remoteManifestUrls),
                    localManifestPath = localManifestPath,
                    localContentPackPath = localContentPackPath,
                    startedAtUtc = checkStartedAtUtc,
                    completedAtUtc = completedAtUtc,
                    pendingSyncPlan = aggregatedPlan
                };

                pendingUpdateCheckResult = checkResult;
                // Copies of the requests are stored so SessionMatchesSyncRequests can compare
                // manifest paths later without sharing the caller's objects.
                _pendingSyncSession = new PendingSyncSession
                {
                    SyncRequests = CloneSyncRequests(syncRequests),
                    ManifestResults = manifestResults,
                    RemoteManifestUrls = new List<string>(remoteManifestUrls),
                    PrimaryRemoteManifestUrl = remoteManifestUrl,
                    PrimaryLocalManifestPath = localManifestPath,
                    LocalContentPackPath = localContentPackPath,
                    CheckStartedAtUtc = checkStartedAtUtc,
                    AggregatedPlan = aggregatedPlan
                };
                OnUpdateCheckCompleted?.Invoke(checkResult);
                return checkResult;
            }
            catch (OperationCanceledException)
            {
                // A canceled check keeps the overall progress reached so far; the session stays
                // null, so a later download has to check again.
                var canceledAtUtc = DateTime.UtcNow.ToString("O");
                SetProgress(
                    ContentPackSyncPhase.Canceled,
                    "Content-pack update check canceled.",
                    currentRelativePath: string.Empty,
                    currentRemoteUrl: string.Empty,
                    currentFileIndex: null,
                    totalFilesToDownload: null,
                    completedFileCount: null,
                    currentFileBytesDownloaded: null,
                    currentFileBytesExpected: null,
                    currentFileProgress: null,
                    overallProgress: currentSyncProgress.overallProgress,
                    completedAtUtc: canceledAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);

                var canceledResult = new ContentPackUpdateCheckResult
                {
                    success = false,
                    canceled = true,
                    finalPhase = ContentPackSyncPhase.Canceled,
                    errorMessage = "Content-pack update check canceled.",
                    remoteManifestUrl = remoteManifestUrl,
                    remoteManifestUrls = new List<string>(remoteManifestUrls),
                    localManifestPath = localManifestPath,
                    localContentPackPath = localContentPackPath,
                    startedAtUtc = checkStartedAtUtc,
                    completedAtUtc = canceledAtUtc
                };

                pendingUpdateCheckResult = canceledResult;
                _pendingSyncSession = null;
                OnUpdateCheckCompleted?.Invoke(canceledResult);
                Debug.LogWarning($"[ContentPackManager] {canceledResult.errorMessage}");
                return canceledResult;
            }
            catch (Exception exception)
            {
                var failedAtUtc = DateTime.UtcNow.ToString("O");
                SetProgress(
                    ContentPackSyncPhase.Failed,
                    $"Content-pack update check failed. {exception.Message}",
                    currentRelativePath: string.Empty,
                    currentRemoteUrl: string.Empty,
                    currentFileIndex: null,
                    totalFilesToDownload: null,
                    completedFileCount: null,
                    currentFileBytesDownloaded: null,
                    currentFileBytesExpected: null,
                    currentFileProgress: null,
                    overallProgress: null,
                    completedAtUtc: failedAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);

                var failedResult = new ContentPackUpdateCheckResult
                {
                    success = false,
                    canceled = false,
                    finalPhase = ContentPackSyncPhase.Failed,
                    errorMessage = exception.Message,
                    remoteManifestUrl = remoteManifestUrl,
                    remoteManifestUrls = new List<string>(remoteManifestUrls),
                    localManifestPath = localManifestPath,
                    localContentPackPath = localContentPackPath,
                    startedAtUtc = checkStartedAtUtc,
                    completedAtUtc = failedAtUtc
                };

                pendingUpdateCheckResult = failedResult;
                _pendingSyncSession = null;
                OnUpdateCheckCompleted?.Invoke(failedResult);
                Debug.LogError($"[ContentPackManager] Update check failed. {exception}");
                return failedResult;
            }
            finally
            {
                // Runs for every outcome once the lock was taken; the already-running return is
                // outside the try and leaves the lock with its owner.
                isSyncInProgress = false;
                _syncCts?.Dispose();
                _syncCts = null;
            }
        }

        /// <summary>
        /// Download half of a sync. A cached session is reused only when its manifest paths match
        /// the request in order. Otherwise a full check runs first, and its failure or cancellation
        /// becomes the sync result. After a successful check, the session that check stored is read
        /// back.
        /// </summary>
        private async UniTask<ContentPackSyncResult> DownloadContentPackUpdatesAsync(
            IReadOnlyList<ManifestSyncRequest> syncRequests,
            CancellationToken cancellationToken)
        {
            var pendingSession = _pendingSyncSession;
            if (pendingSession == null ||
                !SessionMatchesSyncRequests(pendingSession, syncRequests))
            {
                var checkResult = await RunUpdateCheckAsync(syncRequests, cancellationToken);
                if (!checkResult.success || checkResult.canceled)
                {
                    var failedSyncResult = CreateSyncResultFromCheckResult(checkResult);
                    lastSyncResult = failedSyncResult;
                    OnSyncCompleted?.Invoke(failedSyncResult);
                    return failedSyncResult;
                }

                // A successful check always stores a session, so reaching null here stops the
                // download with an exception.
                pendingSession = _pendingSyncSession;
                if (pendingSession == null)
                {
                    throw new InvalidOperationException("Update check completed without a cached sync session.");
                }
            }

            return await RunDownloadSessionAsync(pendingSession, cancellationToken);
        }

        /// <summary>
        /// Applies a checked session: downloads each manifest in order, optionally clears the
        /// AssetBundle cache, then stores results and fires both events. On success, failure or
        /// cancellation the session is dropped, so any further download needs a new check, and the
        /// stored pending result no longer lists files to download.
        /// </summary>
        private async UniTask<ContentPackSyncResult> RunDownloadSessionAsync(
            PendingSyncSession pendingSession,
            CancellationToken cancellationToken)
        {
            if (pendingSession == null)
            {
                throw new ArgumentNullException(nameof(pendingSession));
            }

            var startedAtUtc = DateTime.UtcNow.ToString("O");

            // The already-running result is stored as lastSyncResult but no event fires.
            if (isSyncInProgress)
            {
                var alreadyRunningResult = new ContentPackSyncResult
                {
                    success = false,
                    canceled = false,
                    finalPhase = currentSyncProgress.phase,
                    errorMessage = "A content-pack operation is already in progress.",
                    remoteManifestUrl = pendingSession.PrimaryRemoteManifestUrl,
                    remoteManifestUrls = new List<string>(pendingSession.RemoteManifestUrls),
                    localManifestPath = pendingSession.PrimaryLocalManifestPath,
                    localContentPackPath = pendingSession.LocalContentPackPath,
                    startedAtUtc = currentSyncProgress.startedAtUtc,
                    completedAtUtc = DateTime.UtcNow.ToString("O")
                };

                Debug.LogWarning($"[ContentPackManager] {alreadyRunningResult.errorMessage}");
                lastSyncResult = alreadyRunningResult;
                return alreadyRunningResult;
            }

            isSyncInProgress = true;
            _syncCts?.Dispose();
            _syncCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.GetCancellationTokenOnDestroy());

            try
            {
                ResetProgress(startedAtUtc, pendingSession.LocalContentPackPath, "Preparing content-pack download...");
                Debug.Log(
                    $"[ContentPackManager] Starting content-pack download. Local content pack: '{pendingSession.LocalContentPackPath}'. Manifests: {string.Join(", ", pendingSession.RemoteManifestUrls)}");

                // A failure in one manifest ends the loop, so later manifests are neither
                // downloaded nor saved in this run.
                foreach (var manifestResult in pendingSession.ManifestResults)
                {
                    await DownloadManifestUpdatesAsync(manifestResult, pendingSession.LocalContentPackPath, _syncCts.Token);
                }

                // The cache clear happens after every manifest has been written, so a refusal
                // reports Failed while the downloaded files remain in place.
                if (clearAddressablesCacheAfterSuccessfulSync &&
                    DidSyncTouchAddressablesContent(pendingSession))
                {
                    await ClearAddressablesCacheInternalAsync(
                        _syncCts.Token,
                        updateProgress: true,
                        progressMessage: "Addressables content changed. Clearing the bundle cache...");
                }

                var completedAtUtc = DateTime.UtcNow.ToString("O");
                var downloadResult = new ContentPackSyncResult
                {
                    success = true,
                    canceled = false,
                    finalPhase = ContentPackSyncPhase.Succeeded,
                    remoteManifestUrl = pendingSession.PrimaryRemoteManifestUrl,
                    remoteManifestUrls = new List<string>(pendingSession.RemoteManifestUrls),
                    localManifestPath = pendingSession.PrimaryLocalManifestPath,
                    localContentPackPath = pendingSession.LocalContentPackPath,
                    startedAtUtc = startedAtUtc,
                    completedAtUtc = completedAtUtc,
                    downloadedFiles = pendingSession.AggregatedPlan.downloadedFiles
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    updatedFiles = pendingSession.AggregatedPlan.updatedFiles
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    potentialDeletions = pendingSession.AggregatedPlan.potentialDeletions
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                };

                SetProgress(
                    ContentPackSyncPhase.Succeeded,
                    $"Download complete. Downloaded: {downloadResult.downloadedFiles.Count}, Updated: {downloadResult.updatedFiles.Count}, Potential deletions: {downloadResult.potentialDeletions.Count}.",
                    currentRelativePath: string.Empty,
                    currentRemoteUrl: string.Empty,
                    currentFileIndex: 0,
                    totalFilesToDownload: pendingSession.AggregatedPlan.filesToDownload.Count,
                    completedFileCount: pendingSession.AggregatedPlan.filesToDownload.Count,
                    currentFileBytesDownloaded: 0,
                    currentFileBytesExpected: 0,
                    currentFileProgress: 1f,
                    overallProgress: 1f,
                    completedAtUtc: completedAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);

                // The post-download pending result keeps only potential deletions, so
                // HasPendingContentPackUpdates turns false while PendingPotentialDeletionCount
                // keeps its value.
                pendingUpdateCheckResult = CreatePostDownloadCheckResult(pendingSession, completedAtUtc);
                _pendingSyncSession = null;
                lastSyncResult = downloadResult;
                OnUpdateCheckCompleted?.Invoke(pendingUpdateCheckResult);
                OnSyncCompleted?.Invoke(downloadResult);
                return downloadResult;
            }
            catch (OperationCanceledException)
            {
                var canceledAtUtc = DateTime.UtcNow.ToString("O");
                SetProgress(
                    ContentPackSyncPhase.Canceled,
                    "Content-pack download canceled.",
                    currentRelativePath: null,
                    currentRemoteUrl: string.Empty,
                    currentFileIndex: null,
                    totalFilesToDownload: null,
                    completedFileCount: null,
                    currentFileBytesDownloaded: null,
                    currentFileBytesExpected: null,
                    currentFileProgress: null,
                    overallProgress: currentSyncProgress.overallProgress,
                    completedAtUtc: canceledAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);

                var canceledResult = new ContentPackSyncResult
                {
                    success = false,
                    canceled = true,
                    finalPhase = ContentPackSyncPhase.Canceled,
                    errorMessage = "Content-pack download canceled.",
                    remoteManifestUrl = pendingSession.PrimaryRemoteManifestUrl,
                    remoteManifestUrls = new List<string>(pendingSession.RemoteManifestUrls),
                    localManifestPath = pendingSession.PrimaryLocalManifestPath,
                    localContentPackPath = pendingSession.LocalContentPackPath,
                    startedAtUtc = startedAtUtc,
                    completedAtUtc = canceledAtUtc
                };

                // Canceled and failed downloads leave a pending result without a plan and a
                // message asking for a new check, since some manifests or files may already have
                // been applied.
                pendingUpdateCheckResult = CreateCanceledPendingCheckResult(pendingSession, startedAtUtc, canceledAtUtc);
                _pendingSyncSession = null;
                lastSyncResult = canceledResult;
                OnUpdateCheckCompleted?.Invoke(pendingUpdateCheckResult);
                OnSyncCompleted?.Invoke(canceledResult);
                Debug.LogWarning($"[ContentPackManager] {canceledResult.errorMessage}");
                return canceledResult;
            }
            catch (Exception exception)
            {
                var failedAtUtc = DateTime.UtcNow.ToString("O");
                SetProgress(
                    ContentPackSyncPhase.Failed,
                    $"Content-pack download failed. {exception.Message}",
                    currentRelativePath: string.Empty,
                    currentRemoteUrl: string.Empty,
                    currentFileIndex: null,
                    totalFilesToDownload: null,
                    completedFileCount: null,
                    currentFileBytesDownloaded: null,
                    currentFileBytesExpected: null,
                    currentFileProgress: null,
                    overallProgress: null,
                    completedAtUtc: failedAtUtc,
                    clearCurrentFile: true,
                    logMessage: true);

                var failedResult = new ContentPackSyncResult
                {
                    success = false,
                    canceled = false,
                    finalPhase = ContentPackSyncPhase.Failed,
                    errorMessage = exception.Message,
                    remoteManifestUrl = pendingSession.PrimaryRemoteManifestUrl,
                    remoteManifestUrls = new List<string>(pendingSession.RemoteManifestUrls),
                    localManifestPath = pendingSession.PrimaryLocalManifestPath,
                    localContentPackPath = pendingSession.LocalContentPackPath,
                    startedAtUtc = startedAtUtc,
                    completedAtUtc = failedAtUtc
                };

                pendingUpdateCheckResult = CreateFailedPendingCheckResult(pendingSession, exception.Message, startedAtUtc, failedAtUtc);
                _pendingSyncSession = null;
                lastSyncResult = failedResult;
                OnUpdateCheckCompleted?.Invoke(pendingUpdateCheckResult);
                OnSyncCompleted?.Invoke(failedResult);
                Debug.LogError($"[ContentPackManager] Download failed. {exception}");
                return failedResult;
            }
            finally
            {
                isSyncInProgress = false;
                _syncCts?.Dispose();
                _syncCts = null;
            }
        }

        /// <summary>
        /// Builds the plan for one manifest. It fetches the remote manifest, where network or parse
        /// errors throw, and loads the local one, where problems give an empty manifest. It then
        /// compares them, adds files missing on disk and drops large new files whose local copy
        /// already matches. Progress moves through fixed points of the request's window: 0.02,
        /// 0.08, 0.15, and 0.18 when reuse checks run. Example: with a window of 0 to 0.5, loading
        /// the local manifest shows 0.04 overall.
        /// </summary>
        private async UniTask<ManifestSyncExecutionResult> CheckManifestForUpdatesAsync(
            ManifestSyncRequest syncRequest,
            string localContentPackPath,
            CancellationToken cancellationToken)
        {
            var remoteManifestUrl = BuildRemoteFileUrl(remoteContentPackRootUrl, syncRequest.ManifestRelativePath);
            var localManifestPath = ResolveLocalManifestPath(syncRequest.ManifestRelativePath);

            SetProgress(
                ContentPackSyncPhase.FetchingRemoteManifest,
                $"[{syncRequest.DisplayName}] Fetching remote manifest...",
                currentRemoteUrl: remoteManifestUrl,
                overallProgress: MapProgress(syncRequest, 0.02f),
                clearCurrentFile: true);

            var remoteManifest = await FetchRemoteManifestAsync(remoteManifestUrl, cancellationToken);

            SetProgress(
                ContentPackSyncPhase.LoadingLocalManifest,
                $"[{syncRequest.DisplayName}] Loading local manifest...",
                currentRemoteUrl: remoteManifestUrl,
                overallProgress: MapProgress(syncRequest, 0.08f),
                clearCurrentFile: true);

            var localManifest = await LoadLocalManifestAsync(localManifestPath, cancellationToken);

            SetProgress(
                ContentPackSyncPhase.BuildingSyncPlan,
                $"[{syncRequest.DisplayName}] Comparing local and remote manifests...",
                currentRemoteUrl: remoteManifestUrl,
                overallProgress: MapProgress(syncRequest, 0.15f),
                clearCurrentFile: true);

            // Order matters: the missing-on-disk pass relies on the hash pass having scheduled new
            // and changed entries, and the reuse pass then considers only entries recorded as new.
            var syncPlan = CreateSyncPlan(remoteManifest, localManifest);
            ScheduleMissingLocalFilesForDownload(syncPlan, remoteManifest, localManifest, localContentPackPath);

            var manifestResult = new ManifestSyncExecutionResult
            {
                SyncRequest = syncRequest,
                RemoteManifestUrl = remoteManifestUrl,
                LocalManifestPath = localManifestPath,
                RemoteManifest = remoteManifest,
                LocalManifest = localManifest,
                SyncPlan = syncPlan
            };
            await VerifyAndPruneReusableLargeLocalFilesAsync(
                manifestResult,
                localContentPackPath,
                cancellationToken);

            // Leaves the progress record describing this manifest's pending downloads; the end of
            // RunUpdateCheckAsync overwrites these counts with the merged totals.
            currentSyncProgress.totalFilesToDownload = syncPlan.filesToDownload.Count;
            currentSyncProgress.currentFileIndex = 0;
            currentSyncProgress.completedFileCount = 0;
            currentSyncProgress.currentRelativePath = syncRequest.ManifestRelativePath;
            currentSyncProgress.currentRemoteUrl = remoteManifestUrl;
            currentSyncProgress.updatedAtUtc = DateTime.UtcNow.ToString("O");
            NotifyProgressChanged();

            return manifestResult;
        }

        /// <summary>
        /// When the local manifest lacks entries, for example after it was lost, large files
        /// already on disk are hashed and, if they match, taken out of the download list. Only
        /// entries listed as new are candidates, never updated ones. Reused paths are recorded on
        /// the manifest result so the local manifest is still saved even when nothing is
        /// downloaded.
        /// </summary>
        private async UniTask VerifyAndPruneReusableLargeLocalFilesAsync(
            ManifestSyncExecutionResult manifestResult,
            string localContentPackPath,
            CancellationToken cancellationToken)
        {
            var syncPlan = manifestResult.SyncPlan;
            var missingLocalManifestFiles = new HashSet<string>(syncPlan.downloadedFiles, StringComparer.OrdinalIgnoreCase);
            var candidates = new List<LocalFileReuseCandidate>();

            foreach (var remoteEntry in syncPlan.filesToDownload)
            {
                if (!missingLocalManifestFiles.Contains(remoteEntry.relativePath))
                {
                    continue;
                }

                var localFilePath = ResolveSafeLocalFilePath(localContentPackPath, remoteEntry.relativePath);
                if (!CanReuseExistingLargeLocalFile(remoteEntry, true, localFilePath))
                {
                    continue;
                }

                candidates.Add(new LocalFileReuseCandidate
                {
                    Entry = remoteEntry,
                    LocalFilePath = localFilePath
                });
            }

            if (candidates.Count == 0)
            {
                return;
            }

            SetProgress(
                ContentPackSyncPhase.BuildingSyncPlan,
                $"[{manifestResult.SyncRequest.DisplayName}] Verifying {candidates.Count} existing large local file(s) by SHA-256...",
                currentRemoteUrl: manifestResult.RemoteManifestUrl,
                overallProgress: MapProgress(manifestResult.SyncRequest, 0.18f),
                clearCurrentFile: true,
                logMessage: true);

            // The semaphore caps concurrent hashing at MaxConcurrentLocalHashVerificationTasks;
            // every candidate task starts at once and waits for a slot.
            using var semaphore = new SemaphoreSlim(MaxConcurrentLocalHashVerificationTasks);
            // If any verification throws, including on cancellation, the exception propagates and
            // the whole check fails or cancels.
            var verificationResults = await UniTask.WhenAll(
                candidates.Select(candidate => VerifyLocalReuseCandidateAsync(candidate, semaphore, cancellationToken)));

            var reusablePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var verificationResult in verificationResults)
            {
                if (!verificationResult.CanReuse)
                {
                    Debug.Log(
                        $"[ContentPackManager] [{manifestResult.SyncRequest.DisplayName}] Large local file " +
                        $"'{verificationResult.RelativePath}' will still be downloaded. {verificationResult.Reason}");
                    continue;
                }

                reusablePaths.Add(verificationResult.RelativePath);
                manifestResult.VerifiedReusableExistingFiles.Add(verificationResult.RelativePath);
                Debug.Log(
                    $"[ContentPackManager] [{manifestResult.SyncRequest.DisplayName}] Verified local file " +
                    $"'{verificationResult.RelativePath}' via SHA-256. It will be skipped during download. " +
                    verificationResult.Reason);
            }

            if (reusablePaths.Count == 0)
            {
                return;
            }

            // Reused paths leave both lists, so they are neither downloaded nor reported as new;
            // updatedFiles is untouched because candidates came only from new files.
            syncPlan.filesToDownload = syncPlan.filesToDownload
                .Where(entry => !reusablePaths.Contains(entry.relativePath))
                .ToList();
            syncPlan.downloadedFiles = syncPlan.downloadedFiles
                .Where(path => !reusablePaths.Contains(path))
                .ToList();

            Debug.Log(
                $"[ContentPackManager] [{manifestResult.SyncRequest.DisplayName}] Verified and removed {reusablePaths.Count} existing large local file(s) from the pending download list.");
        }

        /// <summary>
        /// Waits for a slot before hashing and always returns it, even when verification throws.
        /// </summary>
        private static async UniTask<LocalFileReuseVerificationResult> VerifyLocalReuseCandidateAsync(
            LocalFileReuseCandidate candidate,
            SemaphoreSlim semaphore,
            CancellationToken cancellationToken)
        {
            await semaphore.WaitAsync(cancellationToken);

            try
            {
                return await VerifyExistingLocalFileReuseByHashAsync(
                    candidate.Entry,
                    true,
                    candidate.LocalFilePath,
                    cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Returns a result rather than throwing for each rule failure; only cancellation and read
        /// errors while hashing throw. A remote entry without a hash is never reused, since nothing
        /// could confirm the local contents.
        /// </summary>
        private static async UniTask<LocalFileReuseVerificationResult> VerifyExistingLocalFileReuseByHashAsync(
            ContentManifestEntry remoteEntry,
            bool isMissingFromLocalManifest,
            string localFilePath,
            CancellationToken cancellationToken)
        {
            var relativePath = remoteEntry?.relativePath ?? string.Empty;

            if (!TryEvaluateExistingLocalFileReuse(remoteEntry, isMissingFromLocalManifest, localFilePath,
                    out var localFileSize,
                    out var reason))
            {
                return new LocalFileReuseVerificationResult
                {
                    RelativePath = relativePath,
                    CanReuse = false,
                    Reason = reason
                };
            }

            if (remoteEntry == null || string.IsNullOrWhiteSpace(remoteEntry.sha256))
            {
                return new LocalFileReuseVerificationResult
                {
                    RelativePath = relativePath,
                    CanReuse = false,
                    Reason = "The remote manifest is missing a SHA-256 hash, so the existing file cannot be verified safely."
                };
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Hashing runs on the thread pool so a large file does not hold up the frame; the
            // comparison ignores case, matching the lowercase hex from ComputeSha256 against
            // either case in the manifest.
            var computedHash = await UniTask.RunOnThreadPool(
                () => ComputeSha256(localFilePath),
                cancellationToken: cancellationToken);
            var canReuse = string.Equals(
                computedHash,
                remoteEntry.sha256,
                StringComparison.OrdinalIgnoreCase);

            return new LocalFileReuseVerificationResult
            {
                RelativePath = relativePath,
                CanReuse = canReuse,
                Reason = canReuse
                    ? $"The local file is {localFileSize} bytes and its SHA-256 matches the remote manifest hash."
                    : $"The local file is {localFileSize} bytes and passed the size check, but its SHA-256 does not match the remote manifest hash."
            };
        }

        /// <summary>
        /// Applies one manifest's plan in three steps. First it deletes the files the remote
        /// manifest lists in filesToDelete. Then it downloads each planned file with SHA-256
        /// verification, and finally it saves a merged local manifest. The local manifest is
        /// written last, so a run that stops partway leaves the old manifest for the next check to
        /// plan from. Per-file progress spans 0.15 to 0.95 of the request's window.
        /// </summary>
        private async UniTask DownloadManifestUpdatesAsync(ManifestSyncExecutionResult manifestResult,
            string localContentPackPath, CancellationToken cancellationToken)
        {
            var syncPlan = manifestResult.SyncPlan;
            if (syncPlan == null)
            {
                throw new InvalidOperationException("Cannot download content-pack updates without a sync plan.");
            }

            // Deletions run on every download of this manifest, even when no file needs fetching;
            // a path that fails normalization or resolves outside the content root is logged and
            // skipped rather than failing the sync.
            if (manifestResult.RemoteManifest.filesToDelete != null)
            {
                foreach (var relativePath in manifestResult.RemoteManifest.filesToDelete)
                {
                    string localFilePath;
                    try
                    {
                        localFilePath = ResolveSafeLocalFilePath(localContentPackPath, relativePath);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogWarning($"[ContentPackManager] [{manifestResult.SyncRequest.DisplayName}] Skipping unsafe delete path '{relativePath}'. {exception.Message}");
                        continue;
                    }

                    if (File.Exists(localFilePath))
                    {
                        File.Delete(localFilePath);
                        Debug.Log($"[ContentPackManager] [{manifestResult.SyncRequest.DisplayName}] Deleted obsolete file: {relativePath}");
                    }
                }
            }

            var updatedFiles = new HashSet<string>(syncPlan.updatedFiles, StringComparer.OrdinalIgnoreCase);

            for (var fileIndex = 0; fileIndex < syncPlan.filesToDownload.Count; fileIndex++)
            {
                var fileEntry = syncPlan.filesToDownload[fileIndex];
                var remoteFileUrl =
                    BuildRemoteFileUrl(remoteContentPackRootUrl, fileEntry.relativePath);
                var localFilePath = ResolveSafeLocalFilePath(localContentPackPath, fileEntry.relativePath);
                // Only the message changes; new and changed files are fetched the same way.
                var actionLabel = updatedFiles.Contains(fileEntry.relativePath)
                    ? "Updating"
                    : "Downloading";

                SetProgress(
                    ContentPackSyncPhase.DownloadingFiles,
                    $"[{manifestResult.SyncRequest.DisplayName}] {actionLabel} {fileEntry.relativePath} ({fileIndex + 1}/{syncPlan.filesToDownload.Count})...",
                    currentRelativePath: fileEntry.relativePath,
                    currentRemoteUrl: remoteFileUrl,
                    currentFileIndex: fileIndex + 1,
                    totalFilesToDownload: syncPlan.filesToDownload.Count,
                    completedFileCount: fileIndex,
                    currentFileBytesDownloaded: 0,
                    currentFileBytesExpected: fileEntry.sizeBytes > 0 ? fileEntry.sizeBytes : 0,
                    currentFileProgress: 0f,
                    overallProgress: MapProgress(manifestResult.SyncRequest,
                        CalculateManifestProgress(fileIndex,
                            syncPlan.filesToDownload.Count, 0f)));

                // The callback runs each polled frame with bytes so far, the Content-Length or 0
                // when unknown, and 0..1 progress. Example: the second of four files at 50 percent
                // in a 0.5 to 1 window gives (1 + 0.5) / 4 = 0.375, mapped to 0.45 within the
                // manifest and 0.725 overall.
                await DownloadFileAsync(
                    remoteFileUrl,
                    localFilePath,
                    cancellationToken,
                    onProgress: (downloadedBytes, expectedBytes, downloadProgress) =>
                    {
                        currentSyncProgress.currentFileBytesDownloaded = downloadedBytes;
                        // A zero Content-Length keeps the expected size taken from the manifest
                        // entry.
                        currentSyncProgress.currentFileBytesExpected = expectedBytes > 0
                            ? expectedBytes
                            : currentSyncProgress.currentFileBytesExpected;
                        currentSyncProgress.currentFileProgress = downloadProgress;
                        currentSyncProgress.overallProgress = MapProgress(manifestResult.SyncRequest,
                            CalculateManifestProgress(
                                fileIndex,
                                syncPlan.filesToDownload.Count,
                                downloadProgress));
                        currentSyncProgress.updatedAtUtc = DateTime.UtcNow.ToString("O");
                        NotifyProgressChanged();
                    });

                // The hash is checked after the file has replaced the old one, so a mismatch
                // deletes it and the throw aborts the remaining files and the manifest save.
                var downloadedHash = await UniTask.RunOnThreadPool(
                    () => ComputeSha256(localFilePath),
                    cancellationToken: cancellationToken);
                if (!string.Equals(downloadedHash, fileEntry.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(localFilePath);
                    throw new InvalidOperationException(
                        $"Downloaded file '{fileEntry.relativePath}' does not match the SHA-256 hash in the remote manifest.");
                }

                // Once the hash passes, counts and progress move to the file's end position
                // whatever the last callback reported.
                currentSyncProgress.completedFileCount = fileIndex + 1;
                currentSyncProgress.currentFileBytesDownloaded = currentSyncProgress.currentFileBytesExpected;
                currentSyncProgress.currentFileProgress = 1f;
                currentSyncProgress.overallProgress = MapProgress(manifestResult.SyncRequest,
                    CalculateManifestProgress(fileIndex + 1,
                        syncPlan.filesToDownload.Count,
                        0f));
                currentSyncProgress.updatedAtUtc = DateTime.UtcNow.ToString("O");
                NotifyProgressChanged();
            }

            // With nothing downloaded and nothing reused, the local manifest is left as it was.
            if (syncPlan.filesToDownload.Count == 0 && manifestResult.VerifiedReusableExistingFiles.Count == 0)
            {
                return;
            }

            SetProgress(
                ContentPackSyncPhase.SavingLocalManifest,
                $"[{manifestResult.SyncRequest.DisplayName}] Saving local manifest...",
                currentRelativePath: manifestResult.SyncRequest.ManifestRelativePath,
                currentRemoteUrl: manifestResult.RemoteManifestUrl,
                currentFileIndex: currentSyncProgress.totalFilesToDownload,
                totalFilesToDownload: currentSyncProgress.totalFilesToDownload,
                completedFileCount: currentSyncProgress.totalFilesToDownload,
                currentFileProgress: 1f,
                overallProgress: MapProgress(manifestResult.SyncRequest, 0.98f));

            // The saved manifest holds the remote entries plus any local-only entries, so
            // potential deletions stay listed and are reported again on the next check.
            await SaveManifestAsync(manifestResult.LocalManifestPath,
                CreatePostDownloadLocalManifest(manifestResult), cancellationToken);
        }

        /// <summary>
        /// Indexes manifest entries by normalized, case-insensitive path. Strict mode throws on a
        /// blank path, a missing hash or a duplicate path. Lenient mode logs and skips those
        /// entries, and entries whose path fails normalization. Null entries are always skipped,
        /// and a null entry list gives an empty lookup. Example: "A/b.txt" and "a/B.txt/" normalize
        /// to paths equal under the comparer, so strict mode throws while lenient mode keeps the
        /// first.
        /// </summary>
        private static Dictionary<string, ContentManifestEntry> ValidateAndCreateLookup(ContentManifest manifest,
            string manifestName,
            bool allowMissingHashes = false,
            bool skipInvalidEntries = false)
        {
            var lookup = new Dictionary<string, ContentManifestEntry>(StringComparer.OrdinalIgnoreCase);
            if (manifest.entries == null)
            {
                return lookup;
            }

            foreach (var entry in manifest.entries)
            {
                if (entry == null)
                {
                    continue;
                }

                try
                {
                    var normalizedPath = NormalizeRelativePath(entry.relativePath);

                    if (string.IsNullOrWhiteSpace(normalizedPath))
                    {
                        throw new InvalidOperationException($"{manifestName} contains an entry with a missing relative path.");
                    }

                    if (!allowMissingHashes && string.IsNullOrWhiteSpace(entry.sha256))
                    {
                        throw new InvalidOperationException(
                            $"{manifestName} contains an entry with a missing SHA-256 hash: '{normalizedPath}'.");
                    }

                    // The normalized path is written back onto the entry before the duplicate
                    // check, so later lookups and URL building see that form.
                    entry.relativePath = normalizedPath;

                    if (lookup.ContainsKey(normalizedPath))
                    {
                        throw new InvalidOperationException(
                            $"{manifestName} contains duplicate entries for '{normalizedPath}'.");
                    }

                    lookup[normalizedPath] = entry;
                }
                catch (Exception exception) when (skipInvalidEntries)
                {
                    Debug.LogWarning($"[ContentPackManager] Skipping invalid {manifestName} entry. {exception.Message}");
                }
            }

            return lookup;
        }

        /// <summary>
        /// Polls the request each Update frame until done; cancellation throws from the loop and
        /// the using block disposes the request. HTTP failures and JSON that does not parse into a
        /// manifest both throw, failing the check.
        /// </summary>
        private async UniTask<ContentManifest> FetchRemoteManifestAsync(string remoteManifestUrl,
            CancellationToken cancellationToken)
        {
            using var request = UnityWebRequest.Get(remoteManifestUrl);

            var operation = request.SendWebRequest();

            while (!operation.isDone)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }

            EnsureSuccessfulResponse(request, remoteManifestUrl);

            if (!JsonHelper.TryDeserializeObject(request.downloadHandler.text, out ContentManifest manifest) ||
                manifest == null)
            {
                throw new InvalidOperationException($"Failed to parse remote manifest from '{remoteManifestUrl}'.");
            }

            return manifest;
        }

        /// <summary>
        /// Does not throw for a missing, unreadable, blank or malformed file: each case returns an
        /// empty manifest, logging for all but the missing file, and that makes every remote entry
        /// look new. Only cancellation throws.
        /// </summary>
        private static async UniTask<ContentManifest> LoadLocalManifestAsync(string localManifestPath,
            CancellationToken cancellationToken)
        {
            if (!File.Exists(localManifestPath))
            {
                return new ContentManifest();
            }

            cancellationToken.ThrowIfCancellationRequested();

            string json = null;
            if (!await FileUtilities.TryReadFromFileAsync(localManifestPath, content => json = content))
            {
                Debug.LogWarning(
                    $"[ContentPackManager] Local manifest could not be read at '{localManifestPath}'. Treating it as empty.");
                return new ContentManifest();
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                Debug.LogWarning(
                    $"[ContentPackManager] Local manifest could not be read at '{localManifestPath}'. Treating it as empty.");
                return new ContentManifest();
            }

            if (!JsonHelper.TryDeserializeObject(json, out ContentManifest manifest) || manifest == null)
            {
                Debug.LogWarning(
                    $"[ContentPackManager] Local manifest at '{localManifestPath}' is invalid. Treating it as empty.");
                return new ContentManifest();
            }

            return manifest;
        }

        /// <summary>
        /// A serialization failure throws, which fails the whole download step.
        /// </summary>
        private static async UniTask SaveManifestAsync(string localManifestPath,
            ContentManifest manifest, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!JsonHelper.TrySerializeObject(manifest, out string json))
            {
                throw new InvalidOperationException($"Failed to serialize manifest for '{localManifestPath}'.");
            }

            await FileUtilities.WriteToFileAsync(localManifestPath, json);
        }

        /// <summary>
        /// Downloads into a .download sibling and moves it onto the target only after a successful
        /// response, so a failed or interrupted request leaves no half-written file under the real
        /// name. Any exception deletes the temporary file and rethrows.
        /// </summary>
        private static async UniTask DownloadFileAsync(string remoteFileUrl,
            string localFilePath,
            CancellationToken cancellationToken,
            Action<long, long, float> onProgress = null)
        {
            var tempFilePath = localFilePath + TempFileExtension;

            FileUtilities.EnsureDirectoryExists(Path.GetDirectoryName(localFilePath));

            // Removes a leftover temporary file from an earlier interrupted run before writing a
            // new one.
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }

            try
            {
                using (var request = UnityWebRequest.Get(remoteFileUrl))
                {
                    // DownloadHandlerFile streams the body to disk; removeFileOnAbort asks Unity
                    // to delete the partial file if the request is aborted.
                    request.downloadHandler = new DownloadHandlerFile(tempFilePath)
                    {
                        removeFileOnAbort = true
                    };

                    var operation = request.SendWebRequest();

                    while (!operation.isDone)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        onProgress?.Invoke(
                            (long)request.downloadedBytes,
                            TryGetExpectedContentLength(request),
                            Mathf.Clamp01(request.downloadProgress));
                        await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
                    }

                    // A final report of 1 is sent before the response is checked, so the bar
                    // reaches full even for a request that then fails.
                    onProgress?.Invoke(
                        (long)request.downloadedBytes,
                        TryGetExpectedContentLength(request),
                        1f);

                    EnsureSuccessfulResponse(request, remoteFileUrl);
                }

                // File.Move does not overwrite, so an existing file is deleted first.
                if (File.Exists(localFilePath))
                {
                    File.Delete(localFilePath);
                }

                File.Move(tempFilePath, localFilePath);
            }
            catch
            {
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                throw;
            }
        }

        /// <summary>
        /// Connection and data errors throw with Unity's error text. Protocol errors with a real
        /// status code fall through to the status check, which includes the body. Example: a 404
        /// has result ProtocolError and code 404, passes the first test and fails the 2xx test with
        /// "HTTP 404"; a DNS failure has result ConnectionError and throws in the first test.
        /// </summary>
        private static void EnsureSuccessfulResponse(UnityWebRequest request, string url)
        {
            if (request.result != UnityWebRequest.Result.Success &&
                (request.result != UnityWebRequest.Result.ProtocolError || request.responseCode == 0))
            {
                throw new InvalidOperationException($"Request failed for '{url}'. {request.error}");
            }

            if (request.responseCode is < 200 or >= 300)
            {
                throw new InvalidOperationException(
                    $"Request failed for '{url}'. HTTP {request.responseCode}. Body: {request.downloadHandler?.text}");
            }
        }

        /// <summary>
        /// Returns 0 when the header is absent or not an integer.
        /// </summary>
        private static long TryGetExpectedContentLength(UnityWebRequest request)
        {
            var contentLength = request.GetResponseHeader("Content-Length");
            return long.TryParse(contentLength, NumberStyles.Integer, CultureInfo.InvariantCulture, out var length)
                ? length
                : 0;
        }

        /// <summary>
        /// Manifest paths go through the same root confinement as content files.
        /// </summary>
        private static string ResolveLocalManifestPath(string manifestRelativePath)
        {
            return ResolveSafeLocalFilePath(ResolveLocalContentPackPath(), manifestRelativePath);
        }

        /// <summary>
        /// ConfigManager's path wins when set; otherwise a ContentPack folder in persistent data is
        /// used. Both become absolute paths.
        /// </summary>
        private static string ResolveLocalContentPackPath()
        {
            var configuredPath = ConfigManager.ContentPackPath;
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                return FileUtilities.NormalizePathSeparators(Path.GetFullPath(configuredPath));
            }

            return FileUtilities.NormalizePathSeparators(Path.GetFullPath(
                Path.Combine(Application.persistentDataPath, ContentPackFolderName)));
        }

        /// <summary>
        /// Turns a content-relative path into an absolute one and rejects any result outside the
        /// content root. Normalization first rejects rooted paths and dot segments. Comparing
        /// against the root plus a trailing separator keeps a sibling folder such as ContentPackOld
        /// from passing as inside ContentPack. Example: root "/data/ContentPack" and "a/b.bin" give
        /// "/data/ContentPack/a/b.bin".
        /// </summary>
        private static string ResolveSafeLocalFilePath(string contentPackPath, string relativePath)
        {
            var normalizedRelativePath = NormalizeRelativePath(relativePath);
            if (string.IsNullOrWhiteSpace(normalizedRelativePath))
            {
                throw new InvalidOperationException("Cannot resolve an empty content-pack relative path.");
            }

            var normalizedContentPackPath =
                FileUtilities.NormalizePathSeparators(Path.GetFullPath(contentPackPath));
            var normalizedContentPackPathWithSeparator = EnsureTrailingSeparator(normalizedContentPackPath);
            var fullFilePath = FileUtilities.NormalizePathSeparators(
                Path.GetFullPath(Path.Combine(contentPackPath, normalizedRelativePath)));

            if (!fullFilePath.StartsWith(normalizedContentPackPathWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Refusing to write content-pack file outside the content root. Relative path: '{relativePath}'.");
            }

            return fullFilePath;
        }

        /// <summary>
        /// Canonical form of a manifest path: separators converted by FileUtilities, whitespace and
        /// surrounding slashes trimmed, segments joined with '/'. Blank input gives an empty string
        /// instead of throwing. Example: " /a/b.txt/ " becomes "a/b.txt", while "a//b", "./a" and
        /// "a/../b" throw.
        /// </summary>
        private static string NormalizeRelativePath(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            relativePath = FileUtilities.NormalizeWindowsToUnix(relativePath).Trim();
            relativePath = relativePath.Trim('/');

            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return string.Empty;
            }

            // Only reached by forms still rooted after leading slashes are stripped, such as a
            // drive-letter path on Windows.
            if (Path.IsPathRooted(relativePath))
            {
                throw new InvalidOperationException($"Path must be relative: '{relativePath}'.");
            }

            var segments = relativePath.Split('/');
            foreach (var segment in segments)
            {
                if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == "..")
                {
                    throw new InvalidOperationException(
                        $"Path contains an invalid segment: '{relativePath}'.");
                }
            }

            return string.Join("/", segments);
        }

        /// <summary>
        /// Joins the root and a relative path with exactly one slash and percent-escapes each
        /// segment separately, so the slashes stay as separators. Example: root "r" and
        /// "Addressables/my file.bin" give "r/Addressables/my%20file.bin".
        /// </summary>
        private static string BuildRemoteFileUrl(string rootUrl, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(rootUrl))
            {
                throw new InvalidOperationException("Remote content-pack root URL is required.");
            }

            var trimmedRootUrl = rootUrl.Trim();
            if (!trimmedRootUrl.EndsWith("/", StringComparison.Ordinal))
            {
                trimmedRootUrl += "/";
            }

            var normalizedRelativePath = NormalizeRelativePath(relativePath);
            if (string.IsNullOrWhiteSpace(normalizedRelativePath))
            {
                throw new InvalidOperationException("Remote file path is required.");
            }

            var escapedSegments = normalizedRelativePath
                .Split('/')
                .Select(Uri.EscapeDataString);

            return trimmedRootUrl + string.Join("/", escapedSegments);
        }

        /// <summary>
        /// Swallows every build error so the URL list made before the lock in RunUpdateCheckAsync
        /// cannot throw.
        /// </summary>
        private string TryBuildRemoteManifestUrl(string manifestRelativePath)
        {
            try
            {
                return BuildRemoteFileUrl(remoteContentPackRootUrl, manifestRelativePath);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Starts a fresh progress record in the Idle phase with zero progress, dropping counts
        /// from the previous operation, and notifies listeners.
        /// </summary>
        private void ResetProgress(string startedAtUtc, string localContentPackPath, string initialStatusMessage)
        {
            currentSyncProgress = new ContentPackSyncProgress
            {
                phase = ContentPackSyncPhase.Idle,
                statusMessage = initialStatusMessage,
                localContentPackPath = localContentPackPath,
                startedAtUtc = startedAtUtc,
                updatedAtUtc = startedAtUtc,
                completedAtUtc = string.Empty,
                overallProgress = 0f,
                currentFileProgress = 0f
            };

            NotifyProgressChanged();
        }

        /// <summary>
        /// Updates only the fields whose arguments are given; null means keep. clearCurrentFile
        /// resets the per-file fields first, with per-file progress 1 for Succeeded and 0
        /// otherwise, and explicit arguments applied afterwards win. Progress values are clamped to
        /// 0..1. Listeners are notified on every call, before the optional log line.
        /// </summary>
        private void SetProgress(
            ContentPackSyncPhase phase,
            string statusMessage,
            string currentRelativePath = null,
            string currentRemoteUrl = null,
            int? currentFileIndex = null,
            int? totalFilesToDownload = null,
            int? completedFileCount = null,
            long? currentFileBytesDownloaded = null,
            long? currentFileBytesExpected = null,
            float? currentFileProgress = null,
            float? overallProgress = null,
            string completedAtUtc = null,
            bool clearCurrentFile = false,
            bool logMessage = false)
        {
            currentSyncProgress.phase = phase;
            currentSyncProgress.statusMessage = statusMessage;
            currentSyncProgress.updatedAtUtc = DateTime.UtcNow.ToString("O");

            if (clearCurrentFile)
            {
                currentSyncProgress.currentRelativePath = string.Empty;
                currentSyncProgress.currentRemoteUrl = string.Empty;
                currentSyncProgress.currentFileBytesDownloaded = 0L;
                currentSyncProgress.currentFileBytesExpected = 0L;
                currentSyncProgress.currentFileProgress =
                    phase == ContentPackSyncPhase.Succeeded ? 1f : 0f;
            }

            if (currentRelativePath != null)
            {
                currentSyncProgress.currentRelativePath = currentRelativePath;
            }

            if (currentRemoteUrl != null)
            {
                currentSyncProgress.currentRemoteUrl = currentRemoteUrl;
            }

            if (currentFileIndex.HasValue)
            {
                currentSyncProgress.currentFileIndex = currentFileIndex.Value;
            }

            if (totalFilesToDownload.HasValue)
            {
                currentSyncProgress.totalFilesToDownload = totalFilesToDownload.Value;
            }

            if (completedFileCount.HasValue)
            {
                currentSyncProgress.completedFileCount = completedFileCount.Value;
            }

            if (currentFileBytesDownloaded.HasValue)
            {
                currentSyncProgress.currentFileBytesDownloaded = currentFileBytesDownloaded.Value;
            }

            if (currentFileBytesExpected.HasValue)
            {
                currentSyncProgress.currentFileBytesExpected = currentFileBytesExpected.Value;
            }

            if (currentFileProgress.HasValue)
            {
                currentSyncProgress.currentFileProgress = Mathf.Clamp01(currentFileProgress.Value);
            }

            if (overallProgress.HasValue)
            {
                currentSyncProgress.overallProgress = Mathf.Clamp01(overallProgress.Value);
            }

            if (completedAtUtc != null)
            {
                currentSyncProgress.completedAtUtc = completedAtUtc;
            }

            NotifyProgressChanged();

            if (logMessage)
            {
                Debug.Log($"[ContentPackManager] {statusMessage}");
            }
        }

        private void NotifyProgressChanged()
        {
            OnSyncProgressChanged?.Invoke(currentSyncProgress);
        }

        /// <summary>
        /// Maps a manifest's file progress into 0.15..0.95, between the planning steps and the save
        /// at 0.98. With no files it returns 0.95. Example: 3 of 4 files done and the fourth at 0.2
        /// gives 3.2 / 4 = 0.8, mapped to 0.79.
        /// </summary>
        private static float CalculateManifestProgress(int completedFiles, int totalFiles,
            float currentFileProgress)
        {
            if (totalFiles <= 0)
            {
                return 0.95f;
            }

            var normalizedProgress = (completedFiles + Mathf.Clamp01(currentFileProgress)) / totalFiles;
            return Mathf.Lerp(0.15f, 0.95f, Mathf.Clamp01(normalizedProgress));
        }

        /// <summary>
        /// Places a 0..1 value inside the request's share of the overall bar; with ProgressStart
        /// 0.5 and ProgressEnd 1, 0.98 becomes 0.99.
        /// </summary>
        private static float MapProgress(ManifestSyncRequest syncRequest, float normalizedProgress)
        {
            return Mathf.Lerp(syncRequest.ProgressStart, syncRequest.ProgressEnd,
                Mathf.Clamp01(normalizedProgress));
        }

        /// <summary>
        /// A single-manifest request owns the whole bar.
        /// </summary>
        private static IReadOnlyList<ManifestSyncRequest> BuildSharedContentSyncRequests()
        {
            return new[]
            {
                new ManifestSyncRequest
                {
                    DisplayName = "Shared content",
                    ManifestRelativePath = GetSharedManifestRelativePath(),
                    ProgressStart = 0f,
                    ProgressEnd = 1f
                }
            };
        }

        private static IReadOnlyList<ManifestSyncRequest> BuildCurrentPlatformAddressablesSyncRequests()
        {
            var platformFolderName = ConfigManager.GetAddressablesPlatformFolderName();
            return new[]
            {
                new ManifestSyncRequest
                {
                    DisplayName = $"Addressables ({platformFolderName})",
                    ManifestRelativePath = GetCurrentPlatformAddressablesManifestRelativePath(),
                    ProgressStart = 0f,
                    ProgressEnd = 1f
                }
            };
        }

        /// <summary>
        /// Shared content comes first and fills the first half of the bar, then the current
        /// platform's Addressables fill the second half; the order also decides which manifest
        /// fills the single-path result fields.
        /// </summary>
        private static IReadOnlyList<ManifestSyncRequest> BuildFullSyncRequests()
        {
            var platformFolderName = ConfigManager.GetAddressablesPlatformFolderName();
            return new[]
            {
                new ManifestSyncRequest
                {
                    DisplayName = "Shared content",
                    ManifestRelativePath = GetSharedManifestRelativePath(),
                    ProgressStart = 0f,
                    ProgressEnd = 0.5f
                },
                new ManifestSyncRequest
                {
                    DisplayName = $"Addressables ({platformFolderName})",
                    ManifestRelativePath = GetAddressablesManifestRelativePath(platformFolderName),
                    ProgressStart = 0.5f,
                    ProgressEnd = 1f
                }
            };
        }

        /// <summary>
        /// Copies by value so the cached session is unaffected if the caller's request objects
        /// change.
        /// </summary>
        private static IReadOnlyList<ManifestSyncRequest> CloneSyncRequests(
            IReadOnlyList<ManifestSyncRequest> syncRequests)
        {
            return syncRequests.Select(request => new ManifestSyncRequest
            {
                DisplayName = request.DisplayName,
                ManifestRelativePath = request.ManifestRelativePath,
                ProgressStart = request.ProgressStart,
                ProgressEnd = request.ProgressEnd
            }).ToArray();
        }

        /// <summary>
        /// Compares only the count and the manifest paths in order, ignoring case; names and
        /// progress windows do not matter. A session from the full sync does not match a
        /// shared-only request, which then triggers a new check.
        /// </summary>
        private static bool SessionMatchesSyncRequests(PendingSyncSession pendingSession,
            IReadOnlyList<ManifestSyncRequest> syncRequests)
        {
            if (pendingSession?.SyncRequests == null ||
                pendingSession.SyncRequests.Count != syncRequests.Count)
            {
                return false;
            }

            for (var index = 0; index < syncRequests.Count; index++)
            {
                if (!string.Equals(pendingSession.SyncRequests[index].ManifestRelativePath,
                        syncRequests[index].ManifestRelativePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Merges per-manifest plans for reporting. Entries are keyed by path, so when two
        /// manifests list the same path the later manifest's entry wins; the path lists are unions
        /// without blanks. All four lists are sorted case-insensitively.
        /// </summary>
        private static ContentPackSyncPlan BuildAggregatedSyncPlan(
            IEnumerable<ManifestSyncExecutionResult> manifestResults)
        {
            var filesToDownload = new Dictionary<string, ContentManifestEntry>(StringComparer.OrdinalIgnoreCase);
            var downloadedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var updatedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var potentialDeletions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var manifestResult in manifestResults)
            {
                foreach (var entry in manifestResult.SyncPlan.filesToDownload)
                {
                    filesToDownload[entry.relativePath] = CloneEntry(entry);
                }

                AddRange(downloadedFiles, manifestResult.SyncPlan.downloadedFiles);
                AddRange(updatedFiles, manifestResult.SyncPlan.updatedFiles);
                AddRange(potentialDeletions, manifestResult.SyncPlan.potentialDeletions);
            }

            return new ContentPackSyncPlan
            {
                filesToDownload = filesToDownload.Values
                    .OrderBy(entry => entry.relativePath, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                downloadedFiles = downloadedFiles.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
                updatedFiles = updatedFiles.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList(),
                potentialDeletions = potentialDeletions.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList()
            };
        }

        /// <summary>
        /// Check failures become sync results with success false; potential deletions carry over
        /// only if a plan exists, which a failed or canceled check does not have.
        /// </summary>
        private static ContentPackSyncResult CreateSyncResultFromCheckResult(
            ContentPackUpdateCheckResult checkResult)
        {
            return new ContentPackSyncResult
            {
                success = false,
                canceled = checkResult.canceled,
                finalPhase = checkResult.finalPhase,
                errorMessage = checkResult.errorMessage,
                remoteManifestUrl = checkResult.remoteManifestUrl,
                remoteManifestUrls = new List<string>(checkResult.remoteManifestUrls),
                localManifestPath = checkResult.localManifestPath,
                localContentPackPath = checkResult.localContentPackPath,
                startedAtUtc = checkResult.startedAtUtc,
                completedAtUtc = checkResult.completedAtUtc,
                potentialDeletions = checkResult.pendingSyncPlan?.potentialDeletions?.ToList() ?? new List<string>()
            };
        }

        /// <summary>
        /// Runs synchronously despite returning a UniTask. Caching.ClearCache returning false is
        /// turned into an exception, so callers report Failed. Cancellation is checked before and
        /// after, but the clear itself cannot be interrupted. The bar keeps its position, or shows
        /// 0.98 when nothing has advanced it yet.
        /// </summary>
        private UniTask ClearAddressablesCacheInternalAsync(
            CancellationToken cancellationToken,
            bool updateProgress,
            string progressMessage)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (updateProgress)
            {
                SetProgress(
                    ContentPackSyncPhase.ClearingAddressablesCache,
                    string.IsNullOrWhiteSpace(progressMessage)
                        ? "Clearing the Addressables cache..."
                        : progressMessage,
                    currentRelativePath: string.Empty,
                    currentRemoteUrl: string.Empty,
                    currentFileProgress: 0f,
                    overallProgress: currentSyncProgress.overallProgress > 0f
                        ? currentSyncProgress.overallProgress
                        : 0.98f,
                    clearCurrentFile: true,
                    logMessage: true);
            }

            var cacheCleared = Caching.ClearCache();

            cancellationToken.ThrowIfCancellationRequested();

            if (!cacheCleared)
            {
                throw new InvalidOperationException(
                    "Unity did not clear the AssetBundle cache. This can happen while Addressables content is still in use. Try unloading the current content and run the cache clear again.");
            }

            return UniTask.CompletedTask;
        }

        /// <summary>
        /// True when any manifest under the Addressables folder planned something, whether new,
        /// updated, possibly deleted or reused, judged from the plans made at check time.
        /// Shared-content manifests never count.
        /// </summary>
        private static bool DidSyncTouchAddressablesContent(PendingSyncSession pendingSession)
        {
            if (pendingSession?.ManifestResults == null)
            {
                return false;
            }

            foreach (var manifestResult in pendingSession.ManifestResults)
            {
                if (manifestResult?.SyncPlan == null || !IsAddressablesRelativePath(manifestResult.SyncRequest?.ManifestRelativePath))
                {
                    continue;
                }

                if (manifestResult.SyncPlan.filesToDownload.Count > 0 ||
                    manifestResult.SyncPlan.downloadedFiles.Count > 0 ||
                    manifestResult.SyncPlan.updatedFiles.Count > 0 ||
                    manifestResult.SyncPlan.potentialDeletions.Count > 0 ||
                    manifestResult.VerifiedReusableExistingFiles.Count > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Post-download pending state: success, the original check start time, and a plan holding
        /// only potential deletions.
        /// </summary>
        private static ContentPackUpdateCheckResult CreatePostDownloadCheckResult(
            PendingSyncSession pendingSession, string completedAtUtc)
        {
            return new ContentPackUpdateCheckResult
            {
                success = true,
                canceled = false,
                finalPhase = ContentPackSyncPhase.Succeeded,
                remoteManifestUrl = pendingSession.PrimaryRemoteManifestUrl,
                remoteManifestUrls = new List<string>(pendingSession.RemoteManifestUrls),
                localManifestPath = pendingSession.PrimaryLocalManifestPath,
                localContentPackPath = pendingSession.LocalContentPackPath,
                startedAtUtc = pendingSession.CheckStartedAtUtc,
                completedAtUtc = completedAtUtc,
                pendingSyncPlan = new ContentPackSyncPlan
                {
                    potentialDeletions = pendingSession.AggregatedPlan.potentialDeletions
                        .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                }
            };
        }

        /// <summary>
        /// Carries the download's own start time rather than the check's.
        /// </summary>
        private static ContentPackUpdateCheckResult CreateCanceledPendingCheckResult(
            PendingSyncSession pendingSession, string startedAtUtc, string completedAtUtc)
        {
            return new ContentPackUpdateCheckResult
            {
                success = false,
                canceled = true,
                finalPhase = ContentPackSyncPhase.Canceled,
                errorMessage = "Content-pack download canceled. Run the update check again to refresh pending updates.",
                remoteManifestUrl = pendingSession.PrimaryRemoteManifestUrl,
                remoteManifestUrls = new List<string>(pendingSession.RemoteManifestUrls),
                localManifestPath = pendingSession.PrimaryLocalManifestPath,
                localContentPackPath = pendingSession.LocalContentPackPath,
                startedAtUtc = startedAtUtc,
                completedAtUtc = completedAtUtc
            };
        }

        /// <summary>
        /// Wraps the download error in a message asking for a new check.
        /// </summary>
        private static ContentPackUpdateCheckResult CreateFailedPendingCheckResult(
            PendingSyncSession pendingSession, string errorMessage, string startedAtUtc, string completedAtUtc)
        {
            return new ContentPackUpdateCheckResult
            {
                success = false,
                canceled = false,
                finalPhase = ContentPackSyncPhase.Failed,
                errorMessage = $"Content-pack download failed. {errorMessage} Run the update check again to refresh pending updates.",
                remoteManifestUrl = pendingSession.PrimaryRemoteManifestUrl,
                remoteManifestUrls = new List<string>(pendingSession.RemoteManifestUrls),
                localManifestPath = pendingSession.PrimaryLocalManifestPath,
                localContentPackPath = pendingSession.LocalContentPackPath,
                startedAtUtc = startedAtUtc,
                completedAtUtc = completedAtUtc
            };
        }

        /// <summary>
        /// Builds the local manifest saved after a download: every remote entry, cloned with a
        /// normalized path, plus local entries the remote manifest no longer lists. Version, schema
        /// and generation fields come from the remote manifest. Blank remote paths are skipped, a
        /// repeated path keeps its later entry, and entries are sorted by path.
        /// </summary>
        private static ContentManifest CreatePostDownloadLocalManifest(
            ManifestSyncExecutionResult manifestResult)
        {
            var mergedEntries = new Dictionary<string, ContentManifestEntry>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in manifestResult.RemoteManifest.entries ?? new List<ContentManifestEntry>())
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.relativePath))
                {
                    continue;
                }

                mergedEntries[NormalizeRelativePath(entry.relativePath)] = CloneEntry(entry);
            }

            var localLookup = ValidateAndCreateLookup(
                manifestResult.LocalManifest ?? new ContentManifest(),
                nameof(manifestResult.LocalManifest),
                allowMissingHashes: true,
                skipInvalidEntries: true);

            foreach (var potentialDeletion in manifestResult.SyncPlan.potentialDeletions)
            {
                if (localLookup.TryGetValue(potentialDeletion, out var localEntry))
                {
                    mergedEntries[potentialDeletion] = CloneEntry(localEntry);
                }
            }

            return new ContentManifest
            {
                schemaVersion = manifestResult.RemoteManifest.schemaVersion,
                generatedAtUtc = manifestResult.RemoteManifest.generatedAtUtc,
                contentPackVersion = manifestResult.RemoteManifest.contentPackVersion,
                entries = mergedEntries.Values
                    .OrderBy(entry => entry.relativePath, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }

        /// <summary>
        /// Copies the four entry fields and normalizes the path, which throws for invalid paths.
        /// </summary>
        private static ContentManifestEntry CloneEntry(ContentManifestEntry entry)
        {
            return new ContentManifestEntry
            {
                relativePath = NormalizeRelativePath(entry.relativePath),
                sha256 = entry.sha256,
                lastModifiedUtc = entry.lastModifiedUtc,
                sizeBytes = entry.sizeBytes
            };
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters; a missing or
        /// locked file throws from File.OpenRead.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(stream);
            var builder = new StringBuilder(hashBytes.Length * 2);
            foreach (var hashByte in hashBytes)
            {
                builder.Append(hashByte.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Skips a null source and blank values; duplicates fold into the set under its comparer.
        /// </summary>
        private static void AddRange(HashSet<string> set, IEnumerable<string> values)
        {
            if (values == null)
            {
                return;
            }

            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    set.Add(value);
                }
            }
        }

        /// <summary>
        /// Accepts either separator as already present.
        /// </summary>
        private static string EnsureTrailingSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ||
                   path.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                ? path
                : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// One manifest to sync: a label for messages, the manifest path relative to both roots,
        /// and its window of overall progress.
        /// </summary>
        private sealed class ManifestSyncRequest
        {
            public string DisplayName;
            public string ManifestRelativePath;
            public float ProgressStart;
            public float ProgressEnd;
        }

        /// <summary>
        /// Per-manifest state carried from the check to the download; the scheduling and reuse
        /// passes edit the plan in place.
        /// </summary>
        private sealed class ManifestSyncExecutionResult
        {
            public ManifestSyncRequest SyncRequest;
            public string RemoteManifestUrl;
            public string LocalManifestPath;
            public ContentManifest RemoteManifest;
            public ContentManifest LocalManifest;
            public ContentPackSyncPlan SyncPlan;
            public HashSet<string> VerifiedReusableExistingFiles = new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// What the download step needs from the last successful check; held in _pendingSyncSession
        /// until the next download ends.
        /// </summary>
        private sealed class PendingSyncSession
        {
            public IReadOnlyList<ManifestSyncRequest> SyncRequests;
            public List<ManifestSyncExecutionResult> ManifestResults = new();
            public List<string> RemoteManifestUrls = new();
            public string PrimaryRemoteManifestUrl;
            public string PrimaryLocalManifestPath;
            public string LocalContentPackPath;
            public string CheckStartedAtUtc;
            public ContentPackSyncPlan AggregatedPlan = new();
        }

        /// <summary>
        /// A new entry whose existing local file passed the size gate and waits for hashing.
        /// </summary>
        private sealed class LocalFileReuseCandidate
        {
            public ContentManifestEntry Entry;
            public string LocalFilePath;
        }

        /// <summary>
        /// Outcome of one reuse verification, with a message used in the log lines.
        /// </summary>
        private sealed class LocalFileReuseVerificationResult
        {
            public string RelativePath;
            public bool CanReuse;
            public string Reason;
        }
    }
}
