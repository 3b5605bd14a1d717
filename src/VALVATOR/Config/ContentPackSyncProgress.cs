/*
 * Serializable snapshot of a running content pack sync: the current phase, which file is being
 * fetched, byte and fraction counters for that file and for the whole run, the paths in use and
 * timing strings.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class ContentPackSyncProgress
    {
        public ContentPackSyncPhase phase;
        public int currentFileIndex;
        public int totalFilesToDownload;
        public int completedFileCount;
        public long currentFileBytesDownloaded;
        public long currentFileBytesExpected;
        public float currentFileProgress;
        public float overallProgress;
        /// <summary>
        /// Defaults to "Ready." until overwritten, while the path and timestamp strings start empty
        /// rather than null.
        /// </summary>
        public string statusMessage = "Ready.";
        public string currentRelativePath = string.Empty;
        public string currentRemoteUrl = string.Empty;
        public string localContentPackPath = string.Empty;
        public string startedAtUtc = string.Empty;
        public string updatedAtUtc = string.Empty;
        public string completedAtUtc = string.Empty;
    }
}
