namespace VALVATOR.Config
{
    /// <summary>
    /// The steps of a content-pack update check or download, as reported by ContentPackManager.
    /// The settings UI names some steps by broader names: those are the same steps.
    /// </summary>
    public enum ContentPackSyncPhase
    {
        Idle,
        Authenticating,
        FetchingRemoteManifest,
        LoadingLocalManifest,
        BuildingSyncPlan,
        DownloadingFiles,
        SavingLocalManifest,
        ClearingAddressablesCache,
        Syncing,
        Succeeded,
        Failed,
        Canceled,

        /// <summary>
        /// These aliases share values with the steps above, so a switch with case labels for both
        /// an alias and its step fails to compile.
        /// </summary>
        Manifest = FetchingRemoteManifest,
        Comparing = BuildingSyncPlan,
        Downloading = DownloadingFiles,
        Finalizing = SavingLocalManifest,
        Synced = Succeeded
    }
}
