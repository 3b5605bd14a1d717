/*
 * Resolves sprite requests by relative path to PNG files under a content-pack folder, delivering
 * each Sprite through a callback. Start launches a scan that fills spritePaths; requests made
 * before it ends wait in _deferredRequests and are replayed afterward, whether or not the scan
 * succeeded. Later requests are answered from spriteCache, join a load already in
 * _pendingRequests, or start a load that reads bytes on the thread pool, builds the texture on the
 * main thread, caches it and answers every waiting callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using Template.Scripts.Utilities;
using UnityEngine;
using ZLinq;

namespace VALVATOR.UI
{
    public class SpriteLoaderBase : MonoBehaviour
    {
        [SerializeField] private Sprite defaultSprite;

        [Space(10)] [SerializeField] private SerializedDictionary<string, string> spritePaths;
        /// <summary>
        /// Only decoded sprites are stored, so a missing or undecodable file is retried on each
        /// later request.
        /// </summary>
        [SerializeField] private SerializedDictionary<string, Sprite> spriteCache;

        [Header("Debug")] [SerializeField] private bool verboseDebugging;

        private readonly Dictionary<string, List<Action<Sprite>>> _pendingRequests = new();
        private readonly List<(string relativePath, Action<Sprite> callback)> _deferredRequests = new();

        private bool _pathsLoaded;

        protected virtual string ResourcesSubdirectory => "";
        protected virtual string ClassName => "SpriteLoaderBase";

        private void Start() => LoadSpritePaths().Forget();

        private async UniTaskVoid LoadSpritePaths()
        {
            var subdir = FileUtilities.NormalizePathSeparators(ResourcesSubdirectory);
            var baseFolder = Path.Combine(ConfigManager.ContentPackPath, subdir);

            try
            {
                // Read directory listing on a background thread — file system I/O must not block the main thread
                var pngFiles = await UniTask.RunOnThreadPool(() =>
                    Directory.GetFiles(baseFolder, "*.png", SearchOption.AllDirectories));

                foreach (var fullPath in pngFiles)
                {
                    var relativePath = Path.GetRelativePath(baseFolder, fullPath);
                    var key = Path.GetFullPath(fullPath);
                    // Add throws if a relative path is already a key, and the catch then stops the
                    // listing.
                    spritePaths.Add(relativePath, key);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[{ClassName}] Failed to load sprite paths from {baseFolder}. Exception: {ex.Message}");
            }
            finally
            {
                // Always unblock — deferred requests can now proceed
                _pathsLoaded = true;
                // The flag is set first so replayed requests skip the deferral branch and never
                // add to the list being enumerated here.
                FlushDeferredRequests();
            }
        }

        private void FlushDeferredRequests()
        {
            if (_deferredRequests.Count == 0) return;
            foreach (var (relativePath, callback) in _deferredRequests)
                OnSpriteRequested(relativePath, callback);
            _deferredRequests.Clear();
        }

        /// <summary>
        /// Empty paths get defaultSprite at once, even before the scan ends. A null callback is
        /// allowed and simply receives nothing.
        /// </summary>
        protected void OnSpriteRequested(string relativePath, Action<Sprite> callback)
        {
            if (string.IsNullOrEmpty(relativePath))
            {
                if (verboseDebugging) Debug.LogWarning($"[{ClassName}] Sprite path is empty");
                callback?.Invoke(defaultSprite);
                return;
            }

            if (!_pathsLoaded)
            {
                _deferredRequests.Add((relativePath, callback));
                return;
            }

            relativePath = FileUtilities.NormalizePathSeparators(relativePath);

            // Check cache
            if (spriteCache.TryGetValue(relativePath, out var cachedSprite))
            {
                callback?.Invoke(cachedSprite);
                return;
            }

            // If already being loaded, queue the callback rather than starting a second load
            if (_pendingRequests.TryGetValue(relativePath, out var waitingCallbacks))
            {
                waitingCallbacks.Add(callback);
                return;
            }

            // Seeding the list before the load starts lets requests made during its file read join
            // it instead of loading the file twice.
            _pendingRequests[relativePath] = new List<Action<Sprite>> { callback };
            OnSpriteRequestedAsync(relativePath).Forget();
        }

        private async UniTaskVoid OnSpriteRequestedAsync(string relativePath)
        {
            // Stays defaultSprite when the path is unindexed, the file is gone or decoding fails;
            // only the not-found case logs a warning.
            var sprite = defaultSprite;

            if (spritePaths.TryGetValue(relativePath, out var path) && File.Exists(path))
            {
                // Read file bytes off the main thread
                var fileBytes = await UniTask.RunOnThreadPool(() => File.ReadAllBytes(path));

                // Texture2D.LoadImage must be called on the main thread, but reading the file does not
                var texture = new Texture2D(2, 2);
                // LoadImage resizes the 2x2 placeholder to the image's own size; when it returns
                // false the default sprite goes out.
                if (texture.LoadImage(fileBytes))
                {
                    texture.filterMode = FilterMode.Bilinear;
                    texture.mipMapBias = -16;
                    texture.anisoLevel = 1;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.Apply();
                    sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                    spriteCache.Add(relativePath, sprite);
                }
            }
            else
            {
                Debug.LogWarning($"[{ClassName}] Sprite not found for {relativePath}");
            }

            // Resolve all queued callbacks for this path
            if (_pendingRequests.TryGetValue(relativePath, out var callbacks))
            {
                // Removing the entry after the callbacks means a later request hits the cache or,
                // after a failure, starts a fresh load.
                foreach (var cb in callbacks.AsValueEnumerable().Where(cb => cb != null))
                    cb.Invoke(sprite);
                _pendingRequests.Remove(relativePath);
            }
        }
    }
}
