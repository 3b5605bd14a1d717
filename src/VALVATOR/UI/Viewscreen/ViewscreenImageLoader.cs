/*
 * Loads viewscreen images from the content pack when a request signal arrives and returns each as
 * a sprite through a callback. A fallback sprite is sent instead when the path is invalid or the
 * load fails. Requests are counted per path, and releases lower the count. Sprites are cached by
 * path, with case ignored. A path seen for the first time starts one async load, and later
 * requests for it wait in a pending list until that load ends. After each load and each release,
 * the cache is trimmed by evicting the least recently used entries that nothing holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using Template.Scripts.Utilities;
using deVoid.Utils;
using UnityEngine;
using ZLinq;

namespace VALVATOR.UI.Viewscreen
{
    public class ViewscreenImageLoader : MonoBehaviour
    {
        [SerializeField]
        private Sprite fallbackSprite;
        /// <summary>
        /// Soft cap on cached images, treated as at least 1. Entries still held are never evicted,
        /// so the cache can grow past it.
        /// </summary>
        [SerializeField]
        private int maxCachedImages = 6;

        public const string ResourcesSubdirectory = "Images/Viewscreen/";
        private static List<string> SupportedExtensions { get; } = new(){".png", ".jpg"};

        /// <summary>
        /// Owns a sprite and its texture, which DisposeEntry destroys together. RefCount mirrors
        /// _usageCountByPath for this path.
        /// </summary>
        private sealed class CachedImage
        {
            public Sprite Sprite;
            public Texture2D Texture;
            public int RefCount;
            public float LastUsedTime;
        }

        private readonly Dictionary<string, CachedImage> _cache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept apart from the cache so requests made while a load is pending are counted too. The
        /// load copies the count into its new entry.
        /// </summary>
        private readonly Dictionary<string, int> _usageCountByPath = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A key here means a load is running for that path. Later requests join its list instead
        /// of starting a second load.
        /// </summary>
        private readonly Dictionary<string, List<Action<Sprite>>> _pendingRequests = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Listeners exist only while enabled, so a request sent while the component is disabled
        /// gets no callback.
        /// </summary>
        private void OnEnable()
        {
            Signals.Get<RequestViewscreenImageSignal>().AddListener(OnImageRequested);
            Signals.Get<ReleaseViewscreenImageSignal>().AddListener(OnImageReleased);
        }

        private void OnDisable()
        {
            Signals.Get<RequestViewscreenImageSignal>().RemoveListener(OnImageRequested);
            Signals.Get<ReleaseViewscreenImageSignal>().RemoveListener(OnImageReleased);
        }

        private void OnDestroy()
        {
            ClearCache();
        }

        private void OnImageRequested(string relativePath, Action<Sprite> callback)
        {
            // A rejected path is never counted, so its later release finds no count and changes
            // nothing.
            if (!TryNormalizeAndValidatePath(relativePath, out var normalizedPath, out var fullPath))
            {
                callback?.Invoke(fallbackSprite);
                return;
            }

            // A missing key leaves refCount at 0, so the first request stores 1.
            _usageCountByPath.TryGetValue(normalizedPath, out var refCount);
            _usageCountByPath[normalizedPath] = refCount + 1;

            if (_cache.TryGetValue(normalizedPath, out var cached))
            {
                cached.RefCount = _usageCountByPath[normalizedPath];
                cached.LastUsedTime = Time.realtimeSinceStartup;
                // The null check uses Unity's destroyed-object test, so a sprite destroyed
                // elsewhere falls back.
                callback?.Invoke(cached.Sprite != null ? cached.Sprite : fallbackSprite);
                return;
            }

            if (_pendingRequests.TryGetValue(normalizedPath, out var listeners))
            {
                listeners.Add(callback);
                return;
            }

            _pendingRequests[normalizedPath] = new List<Action<Sprite>> { callback };
            // The load is started fire-and-forget; its errors are caught inside LoadImageAsync.
            LoadImageAsync(normalizedPath, fullPath).Forget();
        }

        private void OnImageReleased(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return;
            }

            // Releases are normalized but not validated. Example: "\\Ships\\a.png" becomes
            // "Ships/a.png", and with case ignored it matches "ships/A.PNG".
            var normalizedPath = NormalizeRelativePath(relativePath);
            if (_usageCountByPath.TryGetValue(normalizedPath, out var refCount))
            {
                // At zero the key is removed rather than stored as 0.
                refCount = Mathf.Max(refCount - 1, 0);
                if (refCount == 0)
                {
                    _usageCountByPath.Remove(normalizedPath);
                }
                else
                {
                    _usageCountByPath[normalizedPath] = refCount;
                }
            }

            if (_cache.TryGetValue(normalizedPath, out var cached))
            {
                cached.RefCount = _usageCountByPath.TryGetValue(normalizedPath, out var count) ? count : 0;
                cached.LastUsedTime = Time.realtimeSinceStartup;
            }

            // A release can leave an entry unheld, which makes it eligible for eviction.
            EvictUnusedEntriesIfNeeded();
        }

        private async UniTaskVoid LoadImageAsync(string normalizedPath, string fullPath)
        {
            Sprite createdSprite = null;
            Texture2D createdTexture = null;

            try
            {
                // The file is checked again because it may have gone after validation.
                if (File.Exists(fullPath))
                {
                    var fileBytes = await UniTask.RunOnThreadPool(() => File.ReadAllBytes(fullPath));
                    // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image.
                    createdTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // A texture that fails to decode is destroyed here, so nothing is cached for
                    // it.
                    if (createdTexture.LoadImage(fileBytes))
                    {
                        createdTexture.filterMode = FilterMode.Bilinear;
                        createdTexture.wrapMode = TextureWrapMode.Clamp;
                        createdTexture.Apply();
                        createdSprite = Sprite.Create(
                            createdTexture,
                            new Rect(0, 0, createdTexture.width, createdTexture.height),
                            new Vector2(0.5f, 0.5f));
                    }
                    else
                    {
                        Destroy(createdTexture);
                        createdTexture = null;
                    }
                }
                else
                {
                    Debug.LogWarning($"[ViewscreenImageLoader] Image file not found at path: {fullPath}");
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[ViewscreenImageLoader] Error loading image '{normalizedPath}': {e.Message}");
                if (createdTexture != null)
                {
                    Destroy(createdTexture);
                    createdTexture = null;
                }
            }

            // Only successes are cached, so a failed path is loaded again on its next request. If
            // every requester released during the load, the count is 0 and the entry can be
            // evicted at once.
            if (createdSprite != null)
            {
                _cache[normalizedPath] = new CachedImage
                {
                    Sprite = createdSprite,
                    Texture = createdTexture,
                    RefCount = _usageCountByPath.GetValueOrDefault(normalizedPath, 0),
                    LastUsedTime = Time.realtimeSinceStartup
                };
            }
            else
            {
                Debug.LogWarning($"[ViewscreenImageLoader] Failed to load image at relative path: {normalizedPath}");
            }

            if (_pendingRequests.TryGetValue(normalizedPath, out var callbacks))
            {
                // Waiting callers all get the same sprite, or the fallback on failure; null
                // callbacks are skipped.
                var spriteToSend = createdSprite != null ? createdSprite : fallbackSprite;
                foreach (var cb in callbacks.Where(cb => cb != null))
                {
                    cb(spriteToSend);
                }

                _pendingRequests.Remove(normalizedPath);
            }

            // A new entry may push the cache past its cap.
            EvictUnusedEntriesIfNeeded();
        }

        private static bool TryNormalizeAndValidatePath(string relativePath, out string normalizedPath, out string fullPath)
        {
            normalizedPath = null;
            fullPath = null;

            // Checks go in order: blank, invalid relative path, unsupported extension, then a
            // missing file. Each failure logs and returns false.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                Debug.LogWarning("[ViewscreenImageLoader] Requested an empty image path.");
                return false;
            }

            normalizedPath = NormalizeRelativePath(relativePath);
            if (!FileUtilities.IsValidRelativePath(normalizedPath))
            {
                Debug.LogWarning($"[ViewscreenImageLoader] Invalid relative image path: {relativePath}");
                return false;
            }

            var extension = Path.GetExtension(normalizedPath);
            // Example: "map.PNG" gives ".PNG", which matches ".png" with case ignored.
            if (!SupportedExtensions.AsValueEnumerable().Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                Debug.LogWarning($"[ViewscreenImageLoader] Unsupported extension '{extension}' for image: {normalizedPath}");
                return false;
            }

            // Full path is ContentPackPath + ResourcesSubdirectory + the normalized path, with
            // separators normalized.
            fullPath = FileUtilities.NormalizePathSeparators(Path.Combine(ConfigManager.ContentPackPath,
                FileUtilities.NormalizePathSeparators(ResourcesSubdirectory),
                FileUtilities.NormalizePathSeparators(normalizedPath)));

            if (!File.Exists(fullPath))
            {
                Debug.LogWarning($"[ViewscreenImageLoader] Image does not exist at path: {fullPath}");
                return false;
            }

            return true;
        }

        private static string NormalizeRelativePath(string relativePath)
        {
            relativePath = relativePath.Trim().Replace("\\", "/");

            // Only one leading slash is removed.
            if (relativePath.StartsWith("/"))
                relativePath = relativePath[1..];
            return relativePath;
        }

        private void EvictUnusedEntriesIfNeeded()
        {
            var maxImages = Mathf.Max(1, maxCachedImages);
            // Each pass evicts the unheld entry with the smallest LastUsedTime. Example: cap 6, 8
            // entries, only one unheld; that one is evicted, and the loop then stops with 7
            // entries left.
            while (_cache.Count > maxImages)
            {
                string evictionCandidate = null;
                var oldestTime = float.MaxValue;

                foreach (var kvp in _cache)
                {
                    var entry = kvp.Value;
                    if (entry.RefCount > 0)
                    {
                        continue;
                    }

                    if (entry.LastUsedTime < oldestTime)
                    {
                        oldestTime = entry.LastUsedTime;
                        evictionCandidate = kvp.Key;
                    }
                }

                if (evictionCandidate == null)
                {
                    break;
                }

                DisposeEntry(evictionCandidate);
            }
        }

        private void DisposeEntry(string path)
        {
            if (!_cache.TryGetValue(path, out var entry))
            {
                return;
            }

            // Both objects are destroyed before the key is removed, so no entry outlives its
            // sprite or texture.
            if (entry.Sprite != null)
            {
                Destroy(entry.Sprite);
            }

            if (entry.Texture != null)
            {
                Destroy(entry.Texture);
            }

            _cache.Remove(path);
        }

        private void ClearCache()
        {
            // The keys are copied first because DisposeEntry removes entries from the dictionary
            // being looped over.
            foreach (var path in _cache.Keys.ToArray())
            {
                DisposeEntry(path);
            }

            _usageCountByPath.Clear();
            _pendingRequests.Clear();
        }
    }
}
