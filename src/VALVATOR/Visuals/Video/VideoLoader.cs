/*
 * Loads the video list from the content pack's config file and answers path-to-id requests. Start
 * begins the asynchronous load. Until it finishes, requests are queued by path. The finally block
 * then marks loading done, answers the queued requests and raises OnVideosLoaded. This happens
 * even when the file is missing or fails to parse, so waiting callers get null instead of hanging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Visuals.Video
{
    public class VideoLoader : MonoBehaviour
    {
        /// <summary>
        /// Video paths in the config are relative to this folder under the content pack, and
        /// GetFullPath joins them.
        /// </summary>
        public const string VideosSubdirectory = "Videos";
        public const string ConfigFileName = "Videos.json";

        /// <summary>
        /// The inspector's list stays in use until a successful load replaces it.
        /// </summary>
        [SerializeField] private List<Video> videos = new List<Video>();
        public List<Video> Videos => videos;

        public event Action<List<Video>> OnVideosLoaded;

        /// <summary>
        /// Callbacks waiting for the load, grouped by the path exactly as requested.
        /// </summary>
        private readonly Dictionary<string, List<Action<string>>> _pendingIdRequestsByPath = new();
        private bool _videosLoaded;

        private void OnEnable()
        {
            Signals.Get<RequestVideoIdFromPathSignal>().AddListener(OnVideoIdRequestedFromPath);
        }

        private void OnDisable()
        {
            Signals.Get<RequestVideoIdFromPathSignal>().RemoveListener(OnVideoIdRequestedFromPath);
        }

        private void Start()
        {
            LoadVideoConfig().Forget();
        }

        /// <summary>
        /// The id must match exactly, including case, and the first video with that id wins. Loaded
        /// ids are trimmed, so a requested id with surrounding spaces finds nothing.
        /// </summary>
        public Video GetVideoForId(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            Video video = videos.FirstOrDefault(v => v.id == id);
            if (video == null)
                Debug.LogWarning($"[VideoLoader] Video with ID '{id}' not found.");

            return video;
        }

        public static string GetFullPath(Video video)
        {
            return FileUtilities.NormalizePathSeparators(Path.Combine(ConfigManager.ContentPackPath, VideosSubdirectory, video.path));
        }

        /// <summary>
        /// Subscribed only while enabled. Before loading finishes, the callback is deferred rather
        /// than answered.
        /// </summary>
        private void OnVideoIdRequestedFromPath(string relativePath, Action<string> callback)
        {
            if (!_videosLoaded)
            {
                // Queue the request until the video config is loaded
                if (_pendingIdRequestsByPath.TryGetValue(relativePath, out var list))
                    list.Add(callback);
                else
                    _pendingIdRequestsByPath[relativePath] = new List<Action<string>> { callback };
                return;
            }

            ResolveVideoIdFromPath(relativePath, callback);
        }

        /// <summary>
        /// Both paths pass through NormalizeWindowsToUnix and are compared ignoring case. The first
        /// match gives its id, and no match gives null.
        /// </summary>
        private void ResolveVideoIdFromPath(string relativePath, Action<string> callback)
        {
            Video video = videos.FirstOrDefault(v =>
                string.Equals(FileUtilities.NormalizeWindowsToUnix(v.path), FileUtilities.NormalizeWindowsToUnix(relativePath), StringComparison.OrdinalIgnoreCase));
            if (video != null)
            {
                callback?.Invoke(video.id);
            }
            else
            {
                Debug.LogWarning($"[VideoLoader] No video found for path: {relativePath}");
                callback?.Invoke(null);
            }
        }

        private async UniTaskVoid LoadVideoConfig()
        {
            try
            {
                string configPath = Path.Combine(ConfigManager.ContentPackPath, VideosSubdirectory, ConfigFileName);
                if (!File.Exists(configPath))
                {
                    Debug.LogWarning($"[VideoLoader] No video config found at {configPath}.");
                    return;
                }

                // The read callback fills this; it stays null if the read or the parse fails.
                Video[] loadedVideos = null;
                await FileUtilities.TryReadFromFileAsync(
                    configPath,
                    content =>
                    {
                        if (!JsonHelper.TryDeserializeObject(content, out loadedVideos))
                            Debug.LogError($"[VideoLoader] Failed to parse video config: {content}");
                    });

                // Returning here still runs the finally block, so waiters are answered against the
                // current list.
                if (loadedVideos == null)
                    return;

                // Entries that are null or have no id are dropped, and the list is replaced only
                // after a parse succeeds.
                videos = loadedVideos.Where(v => v != null && !string.IsNullOrEmpty(v.id)).ToList();
                foreach (Video video in videos)
                    video.id = video.id.Trim();

                Debug.Log($"[VideoLoader] Loaded {videos.Count} videos.");
            }
            catch (Exception ex)
            {
                Debug.LogError($"[VideoLoader] Failed to load videos. Exception: {ex.Message}");
            }
            finally
            {
                // Setting the flag before flushing makes new requests resolve at once instead of
                // joining a queue that is being emptied.
                _videosLoaded = true;
                FlushPendingRequests();
                OnVideosLoaded?.Invoke(videos);
            }
        }

        /// <summary>
        /// Answers every queued callback for each path, then empties the queue.
        /// </summary>
        private void FlushPendingRequests()
        {
            foreach (var (path, callbacks) in _pendingIdRequestsByPath)
            {
                foreach (var callback in callbacks)
                    ResolveVideoIdFromPath(path, callback);
            }
            _pendingIdRequestsByPath.Clear();
        }
    }
}
