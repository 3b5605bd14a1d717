/*
 * Plays music for one ship from audio files under the content pack's Audio/Music folder and
 * cross-fades between two AudioSources. An album signal resolves a folder, shuffles its supported
 * files and loops them. A playlist signal resolves each entry of a semicolon-separated list, plays
 * the entries once, then reloads the active album. Each start cancels the previous token, so a
 * superseded loop stops at its next await. Clips load from file URIs through UnityWebRequest and
 * are kept in a ten-entry LRU cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Config;
using EditorAttributes;
using ExtensionMethods;
using deVoid.Utils;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.Networking;
using ZLinq;

namespace VALVATOR.Audio
{
    public class MusicController : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField, Range(0, 1)] private float volume = .4f;
        [SerializeField] private AudioSource audioSourceA;
        [SerializeField] private AudioSource audioSourceB;
        [SerializeField, ReadOnly] private List<string> songsInAlbum = new List<string>();

        /// <summary>
        /// This path is relative to ConfigManager.ContentPackPath, and its separators are
        /// normalized in place before each lookup.
        /// </summary>
        private string _resourcesSubdirectory = "Audio/Music/";
        /// <summary>
        /// Album playback resumes from this index, and PlayAlbum resets it to 0.
        /// </summary>
        private int _currentSongIndex;
        /// <summary>
        /// Belongs to the most recent playback run; cancelling it stops that run's loop, load, fade
        /// or delay.
        /// </summary>
        private CancellationTokenSource _playbackCts;
        private const float CrossFadeDuration = 1f;
        /// <summary>
        /// True when audioSourceA is the audible source; each completed cross-fade flips it.
        /// </summary>
        private bool _audioSourceAPlaying;
        /// <summary>
        /// Kept so that a finished playlist can return to this album.
        /// </summary>
        private string _activeAlbumName = string.Empty;
        private readonly AudioClipCache _audioClipCache = new(10);
        private static readonly List<string> SupportedExtensions = new()
        {
            ".mp3", ".ogg", ".wav"
        };

        private void Start()
        {
            Signals.Get<MusicAlbumChangedSignal>().AddListener(SetAlbum);
            Signals.Get<MusicPlaylistPlayedSignal>().AddListener(SetPlaylist);
        }

        private void OnDestroy()
        {
            Signals.Get<MusicAlbumChangedSignal>().RemoveListener(SetAlbum);
            Signals.Get<MusicPlaylistPlayedSignal>().RemoveListener(SetPlaylist);
            _playbackCts?.Cancel();
        }

        private void SetAlbum(int objectId, string albumPath)
        {
            if (assignedShip.Id != objectId) return;
            LoadNextAlbum(albumPath);
        }

        private void LoadNextAlbum(string relativePath)
        {
            // A null or empty album path leaves current playback untouched.
            if (string.IsNullOrEmpty(relativePath))
            {
                return;
            }

            (bool found, string fullPath) = TryFindAlbum(relativePath);
            if (!found)
            {
                Debug.LogError("[Music] Could not find album: " + relativePath);
                return;
            }

            _activeAlbumName = relativePath;
            songsInAlbum = GetMusicFromAlbum(fullPath);

            if (songsInAlbum.Count > 0)
                songsInAlbum.Shuffle();
            else
                Debug.LogError("[Music] No music found in album: " + relativePath);

            // This runs even for an empty album, which then only cancels the previous playback
            // loop.
            PlayAlbum();
        }

        private static List<string> GetMusicFromAlbum(string albumPath)
        {
            // Only the folder's top level is listed, and extension matching ignores case, so
            // ".MP3" counts.
            var listOfFilePaths = Directory.GetFiles(albumPath);
            return listOfFilePaths.AsValueEnumerable()
                .Where(f => SupportedExtensions.AsValueEnumerable()
                    .Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        private (bool found, string fullPath) TryFindAlbum(string relativePath)
        {
            _resourcesSubdirectory = _resourcesSubdirectory.NormalizePathSeparators();
            relativePath = relativePath.NormalizePathSeparators();

            string contentRoot = Path.GetFullPath(Path.Combine(ConfigManager.ContentPackPath, _resourcesSubdirectory));
            var pathCombine = Path.GetFullPath(Path.Combine(contentRoot, relativePath));

            // GetFullPath collapses segments such as "..", so this prefix check rejects albums
            // that resolve outside the music folder. The added trailing separator keeps a sibling
            // folder such as "Music2" from matching "Music", and it also rejects the music folder
            // itself.
            if (pathCombine.StartsWith(contentRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(pathCombine))
            {
                return (true, pathCombine);
            }

            Debug.LogError("[Music] Directory does not exist: " + pathCombine);
            return (false, pathCombine);
        }

        private void PlayAlbum()
        {
            // Cancelling first stops the previous PlaySongs loop before a new one starts using the
            // same two audio sources.
            _playbackCts?.Cancel();
            _playbackCts = new CancellationTokenSource();
            _currentSongIndex = 0;

            if (songsInAlbum.Count > 0)
                PlaySongs(songsInAlbum, loop: true, _playbackCts.Token).Forget();
        }

        private void SetPlaylist(int objectId, string playlistData)
        {
            if (assignedShip.Id != objectId)
                return;

            var validSongs = new List<string>();
            // Missing or invalid entries are dropped. An empty result still ends the current
            // playback loop and goes straight back to the album.
            foreach (string song in playlistData.Split(';'))
            {
                if (TryFindSong(song, out string fullPath))
                    validSongs.Add(fullPath);
            }

            _playbackCts?.Cancel();
            _playbackCts = new CancellationTokenSource();
            PlaySongs(validSongs, loop: false, _playbackCts.Token).Forget();
        }

        private async UniTaskVoid PlaySongs(List<string> songs, bool loop, CancellationToken token)
        {
            // Album playback starts at _currentSongIndex, while playlists always start at 0.
            int songIndex = loop ? _currentSongIndex : 0;

            try
            {
                while (!token.IsCancellationRequested && songs.Count > 0)
                {
                    string filePath = songs[songIndex];
                    bool playbackStarted = await CrossFadeToSong(filePath, token);
                    // A superseded run stops here rather than moving on to further songs.
                    if (token.IsCancellationRequested) break;

                    // A song that failed to load is skipped. When looping, a one-second pause
                    // comes first, so an album with no loadable files does not retry every frame.
                    if (!playbackStarted)
                    {
                        if (loop)
                            await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: token);

                        if (AdvanceSong(ref songIndex, songs.Count, loop))
                            continue;

                        break;
                    }

                    if (loop)
                        _currentSongIndex = songIndex;

                    AudioSource currentlyPlaying = _audioSourceAPlaying ? audioSourceA : audioSourceB;
                    // The delay starts after the one-second fade-in, so a 180 s clip waits 179 s,
                    // which is about when it reaches its end. Clips shorter than the fade give a
                    // zero delay.
                    await UniTask.Delay(
                        TimeSpan.FromSeconds(Mathf.Max(0f, currentlyPlaying.clip.length - CrossFadeDuration)),
                        cancellationToken: token);

                    if (!AdvanceSong(ref songIndex, songs.Count, loop))
                        break;
                }

                // When a playlist runs to its end without being superseded, the active album is
                // reloaded, reshuffled and restarted from its first song.
                if (!loop && !token.IsCancellationRequested)
                    SetAlbum(assignedShip.Id, _activeAlbumName);
            }
            catch (OperationCanceledException) { }
        }

        private async UniTask<bool> CrossFadeToSong(string filePath, CancellationToken token)
        {
            // On a cache miss the file path is turned into a file URI and fetched through
            // UnityWebRequest, with the audio type left unspecified.
            if (!_audioClipCache.TryGet(filePath, out AudioClip clip))
            {
                var uri = new Uri(filePath);
                string url = uri.AbsoluteUri;

                using UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.UNKNOWN);
                var op = www.SendWebRequest();

                // This polls once per frame, and a cancelled token makes the yield throw, which
                // ends both the load and the caller's loop.
                while (!op.isDone)
                    await UniTask.Yield(PlayerLoopTiming.Update, token);

                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[Music] Skipping playlist song that could not be loaded: " + filePath);
                    return false;
                }

                clip = DownloadHandlerAudioClip.GetContent(www);
                // The clip is cached so that replaying the song skips the load.
                _audioClipCache.Add(filePath, clip);
            }

            // The silent source takes the new clip while the audible one fades out.
            AudioSource fadeInSource = _audioSourceAPlaying ? audioSourceB : audioSourceA;
            AudioSource fadeOutSource = _audioSourceAPlaying ? audioSourceA : audioSourceB;

            fadeInSource.clip = clip;
            fadeInSource.volume = 0;
            fadeInSource.Play();

            float elapsed = 0f;
            float startFadeOut = fadeOutSource.volume;

            // The fade is a linear ramp driven by frame time. For example, with volume 0.4 at
            // elapsed 0.5, the new source is at 0.2 and the old one at half its starting volume.
            while (elapsed < CrossFadeDuration)
            {
                float t = elapsed / CrossFadeDuration;
                fadeInSource.volume = Mathf.Lerp(0, volume, t);
                fadeOutSource.volume = Mathf.Lerp(startFadeOut, 0, t);
                elapsed += Time.deltaTime;
                await UniTask.Yield(PlayerLoopTiming.Update, token);
            }

            // Final values are set explicitly because the loop exits before t reaches 1.
            fadeInSource.volume = volume;
            fadeOutSource.volume = 0;
            fadeOutSource.Stop();

            _audioSourceAPlaying = !_audioSourceAPlaying;
            return true;
        }

        /// <summary>
        /// Returns whether playback should go on. With 3 songs, index 2 becomes 3, which wraps to 0
        /// when looping or ends a playlist.
        /// </summary>
        private static bool AdvanceSong(ref int songIndex, int songCount, bool loop)
        {
            songIndex++;
            if (songIndex < songCount) return true;
            if (!loop) return false;

            songIndex = 0;
            return true;
        }

        private bool TryFindSong(string relativePath, out string fullPath)
        {
            // Early exits leave fullPath empty, but once resolved it keeps the resolved path even
            // when the result is false.
            fullPath = string.Empty;

            if (string.IsNullOrWhiteSpace(relativePath))
            {
                Debug.LogWarning("[Music] Skipping playlist song with an empty path.");
                return false;
            }

            _resourcesSubdirectory = _resourcesSubdirectory.NormalizePathSeparators();
            relativePath = relativePath.NormalizePathSeparators();

            // Path APIs can throw on malformed input; those exceptions fall through to the warning
            // and a false result.
            try
            {
                string contentRoot = Path.GetFullPath(Path.Combine(ConfigManager.ContentPackPath, _resourcesSubdirectory));
                fullPath = Path.GetFullPath(Path.Combine(contentRoot, relativePath));
                string allowedRoot = contentRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string extension = Path.GetExtension(fullPath);

                // Accepts only existing files of a supported type that resolve inside the music
                // folder, and rejects ';' (the playlist separator) and invalid path characters.
                if (fullPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase) &&
                    !relativePath.Contains(";") &&
                    relativePath.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
                    File.Exists(fullPath) &&
                    SupportedExtensions.AsValueEnumerable().Contains(extension, StringComparer.OrdinalIgnoreCase))
                    return true;
            }
            catch (ArgumentException)
            {
            }
            catch (NotSupportedException)
            {
            }
            catch (PathTooLongException)
            {
            }

            Debug.LogWarning("[Music] Skipping invalid or missing playlist song: " + relativePath);
            return false;
        }
    }
}
