/*
 * Drives the main menu's content-pack panel from the state that ContentPackManager reports.
 * Buttons dispatch check or download signals, open the content folder, cancel the running sync
 * through the manager, or reset the manager's sync UI state. Manager events and the panel's own
 * enable event all lead to RefreshUI. RefreshUI hides every container, reads the manager's current
 * progress, pending check result and last sync result, and chooses a view by sync phase: checking,
 * downloading, error over idle, plain idle, or idle with an up-to-date note or an
 * updates-available summary. The idle view also starts an asynchronous config status read that
 * fills in the version line and the ready flag.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VALVATOR.UI.MainMenu
{
    public class ContentPackSettingsUi : MonoBehaviour
    {
        [SerializeField] private Button    openContentFolderButton;
        /// <summary>
        /// Its onEnable event triggers a full redraw each time the panel is shown, so the view
        /// reflects any manager state that changed while it was hidden.
        /// </summary>
        [SerializeField] private MonoBehaviorEventUtility eventUtility;

        [Header("Idle")]
        [SerializeField] private GameObject idleContainer;
        [SerializeField] private GameObject upToDateText;
        [SerializeField] private GameObject customizationContainer;
        [SerializeField] private Button downloadButton;
        [SerializeField] private Button    checkForUpdatesButton;
        [SerializeField] private GameObject notReadyContainer;
        [SerializeField] private GameObject readyContainer;
        [SerializeField] private TextMeshProUGUI       versionText;

        [Header("Checking for Updates")]
        [SerializeField] private GameObject            checkingForUpdatesContainer;
        [SerializeField] private TextMeshProUGUI checkingStatusText;
        [SerializeField] private TextMeshProUGUI checkingDetailText;
        [SerializeField] private Button          cancelUpdateCheckButton;

        [Header("Downloading Updates")]
        [SerializeField] private GameObject      downloadingUpdatesContainer;
        [SerializeField] private TextMeshProUGUI downloadingStatusText;
        [SerializeField] private TextMeshProUGUI downloadingDetailText;
        [SerializeField] private TextMeshProUGUI downloadingProgressText;
        [SerializeField] private Slider         downloadingProgressSlider;
        [SerializeField] private Button         cancelDownloadButton;

        [Header("Updates Available")]
        [SerializeField] private GameObject      updatesAvailableContainer;
        [SerializeField] private TextMeshProUGUI updatesAvailableStatusText;
        [SerializeField] private TextMeshProUGUI updatesAvailableDetailText;
        [SerializeField] private Button          downloadUpdatesButton;

        [Header("Error / Canceled")]
        [SerializeField] private GameObject      errorContainer;
        [SerializeField] private TextMeshProUGUI errorStatusText;
        [SerializeField] private TextMeshProUGUI errorDetailText;
        [SerializeField] private Button          goBackButton;
        /// <summary>
        /// Starts false and is only set by RefreshStatusAsync, so the customization container stays
        /// hidden until the first config status read completes with every config ready.
        /// </summary>
        private                  bool            _contentPackReady;

        /// <summary>
        /// Every listener added here is removed in OnDestroy with the same handler. Both
        /// downloadButton and checkForUpdatesButton start an update check; only
        /// downloadUpdatesButton dispatches a download. Manager events are subscribed here rather
        /// than on enable, so RefreshUI also runs while the panel is inactive.
        /// </summary>
        private void Awake()
        {
            openContentFolderButton.onClick.AddListener(OnOpenContentFolderClicked);
            downloadButton.onClick.AddListener(OnCheckForUpdatesClicked);
            checkForUpdatesButton.onClick.AddListener(OnCheckForUpdatesClicked);
            downloadUpdatesButton.onClick.AddListener(OnDownloadUpdatesClicked);
            eventUtility.onEnable.AddListener(OnContentPackSettingsPanelEnabled);
            cancelUpdateCheckButton.onClick.AddListener(OnCancelOperationButtonClicked);
            cancelDownloadButton.onClick.AddListener(OnCancelOperationButtonClicked);
            goBackButton.onClick.AddListener(OnGoBackButtonClicked);
            SubscribeToManagerEvents();
        }

        private void OnDestroy()
        {
            openContentFolderButton.onClick.RemoveListener(OnOpenContentFolderClicked);
            downloadButton.onClick.RemoveListener(OnCheckForUpdatesClicked);
            checkForUpdatesButton.onClick.RemoveListener(OnCheckForUpdatesClicked);
            downloadUpdatesButton.onClick.RemoveListener(OnDownloadUpdatesClicked);
            eventUtility.onEnable.RemoveListener(OnContentPackSettingsPanelEnabled);
            cancelUpdateCheckButton.onClick.RemoveListener(OnCancelOperationButtonClicked);
            cancelDownloadButton.onClick.RemoveListener(OnCancelOperationButtonClicked);
            goBackButton.onClick.RemoveListener(OnGoBackButtonClicked);
            UnsubscribeFromManagerEvents();
        }

        private static void OnOpenContentFolderClicked()
        {
            ConfigManager.OpenContentPackFolder();
        }

        /// <summary>
        /// The check runs wherever this signal is handled; the panel only sees its effect through
        /// the manager events it subscribes to.
        /// </summary>
        private static void OnCheckForUpdatesClicked()
        {
            Signals.Get<CheckForContentPackUpdatesSignal>().Dispatch();
        }

        private static void OnDownloadUpdatesClicked()
        {
            Signals.Get<DownloadContentPackUpdatesSignal>().Dispatch();
        }

        private void OnContentPackSettingsPanelEnabled()
        {
            RefreshUI();
        }

        /// <summary>
        /// Both the checking and downloading views use this one handler, so either cancels
        /// whichever sync the manager is running.
        /// </summary>
        private static void OnCancelOperationButtonClicked()
        {
            ContentPackManager.Instance.CancelCurrentSync();
        }

        /// <summary>
        /// Redraws from whatever state the manager reports after the reset, rather than forcing the
        /// idle view.
        /// </summary>
        private void OnGoBackButtonClicked()
        {
            ContentPackManager.Instance.ResetContentPackSyncUiState();
            RefreshUI();
        }

        /// <summary>
        /// The event payload is ignored because RefreshUI re-reads all state from the manager, so
        /// all three handlers produce the same redraw.
        /// </summary>
        private void HandleSyncProgressChanged(ContentPackSyncProgress _)
        {
            RefreshUI();
        }

        private void HandleUpdateCheckCompleted(ContentPackUpdateCheckResult _)
        {
            RefreshUI();
        }

        private void HandleSyncCompleted(ContentPackSyncResult _)
        {
            RefreshUI();
        }

        /// <summary>
        /// Each handler is removed before it is added, and removing an absent delegate does
        /// nothing, so calling this more than once still leaves each handler attached once.
        /// </summary>
        private void SubscribeToManagerEvents()
        {
            ContentPackManager.Instance.OnSyncProgressChanged -= HandleSyncProgressChanged;
            ContentPackManager.Instance.OnUpdateCheckCompleted -= HandleUpdateCheckCompleted;
            ContentPackManager.Instance.OnSyncCompleted -= HandleSyncCompleted;
            ContentPackManager.Instance.OnSyncProgressChanged += HandleSyncProgressChanged;
            ContentPackManager.Instance.OnUpdateCheckCompleted += HandleUpdateCheckCompleted;
            ContentPackManager.Instance.OnSyncCompleted += HandleSyncCompleted;
        }

        /// <summary>
        /// Returns early when the manager instance is null, so destroying the panel after the
        /// manager does not touch it.
        /// </summary>
        private void UnsubscribeFromManagerEvents()
        {
            if (ContentPackManager.Instance == null)
                return;

            ContentPackManager.Instance.OnSyncProgressChanged -= HandleSyncProgressChanged;
            ContentPackManager.Instance.OnUpdateCheckCompleted -= HandleUpdateCheckCompleted;
            ContentPackManager.Instance.OnSyncCompleted -= HandleSyncCompleted;
        }

        /// <summary>
        /// upToDateText and the ready and not-ready containers are not reset here; RefreshIdle,
        /// RefreshStatusAsync and RefreshError set them as needed.
        /// </summary>
        private void HideAllContainers()
        {
            idleContainer.SetActive(false);
            customizationContainer.SetActive(false);
            checkingForUpdatesContainer.SetActive(false);
            downloadingUpdatesContainer.SetActive(false);
            updatesAvailableContainer.SetActive(false);
            errorContainer.SetActive(false);
        }

        private void RefreshUI()
        {
            HideAllContainers();
            ContentPackManager manager = ContentPackManager.Instance;
            ContentPackSyncProgress progress = manager.CurrentSyncProgress;

            ContentPackUpdateCheckResult pendingResult = manager.PendingUpdateCheckResult;
            ContentPackSyncResult lastSyncResult = manager.LastSyncResult;
            // Example: a Downloading phase routes to RefreshDownloading with the manager's pending
            // update count, and the method returns without touching the idle view.
            switch (progress.phase)
            {
            case ContentPackSyncPhase.Authenticating:
            case ContentPackSyncPhase.Manifest:
            case ContentPackSyncPhase.Comparing:
                RefreshCheckingForUpdates(progress);
                return;

            case ContentPackSyncPhase.Syncing:
            case ContentPackSyncPhase.Downloading:
            case ContentPackSyncPhase.Finalizing:
                RefreshDownloading(progress, manager.PendingContentPackUpdateCount);
                return;

            case ContentPackSyncPhase.Canceled:
                RefreshError("Operation canceled", GetCancellationMessage(pendingResult, lastSyncResult));
                return;

            case ContentPackSyncPhase.Failed:
                RefreshError("Operation failed", GetFailureMessage(pendingResult, lastSyncResult));
                return;

            case ContentPackSyncPhase.Idle:
                RefreshIdle();
                return;

            // Any phase not listed above, such as Synced, shows the idle view with the outcome of
            // the last check or sync.
            default:
                RefreshResult(manager, pendingResult, lastSyncResult);
                return;
            }
        }

        /// <summary>
        /// RefreshStatusAsync runs synchronously up to its first await, so the not-ready
        /// placeholder and bare "Version:" text are set before the lines below run. Its
        /// continuation later sets the customization container again once readiness is known.
        /// </summary>
        private void RefreshIdle()
        {
            RefreshStatusAsync().Forget();
            idleContainer.SetActive(true);
            errorContainer.SetActive(false);
            upToDateText.SetActive(false);
            customizationContainer.SetActive(CanShowCustomization());
        }

        /// <summary>
        /// Customization is hidden while the checking, downloading or updates-available container
        /// is active in the hierarchy, or while the error container is active itself. Otherwise it
        /// follows the last readiness result.
        /// </summary>
        private bool CanShowCustomization()
        {
            if (checkingForUpdatesContainer.activeInHierarchy
                || downloadingUpdatesContainer.activeInHierarchy
                || updatesAvailableContainer.activeInHierarchy || errorContainer.activeSelf)
                return false;

            return _contentPackReady;
        }

        private async UniTask RefreshStatusAsync()
        {
            notReadyContainer.SetActive(true);
            readyContainer.SetActive(false);
            versionText.SetText("Version:");
            (ConfigLoadStatus coreStatus, ConfigLoadStatus driveStatus, ConfigLoadStatus voiceCommandsStatus)
                = await ConfigManager.Instance.GetConfigsStatusAsync(true);

            // A config status without a version shows "Version: Unknown".
            var versionName = coreStatus.version ?? "Unknown";
            versionText.SetText($"Version: {versionName}");

            // The pack counts as ready only when the core, drive and voice-commands configs are
            // all ready; one not-ready config keeps the not-ready container shown.
            _contentPackReady = coreStatus.ready && driveStatus.ready && voiceCommandsStatus.ready;
            notReadyContainer.SetActive(!_contentPackReady);
            readyContainer.SetActive(_contentPackReady);
            customizationContainer.SetActive(CanShowCustomization());
        }

        /// <summary>
        /// Draws the idle view first, then overlays the outcome. A successful check with pending
        /// updates replaces the idle view with the updates-available summary.
        /// </summary>
        private void RefreshResult(ContentPackManager manager, ContentPackUpdateCheckResult pendingResult,
                                   ContentPackSyncResult lastSyncResult)
        {
            RefreshIdle();

            if (pendingResult.finalPhase == ContentPackSyncPhase.Synced)
            {
                if (manager.HasPendingContentPackUpdates)
                {
                    RefreshUpdatesAvailable(pendingResult.pendingSyncPlan);
                    return;
                }

                upToDateText.SetActive(true);
                return;
            }

            // Reached only when the pending check did not end Synced; a last sync that ended
            // Synced still shows the up-to-date note.
            if (lastSyncResult.finalPhase == ContentPackSyncPhase.Synced)
                upToDateText.SetActive(true);
        }

        /// <summary>
        /// A blank status message falls back to the default wording. The detail line shows the
        /// current path or URL without progress.
        /// </summary>
        private void RefreshCheckingForUpdates(ContentPackSyncProgress progress)
        {
            idleContainer.SetActive(false);
            checkingForUpdatesContainer.SetActive(true);
            SetText(checkingStatusText,
                    string.IsNullOrWhiteSpace(progress.statusMessage) ? "Checking for updates..." : progress.statusMessage);
            SetText(checkingDetailText, BuildProgressDetail(progress, false));
        }

        private void RefreshDownloading(ContentPackSyncProgress progress, int pendingUpdateCount)
        {
            downloadingUpdatesContainer.SetActive(true);
            SetText(downloadingStatusText,
                    string.IsNullOrWhiteSpace(progress.statusMessage) ? "Downloading updates..." : progress.statusMessage);
            SetText(downloadingDetailText, BuildProgressDetail(progress, true));
            SetText(downloadingProgressText, BuildDownloadProgressSummary(progress, pendingUpdateCount));
            // Clamp01 keeps the slider within 0 to 1, so a reported progress of 1.02 shows as 1.
            downloadingProgressSlider.value = Mathf.Clamp01(progress.overallProgress);
        }

        /// <summary>
        /// A null plan or null lists count as 0. The headline uses filesToDownload, while the
        /// detail line counts the downloadedFiles and updatedFiles lists, so the headline need not
        /// equal their sum. A count of 1 uses the singular sentence; 0 or 3 use the plural.
        /// </summary>
        private void RefreshUpdatesAvailable(ContentPackSyncPlan plan)
        {
            idleContainer.SetActive(false);
            updatesAvailableContainer.SetActive(true);
            var newFilesCount = plan?.downloadedFiles?.Count ?? 0;
            var updatedFilesCount = plan?.updatedFiles?.Count ?? 0;
            var pendingUpdateCount = plan?.filesToDownload?.Count ?? 0;
            SetText(updatesAvailableStatusText,
                    pendingUpdateCount == 1
                        ? "1 content update is available:"
                        : $"{pendingUpdateCount} content updates are available:");
            SetText(updatesAvailableDetailText, $"New files: {newFilesCount}        Updated files: {updatedFilesCount}");
        }

        /// <summary>
        /// The idle container stays visible beneath the error. Customization stays hidden because
        /// HideAllContainers ran and nothing here shows it again.
        /// </summary>
        private void RefreshError(string title, string detail)
        {
            errorContainer.SetActive(true);
            SetText(errorStatusText, title);
            SetText(errorDetailText, string.IsNullOrWhiteSpace(detail) ? "An unknown issue occurred." : detail);
            idleContainer.SetActive(true);
            upToDateText.SetActive(false);
        }

        /// <summary>
        /// Prefers the current relative path, then the remote URL. A blank value is returned as an
        /// empty string.
        /// </summary>
        private static string BuildProgressDetail(ContentPackSyncProgress progress, bool includeProgress)
        {
            var detail = string.Empty;

            if (!string.IsNullOrWhiteSpace(progress.currentRelativePath))
                detail = progress.currentRelativePath;
            else if (!string.IsNullOrWhiteSpace(progress.currentRemoteUrl))
                detail = progress.currentRemoteUrl;

            if (!includeProgress)
                return detail;

            if (string.IsNullOrWhiteSpace(detail))
                return string.Empty;

            return detail;
        }

        /// <summary>
        /// Example: overallProgress 0.456 gives 46%. File index 3 of 10 gives "File 3 of 10"; with
        /// no file index, 2 pending updates give "2 pending updates". If 1024 of 2048 bytes are
        /// done, the line starts "1 KB / 2 KB".
        /// </summary>
        private static string BuildDownloadProgressSummary(ContentPackSyncProgress progress,
                                                            int pendingUpdateCount)
        {
            var percentageComplete = Mathf.RoundToInt(progress.overallProgress * 100f);
            var fileSummary = progress.currentFileIndex > 0 && progress.totalFilesToDownload > 0 ? 
                $"File {progress.currentFileIndex} of {progress.totalFilesToDownload}" :
                pendingUpdateCount > 0 ? 
                        $"{pendingUpdateCount} pending update{(pendingUpdateCount == 1 ? string.Empty : "s")}" :
                        "Preparing download";

            if (progress.currentFileBytesExpected > 0)
            {
                return $"{FormatBytes(progress.currentFileBytesDownloaded)} / {FormatBytes(progress.currentFileBytesExpected)}  •  {fileSummary}  •  {percentageComplete}%\n";
            }

            return $"{fileSummary}  •  {percentageComplete}%";
        }

        /// <summary>
        /// A message from the last sync takes precedence over one from the pending check result; if
        /// both are blank, the fixed cancellation sentence is used.
        /// </summary>
        private static string GetCancellationMessage(ContentPackUpdateCheckResult pendingResult,
                                                     ContentPackSyncResult lastSyncResult)
        {
            if (!string.IsNullOrWhiteSpace(lastSyncResult.errorMessage))
                return lastSyncResult.errorMessage;

            if (!string.IsNullOrWhiteSpace(pendingResult.errorMessage))
                return pendingResult.errorMessage;

            return "The current content-pack operation was canceled.";
        }

        /// <summary>
        /// Uses the same precedence as GetCancellationMessage but falls back to the failure
        /// wording.
        /// </summary>
        private static string GetFailureMessage(ContentPackUpdateCheckResult pendingResult,
                                                ContentPackSyncResult lastSyncResult)
        {
            if (!string.IsNullOrWhiteSpace(lastSyncResult.errorMessage))
                return lastSyncResult.errorMessage;

            if (!string.IsNullOrWhiteSpace(pendingResult.errorMessage))
                return pendingResult.errorMessage;

            return "The content-pack operation failed.";
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB, and shows at most
        /// one decimal. Example: 1536 becomes 1.5 KB, 1048576 becomes 1 MB, and 0 or a negative
        /// count becomes "0 B".
        /// </summary>
        private static string FormatBytes(long byteCount)
        {
            if (byteCount <= 0)
                return "0 B";

            var units = new[]
            {
                "B", "KB", "MB", "GB", "TB"
            };

            var value = (double)byteCount;
            var unitIndex = 0;
            while (value >= 1024d && unitIndex < units.Length - 1)
            {
                value /= 1024d;
                unitIndex++;
            }

            return $"{value:0.#} {units[unitIndex]}";
        }

        /// <summary>
        /// A missing text component is skipped, and a null value is written as an empty string.
        /// </summary>
        private static void SetText(TextMeshProUGUI textComponent, string value)
        {
            if (textComponent == null)
                return;

            textComponent.text = value ?? string.Empty;
        }
    }
}
