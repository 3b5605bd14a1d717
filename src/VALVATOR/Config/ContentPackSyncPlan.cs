/*
 * Serializable record of a content pack sync: the manifest entries to fetch, plus the paths that
 * were downloaded, updated or flagged for possible deletion.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    [Serializable]
    public class ContentPackSyncPlan
    {
        public List<ContentManifestEntry> filesToDownload = new();
        public List<string> downloadedFiles = new();
        public List<string> updatedFiles = new();
        public List<string> potentialDeletions = new();
    }
}
