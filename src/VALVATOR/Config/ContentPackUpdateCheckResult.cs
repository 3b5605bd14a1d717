/*
 * Serializable outcome of a content pack update check, with the same status, manifest, path and
 * timing fields as the sync result, plus a pending sync plan that is empty by default.
 */
using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    [Serializable]
    public class ContentPackUpdateCheckResult
    {
        public bool success;
        public bool canceled;
        public ContentPackSyncPhase finalPhase;
        public string errorMessage = string.Empty;
        public string remoteManifestUrl = string.Empty;
        public List<string> remoteManifestUrls = new();
        public string localManifestPath = string.Empty;
        public string localContentPackPath = string.Empty;
        public string startedAtUtc = string.Empty;
        public string completedAtUtc = string.Empty;

        public ContentPackSyncPlan pendingSyncPlan = new();
    }
}
