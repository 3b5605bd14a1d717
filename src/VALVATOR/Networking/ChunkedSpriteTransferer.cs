/*
 * Moves a sprite from the server to one client over Mirror. On the server, the sprite's texture is
 * encoded to PNG and the bytes are cached for a short time. A begin RPC then carries the sizes and
 * sprite geometry, followed by one RPC per chunk, with a yield every few chunks. On the client,
 * each transfer id gets a buffer and per-chunk flags, and a retry loop runs that asks the server
 * for missing indices by command. Once every chunk has arrived, the PNG is decoded into a new
 * sprite and OnTransferCompleted is raised. Chunks for an id with no begun transfer are dropped.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace VALVATOR.Networking
{
    public class ChunkedSpriteTransferer : NetworkBehaviour
    {
        /// <summary>
        /// TotalChunks is ceil(bytes / chunk size): for example, 40,000 PNG bytes give 3 chunks,
        /// and the last holds 40,000 - 32,768 = 7,232 bytes.
        /// </summary>
        [SerializeField] private int defaultChunkSizeBytes = 16 * 1024; // 16 KB
        /// <summary>
        /// Values below 1 are raised to 1 when sending.
        /// </summary>
        [SerializeField] private int defaultChunksPerFrame = 4; // Pacing to reduce burst overflow.
        /// <summary>
        /// Also serves as the quiet period: no request is sent unless no chunk has arrived for this
        /// long. Zero or less turns the retry loop off.
        /// </summary>
        [SerializeField] private float retryDelaySeconds = 0.5f;
        /// <summary>
        /// Counts only cycles that actually send a request, not cycles skipped because chunks are
        /// still arriving.
        /// </summary>
        [SerializeField] private int maxRetryAttempts = 5;
        /// <summary>
        /// Caps the indices sent in one request, taking the lowest missing indices first.
        /// </summary>
        [SerializeField] private int maxMissingChunksPerRequest = 32;
        /// <summary>
        /// How long the server keeps PNG bytes for resends. Values below 0.1 are treated as 0.1.
        /// </summary>
        [SerializeField] private float serverCacheSeconds = 10f;

        /// <summary>
        /// Client side: transfers in progress, keyed by transfer id. An entry is removed on
        /// completion or when its retries run out.
        /// </summary>
        private readonly Dictionary<Guid, TransferState> _transfers = new Dictionary<Guid, TransferState>();
        /// <summary>
        /// Server side: PNG bytes kept for resends, keyed by transfer id. Expired entries are
        /// pruned only when something is cached or a resend is requested.
        /// </summary>
        private readonly Dictionary<Guid, ServerTransferCache> _serverTransferCache = new Dictionary<Guid, ServerTransferCache>();

        /// <summary>
        /// Raised on the client with (transferId, requesterId, sprite), only after the PNG has
        /// decoded.
        /// </summary>
        public event Action<Guid, Guid, Sprite> OnTransferCompleted;

        private void OnDestroy()
        {
            Clear();
        }

        /// <summary>
        /// With _transfers empty, any running retry loop finds no state on its next cycle and
        /// exits.
        /// </summary>
        private void Clear()
        {
            _transfers.Clear();
            _serverTransferCache.Clear();
        }

        /// <summary>
        /// Fails on a null sprite or texture, a chunk size of zero or less, or an empty PNG. The
        /// whole texture is encoded, and the rect is sent so the client cuts the same region. The
        /// pivot is divided by the rect size to get the 0..1 form that Sprite.Create expects: a
        /// pivot of 64 in a 128-wide rect gives 0.5.
        /// </summary>
        private static bool TryCreateTransfer(Sprite sprite, int chunkSize, Guid transferId, Guid requesterId, out SpriteTransferInfo info, out byte[] pngBytes)
        {
            info = default;
            pngBytes = null;

            if (sprite == null) { return false; }

            Texture2D texture = sprite.texture;
            if (texture == null) { return false; }

            if (chunkSize <= 0) { return false; }

            pngBytes = ImageConversion.EncodeToPNG(texture);
            if (pngBytes == null || pngBytes.Length == 0) { return false; }

            int totalChunks = Mathf.CeilToInt(pngBytes.Length / (float)chunkSize);
            Vector2 pivotNormalized = new(
                sprite.rect.width  > 0 ?  sprite.pivot.x / sprite.rect.width : 0.5f,
                sprite.rect.height > 0 ? sprite.pivot.y / sprite.rect.height : 0.5f
            );

            info = new SpriteTransferInfo(
                transferId,
                requesterId,
                pngBytes.Length,
                chunkSize,
                totalChunks,
                sprite.rect,
                pivotNormalized,
                sprite.pixelsPerUnit
            );

            return true;
        }

        /// <summary>
        /// [[VALVATOR]]: Server sends a sprite to a specific client using chunked TargetRPC transfers.
        /// </summary>
        /// <remarks>
        /// - Encodes sprite texture to PNG bytes.
        /// - Sends metadata first, then paces sending chunks.
        /// - Pacing is intentional to reduce burst pressure on reliable RPC channel(s).
        /// </remarks>
        [Server]
        public async UniTask SendSpriteToTarget(NetworkConnectionToClient target, Sprite sprite, Guid? transferIdOverride = null)
        {
            // The transfer id doubles as the requester id.
            Guid id = transferIdOverride ?? Guid.NewGuid();
            await SendSpriteToTargetInternal(target, sprite, id, id);
        }

        [Server]
        public async UniTask SendSpriteToTargetForRequester(NetworkConnectionToClient target, Sprite sprite, Guid requesterId, Guid? transferIdOverride = null)
        {
            Guid id = transferIdOverride ?? Guid.NewGuid();
            // An empty requester id falls back to the transfer id.
            Guid resolvedRequesterId = requesterId == Guid.Empty ? id : requesterId;
            await SendSpriteToTargetInternal(target, sprite, id, resolvedRequesterId);
        }

        /// <summary>
        /// Returns without sending if the target or sprite is null or encoding fails. The send loop
        /// walks the PNG in chunk-sized steps and yields between batches of RPCs.
        /// </summary>
        [Server]
        private async UniTask SendSpriteToTargetInternal(NetworkConnectionToClient target, Sprite sprite, Guid transferId, Guid requesterId)
        {
            if (target == null) { return; }
            if (sprite == null) { return; }

            int chunkSize = defaultChunkSizeBytes;
            int chunksPerFrame = defaultChunksPerFrame;
            if (chunksPerFrame < 1) { chunksPerFrame = 1; }
            SpriteTransferInfo info;
            byte[] pngBytes;
            bool created = TryCreateTransfer(sprite, chunkSize, transferId, requesterId, out info, out pngBytes);
            if (!created) { return; }

            // Cached before the first RPC, so a missing-chunk request that arrives while chunks
            // are still being paced finds the bytes.
            CacheServerTransfer(info, pngBytes);

            TargetBeginSpriteTransfer(target, info.TransferId, info.RequesterId, info.TotalBytes, info.ChunkSize, info.TotalChunks, info.Rect, info.PivotNormalized, info.PixelsPerUnit);

            int chunkIndex = 0;
            // chunkIndex advances together with offset, so chunk i always starts at i * chunkSize,
            // which is the same offset the client and the resend path compute.
            for (int offset = 0; offset < pngBytes.Length; offset += chunkSize, chunkIndex++)
            {
                int remaining = pngBytes.Length - offset;
                int bytesThisChunk = Math.Min(chunkSize, remaining);

                byte[] chunk = new byte[bytesThisChunk];
                Buffer.BlockCopy(pngBytes, offset, chunk, 0, bytesThisChunk);

                TargetReceiveSpriteChunk(target, info.TransferId, chunkIndex, chunk);

                // With 4 chunks per frame, the loop yields after indices 3, 7, 11 and so on, so at
                // most 4 RPCs go out per frame.
                if ((chunkIndex + 1) % chunksPerFrame == 0) { await UniTask.Yield(); }
            }
        }

        /// <summary>
        /// Runs on the target client. The retry loop starts only if a buffer was allocated. A
        /// second begin for the same id replaces the state and starts another loop.
        /// </summary>
        [TargetRpc]
        private void TargetBeginSpriteTransfer(NetworkConnectionToClient target, Guid transferId, Guid requesterId, int totalBytes, int chunkSize, int totalChunks, Rect rect, Vector2 pivotNormalized, float pixelsPerUnit)
        {
            SpriteTransferInfo info = new(transferId, requesterId, totalBytes, chunkSize, totalChunks, rect, pivotNormalized, pixelsPerUnit);
            bool started = TryBeginTransfer(info);
            if (started) { RetryMissingChunksLoop(transferId).Forget(); }
        }

        [TargetRpc]
        private void TargetReceiveSpriteChunk(NetworkConnectionToClient target, Guid transferId, int chunkIndex, byte[] chunkData)
        {
            TryReceiveChunk(transferId, chunkIndex, chunkData, out Sprite _);
        }

        /// <summary>
        /// Any client may call this, because authority is not required, and Mirror supplies the
        /// sender. Out-of-range indices are skipped, an unknown or expired id is ignored, and
        /// resends go only to the sender, all in one frame without pacing.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestMissingChunks(Guid transferId, int[] missingChunks, NetworkConnectionToClient sender = null)
        {
            if (missingChunks == null || missingChunks.Length == 0) { return; }

            CleanupServerCache();
            if (!_serverTransferCache.TryGetValue(transferId, out ServerTransferCache cache)) { return; }

            NetworkConnectionToClient conn = sender;
            if (conn == null) { return; }

            for (int i = 0; i < missingChunks.Length; i++)
            {
                int chunkIndex = missingChunks[i];
                if (chunkIndex < 0 || chunkIndex >= cache.TotalChunks) { continue; }
                int offset = chunkIndex * cache.ChunkSize;
                if (offset < 0 || offset >= cache.PngBytes.Length) { continue; }
                int remaining = cache.PngBytes.Length - offset;
                int bytesThisChunk = Math.Min(cache.ChunkSize, remaining);

                byte[] chunk = new byte[bytesThisChunk];
                Buffer.BlockCopy(cache.PngBytes, offset, chunk, 0, bytesThisChunk);
                TargetReceiveSpriteChunk(conn, transferId, chunkIndex, chunk);
            }
        }

        /// <summary>
        /// Rejects sizes of zero or less. LastChunkTime starts at now, so the first retry waits for
        /// a full quiet period.
        /// </summary>
        private bool TryBeginTransfer(SpriteTransferInfo info)
        {
            if (info.TotalBytes <= 0 || info.TotalChunks <= 0 || info.ChunkSize <= 0) { return false; }

            byte[] buffer = new byte[info.TotalBytes];
            bool[] receivedChunks = new bool[info.TotalChunks];

            TransferState state = new()
            {
                Buffer = buffer,
                ReceivedChunks = receivedChunks,
                RequesterId = info.RequesterId,
                TotalChunks = info.TotalChunks,
                ChunkSize = info.ChunkSize,
                ReceivedCount = 0,
                Rect = info.Rect,
                PivotNormalized = info.PivotNormalized,
                PixelsPerUnit = info.PixelsPerUnit,
                LastChunkTime = UnityEngine.Time.unscaledTime
            };

            _transfers[info.TransferId] = state;
            return true;
        }

        /// <summary>
        /// Returns true only when this chunk completes the transfer and the PNG decodes. Unknown
        /// ids, out-of-range or already received indices, and empty data are dropped without
        /// changing any state.
        /// </summary>
        private bool TryReceiveChunk(Guid transferId, int chunkIndex, byte[] chunkData, out Sprite sprite)
        {
            sprite = null;

            if (!_transfers.TryGetValue(transferId, out TransferState state)) { return false; }

            if (chunkIndex < 0 || chunkIndex >= state.TotalChunks) { return false; }

            if (state.ReceivedChunks[chunkIndex]) { return false; }

            if (chunkData == null || chunkData.Length == 0) { return false; }

            int offset = chunkIndex * state.ChunkSize;
            if (offset < 0 || offset >= state.Buffer.Length) { return false; }

            // Clamped to the space left in the buffer, so an oversized chunk cannot write past
            // TotalBytes.
            int bytesToCopy = Mathf.Min(chunkData.Length, state.Buffer.Length - offset);
            Buffer.BlockCopy(chunkData, 0, state.Buffer, offset, bytesToCopy);

            state.ReceivedChunks[chunkIndex] = true;
            state.ReceivedCount++;
            state.LastChunkTime = UnityEngine.Time.unscaledTime;

            if (state.ReceivedCount < state.TotalChunks) { return false; }

            // Removed before decoding, so the retry loop stops, and a failed decode is not
            // retried.
            _transfers.Remove(transferId);

            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the PNG's
            // dimensions.
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
            bool decoded = ImageConversion.LoadImage(texture, state.Buffer, false);
            
            if (!decoded)
            {
                Debug.LogError("[ChunkedSpriteTransfer] Failed to decode sprite PNG data.");
                return false;
            }

            sprite = Sprite.Create(texture, state.Rect, state.PivotNormalized, state.PixelsPerUnit);
            sprite.texture.filterMode = FilterMode.Bilinear;
            sprite.texture.mipMapBias = -16;
            sprite.texture.anisoLevel = 1;
            sprite.texture.wrapMode = TextureWrapMode.Clamp;
            OnTransferCompleted?.Invoke(transferId, state.RequesterId, sprite);
            return true;
        }

        /// <summary>
        /// Each cycle waits retryDelaySeconds, then exits if the transfer is gone or complete. It
        /// skips the cycle if a chunk arrived within the delay, and otherwise requests up to
        /// maxMissingChunksPerRequest indices. Once maxRetryAttempts requests have been sent, the
        /// state is evicted.
        /// </summary>
        private async UniTaskVoid RetryMissingChunksLoop(Guid transferId)
        {
            if (retryDelaySeconds <= 0f || maxRetryAttempts <= 0)
            {
                return;
            }

            int attempts = 0;
            while (attempts < maxRetryAttempts)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(retryDelaySeconds));

                if (!_transfers.TryGetValue(transferId, out TransferState state)) { return; }
                if (state.ReceivedCount >= state.TotalChunks) { return; }

                // Don't spam retries if chunks have not fully arrived yet.
                if (UnityEngine.Time.unscaledTime - state.LastChunkTime < retryDelaySeconds)
                {
                    continue;
                }

                int[] missingChunks = BuildMissingChunkList(state, maxMissingChunksPerRequest);
                // Does not count as an attempt.
                if (missingChunks.Length == 0) { continue; }

                attempts++;
                CmdRequestMissingChunks(transferId, missingChunks);
            }

            // If still incomplete and timed out, evict to keep memory usage bounded.
            if (_transfers.TryGetValue(transferId, out TransferState lastState) && _transfers.Remove(transferId))
            {
                Debug.LogWarning($"[ChunkedSpriteTransfer] Transfer {transferId} for requester {lastState.RequesterId} did not complete after retries.");
            }
        }

        /// <summary>
        /// Returns the lowest unreceived indices, up to maxCount. For example, with 100 chunks
        /// where 0 to 39 have arrived and maxCount is 32, it returns indices 40 to 71. An empty
        /// array means nothing is missing or the input is invalid.
        /// </summary>
        private static int[] BuildMissingChunkList(TransferState state, int maxCount)
        {
            if (state == null || state.ReceivedChunks == null || maxCount <= 0) { return Array.Empty<int>(); }

            List<int> missing = new(Mathf.Min(maxCount, state.TotalChunks));
            for (int i = 0; i < state.ReceivedChunks.Length && missing.Count < maxCount; i++)
            {
                if (!state.ReceivedChunks[i]) { missing.Add(i); }
            }

            return missing.Count == 0 ? Array.Empty<int>() : missing.ToArray();
        }

        /// <summary>
        /// Prunes first, then stores the bytes with expiry at now plus max(0.1,
        /// serverCacheSeconds): at time 5 with 10 seconds, the entry expires at 15. The same id
        /// overwrites the earlier entry.
        /// </summary>
        [Server]
        private void CacheServerTransfer(SpriteTransferInfo info, byte[] pngBytes)
        {
            CleanupServerCache();

            if (pngBytes == null || pngBytes.Length == 0)
            {
                return;
            }

            _serverTransferCache[info.TransferId] = new ServerTransferCache
            {
                PngBytes = pngBytes,
                ChunkSize = info.ChunkSize,
                TotalChunks = info.TotalChunks,
                ExpiresAt = UnityEngine.Time.unscaledTime + Mathf.Max(0.1f, serverCacheSeconds)
            };
        }

        /// <summary>
        /// Expired keys are collected first and removed afterwards, because a Dictionary cannot be
        /// changed while it is being enumerated. Null entries are treated as expired.
        /// </summary>
        [Server]
        private void CleanupServerCache()
        {
            if (_serverTransferCache.Count == 0) { return; }

            float now = UnityEngine.Time.unscaledTime;
            List<Guid> expired = new();

            foreach (KeyValuePair<Guid, ServerTransferCache> kvp in _serverTransferCache)
            {
                if (kvp.Value == null || kvp.Value.ExpiresAt <= now)
                {
                    expired.Add(kvp.Key);
                }
            }

            for (int i = 0; i < expired.Count; i++)
            {
                _serverTransferCache.Remove(expired[i]);
            }
        }

        /// <summary>
        /// Client-side state for one transfer. ReceivedCount equals the number of true entries in
        /// ReceivedChunks, since each index is counted only once.
        /// </summary>
        private sealed class TransferState
        {
            public byte[] Buffer;
            public bool[] ReceivedChunks;
            public Guid RequesterId;
            public int TotalChunks;
            public int ChunkSize;
            public int ReceivedCount;
            public Rect Rect;
            public Vector2 PivotNormalized;
            public float PixelsPerUnit;
            public float LastChunkTime;
        }

        /// <summary>
        /// Server-side PNG bytes plus the chunk layout the resend path needs to recompute offsets.
        /// </summary>
        private sealed class ServerTransferCache
        {
            public byte[] PngBytes;
            public int ChunkSize;
            public int TotalChunks;
            public float ExpiresAt;
        }
    }
}
