/*
 * Holds, as an immutable value, the metadata for a sprite sent in chunks: two identifiers, byte
 * and chunk counts, and the sprite's rect, normalized pivot and pixels-per-unit.
 */
using System;
using UnityEngine;

namespace VALVATOR.Networking {
    public readonly struct SpriteTransferInfo {
        public Guid TransferId { get; }
        public Guid RequesterId { get; }
        public int TotalBytes { get; }
        public int ChunkSize { get; }
        public int TotalChunks { get; }
        public Rect Rect { get; }
        public Vector2 PivotNormalized { get; }
        public float PixelsPerUnit { get; }

        public SpriteTransferInfo(
            Guid transferId,
            Guid requesterId,
            int totalBytes,
            int chunkSize,
            int totalChunks,
            Rect rect,
            Vector2 pivotNormalized,
            float pixelsPerUnit) {
            // Values are stored exactly as passed; the constructor does not derive TotalChunks
            // from TotalBytes and ChunkSize, so callers must keep them consistent.
            TransferId = transferId;
            RequesterId = requesterId;
            TotalBytes = totalBytes;
            ChunkSize = chunkSize;
            TotalChunks = totalChunks;
            Rect = rect;
            PivotNormalized = pivotNormalized;
            PixelsPerUnit = pixelsPerUnit;
        }
    }
}
