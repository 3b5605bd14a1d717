using System;

namespace VALVATOR.Config
{
    /// <summary>
    /// One file of a content manifest: its path relative to the content-pack root, SHA-256 hash and size.
    /// </summary>
    [Serializable]
    public class ContentManifestEntry
    {
        public string relativePath = string.Empty;
        /// <summary>
        /// Compared without regard to case against the lowercase hex SHA-256 of the file's bytes.
        /// </summary>
        public string sha256 = string.Empty;
        public string lastModifiedUtc = string.Empty;
        public long sizeBytes;
    }
}
