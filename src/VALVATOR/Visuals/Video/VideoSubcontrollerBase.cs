/*
 * Base for components that turn networked play and stop broadcasts into local VideoPlayer playback
 * for one ship. While enabled it listens for VideoPlayedSignal and VideoStoppedSignal, ignores
 * other ships' ids, looks the video up through videoLoader and plays it only if the subclass
 * accepts its display mode. Playback is prepared asynchronously; the prepare, finish and error
 * callbacks are attached for each play and detached by StopVideo. Each start and stop is reported
 * through the subclass's RecordVideoPlayingSignal so the networked state learns what this display
 * shows, and subclasses attach their own output through ShowPanel, HidePanels and
 * ClearVideoOutput.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.Video;

namespace VALVATOR.Visuals.Video
{
    public class VideoSubcontrollerBase : MonoBehaviour
    {
        [SerializeField] protected AssignedShip assignedShip;
        [SerializeField]
        private VideoPlayer videoPlayer;
        [SerializeField] private VideoLoader videoLoader;

        private VideoPlaybackMode _currentPlaybackMode;
        
        /// <summary>
        /// Subclasses supply the command signal used to report what they play, and the display
        /// modes they handle; the base accepts none.
        /// </summary>
        protected virtual ASignal<int, string> RecordVideoPlayingSignal => null;

        protected virtual bool PlaysDisplayMode(VideoDisplayMode displayMode) => false;

        private void OnEnable()
        {
            Signals.Get<VideoPlayedSignal>().AddListener(OnVideoPlayed);
            Signals.Get<VideoStoppedSignal>().AddListener(OnVideoStopped);
        }

        private void OnDisable()
        {
            Signals.Get<VideoPlayedSignal>().RemoveListener(OnVideoPlayed);
            Signals.Get<VideoStoppedSignal>().RemoveListener(OnVideoStopped);
            // Disabling tears playback down and reports an empty id, so a disabled display is not
            // left recorded as playing.
            StopVideo();
        }

        private void OnVideoPlayed(int targetObjectId, string videoId)
        {
            if (assignedShip.Id != targetObjectId)
                return;

            Video video = videoLoader.GetVideoForId(videoId);
            // Unknown ids and videos meant for another kind of display are ignored here, so each
            // subcontroller plays only its own modes.
            if (video == null || !PlaysDisplayMode(video.display))
                return;

            PlayVideo(VideoLoader.GetFullPath(video), video);
        }

        private void OnVideoStopped(int targetObjectId)
        {
            if (assignedShip.Id != targetObjectId)
                return;

            StopVideo();
        }

        private void OnDestroy()
        {
            StopVideo();
        }

        internal virtual void PlayVideo(string fullPath, Video video)
        {
            // Stopping first clears the previous video's handlers and output; it also reports an
            // empty id, and the new id is reported further down.
            StopVideo();

            if (videoPlayer == null)
                return;

            videoPlayer.url = fullPath;
            // Only Loop repeats inside the player itself; the other modes are handled in
            // OnVideoFinished.
            videoPlayer.isLooping = (video.playback == VideoPlaybackMode.Loop);

            _currentPlaybackMode = video.playback;

            videoPlayer.prepareCompleted += OnVideoPrepared;
            videoPlayer.loopPointReached += OnVideoFinished;
            videoPlayer.errorReceived += OnVideoError;

            // Prepare returns at once and playback starts later in OnVideoPrepared, so the id
            // below is recorded before any frame is shown.
            videoPlayer.Prepare();
            
            RecordVideoPlaying(video.id);
        }

        internal void StopVideo()
        {
            UnsubscribeVideoPlayerEvents();

            if (videoPlayer != null)
            {
                videoPlayer.Stop();
                videoPlayer.clip = null;
                videoPlayer.url = string.Empty;
            }

            ClearVideoOutput();

            HidePanels();

            RecordVideoPlaying(string.Empty);
        }

        protected virtual void OnVideoPrepared(VideoPlayer vp)
        {
            // The panel is shown just before Play; subclass overrides bind the prepared texture
            // before calling this.
            ShowPanel();
            vp.prepareCompleted -= OnVideoPrepared;
            vp.Play();
        }

        private void OnVideoFinished(VideoPlayer vp)
        {
            // The handler removes itself, so in Loop mode it runs only at the end of the first
            // pass.
            vp.loopPointReached -= OnVideoFinished;
            switch (_currentPlaybackMode)
            {
                case VideoPlaybackMode.OnceThenClose:
                    StopVideo();
                    break;
                case VideoPlaybackMode.OnceThenHold:
                    // Video ends, we do nothing.
                    break;
                case VideoPlaybackMode.Loop:
                    // Video loops, we do nothing.
                    break;
                default:
                    Debug.LogError($"[Video] Unknown playback mode: {_currentPlaybackMode}");
                    break;
            }
        }

        protected virtual void ShowPanel()
        {
        }

        protected virtual void HidePanels()
        {
        }

        protected virtual void ClearVideoOutput()
        {
        }

        private void RecordVideoPlaying(string playingVideoId)
        {
            RecordVideoPlayingSignal.Dispatch(assignedShip.Id, playingVideoId);
        }

        private void UnsubscribeVideoPlayerEvents()
        {
            if (videoPlayer == null)
                return;
            
            // Removing a handler that was never added has no effect, so this can run whether or
            // not a video was started.
            videoPlayer.prepareCompleted -= OnVideoPrepared;
            videoPlayer.loopPointReached -= OnVideoFinished;
            videoPlayer.errorReceived -= OnVideoError;
        }
        
        private void OnVideoError(VideoPlayer vp, string message)
        {
            // Any player error ends playback, hides the panels and reports an empty id.
            Debug.LogError("[Video] Error preparing video: " + message);
            StopVideo();
        }
    }
}
