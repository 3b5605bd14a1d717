using System;
using System.Collections.Generic;

namespace VALVATOR.Config
{
    /// <summary>
    /// The list of files in a content pack (or in one of its Addressables folders) with their hashes,
    /// as written to manifest.json locally and served by the content host.
    /// </summary>
    [Serializable]
    public class ContentManifest
    {
        public int schemaVersion = 1;
        public string generatedAtUtc = string.Empty;
        public string contentPackVersion = string.Empty;
        public List<ContentManifestEntry> entries = new();
        /// <summary>
        /// Paths deleted from the local pack before this manifest's downloads; paths that fail
        /// normalization or leave the content root are skipped.
        /// </summary>
        public List<string> filesToDelete = new();
    }
}
