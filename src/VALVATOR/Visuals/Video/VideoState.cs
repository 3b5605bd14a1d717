/*
 * Keeps the networked record of which video is playing on one spawned object and relays play and
 * stop requests from any client to every client. Global signals feed the Cmd methods, and each of
 * them ignores calls whose target id is not spawnedObject.Id. The server then broadcasts through
 * the ClientRpc methods, and the display subcontrollers answer the signals those raise. The
 * subcontrollers report what they actually show through the two Record commands, and
 * UpdatePlayingVideoId folds those reports into the synced playingVideoId, whose hook
 * re-dispatches it locally. Save requests read that id, and load requests on the server replay or
 * stop it.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using deVoid.Utils;
using JetBrains.Annotations;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Visuals.Video
{
    public partial class VideoState : NetworkBehaviour
    {
        [SerializeField] private IdentifiableObject spawnedObject;
        
        /// <summary>
        /// Synced from server to clients; when both display kinds report a video, the world-space
        /// id wins, as UpdatePlayingVideoId shows.
        /// </summary>
        [SyncVar(hook = nameof(PlayingVideoIdChangedHook))]
        [SerializeField]
        private string playingVideoId = string.Empty;
        /// <summary>
        /// Last id reported by each kind of subcontroller; an empty string means that kind is
        /// showing nothing.
        /// </summary>
        [SerializeField] private string playingWorldSpaceVideoId;
        [SerializeField] private string playingFullscreenVideoId;

        private void Awake()
        {
            // Every VideoState in the scene listens to the same global signals, so each handler
            // below must filter by object id.
            Signals.Get<PlayVideoCommandSignal>().AddListener(CmdPlayVideo);
            Signals.Get<StopVideoCommandSignal>().AddListener(CmdStopVideo);
            Signals.Get<RecordWorldSpaceVideoPlayingCommandSignal>().AddListener(CmdRecordWorldSpaceVideoPlaying);
            Signals.Get<RecordFullscreenVideoPlayingCommandSignal>().AddListener(CmdRecordFullscreenVideoPlaying);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveVideoDataSignal>().AddListener(OnSaveVideoDataRequested);
            Signals.Get<RequestLoadVideoDataSignal>().AddListener(OnLoadVideoDataRequested);
        }

        private void OnDestroy()
        {
            Signals.Get<PlayVideoCommandSignal>().RemoveListener(CmdPlayVideo);
            Signals.Get<StopVideoCommandSignal>().RemoveListener(CmdStopVideo);
            Signals.Get<RecordWorldSpaceVideoPlayingCommandSignal>().RemoveListener(CmdRecordWorldSpaceVideoPlaying);
            Signals.Get<RecordFullscreenVideoPlayingCommandSignal>().RemoveListener(CmdRecordFullscreenVideoPlaying);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveVideoDataSignal>().RemoveListener(OnSaveVideoDataRequested);
            Signals.Get<RequestLoadVideoDataSignal>().RemoveListener(OnLoadVideoDataRequested);
        }

        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            // Passing the current value as both old and new re-sends the current id through
            // PlayingVideoIdChangedSignal even though nothing changed.
            PlayingVideoIdChangedHook(playingVideoId, playingVideoId);
        }

        /// <summary>
        /// requiresAuthority = false lets any client send this; the data string is expected to be
        /// JSON for a PlayVideoCue.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdPlayVideo(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject(data, out PlayVideoCue cue))
            {
                // A cue that parses but has no id is dropped without logging anything.
                if (!string.IsNullOrEmpty(cue.id))
                    ClientRpcPlayVideo(cue.id);
            }
            else
            {
                Debug.LogError($"[VideoState] Failed to parse video cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdStopVideo(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            ClientRpcStopVideo();
        }

        /// <summary>
        /// Runs on every client; only subcontrollers whose assignedShip id matches and whose
        /// display mode fits the video act on it.
        /// </summary>
        [ClientRpc]
        private void ClientRpcPlayVideo(string id)
        {
            Signals.Get<VideoPlayedSignal>().Dispatch(spawnedObject.Id, id);
        }

        [ClientRpc]
        private void ClientRpcStopVideo()
        {
            Signals.Get<VideoStoppedSignal>().Dispatch(spawnedObject.Id);
        }

        /// <summary>
        /// Receives the id a world-space subcontroller just started, or an empty string when it
        /// stopped.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRecordWorldSpaceVideoPlaying(int targetObjectId, string value)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            playingWorldSpaceVideoId = value;
            
            UpdatePlayingVideoId();
        }

        [Command(requiresAuthority = false)]
        private void CmdRecordFullscreenVideoPlaying(int targetObjectId, string value)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            playingFullscreenVideoId = value;
            
            UpdatePlayingVideoId();
        }

        [Server]
        private void UpdatePlayingVideoId()
        {
            // Example: world-space "a" with fullscreen "b" gives "a"; empty world-space with
            // fullscreen "b" gives "b"; both empty gives an empty string.
            if (string.IsNullOrEmpty(playingWorldSpaceVideoId) && string.IsNullOrEmpty(playingFullscreenVideoId))
            {
                playingVideoId = string.Empty;
                return;
            }
            
            if (string.IsNullOrEmpty(playingWorldSpaceVideoId))
            {
                playingVideoId = playingFullscreenVideoId;
                return;
            }

            playingVideoId = playingWorldSpaceVideoId;
        }

        /// <summary>
        /// The old value is ignored; listeners get only the object id and the new id, which may be
        /// empty.
        /// </summary>
        private void PlayingVideoIdChangedHook(string oldValue, string newValue)
        {
            Signals.Get<PlayingVideoIdChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void OnSaveVideoDataRequested([NotNull] System.Action<VideoSaveData> callback)
        {
            // Only the combined playingVideoId is saved, not the per-display ids, so a load
            // replays through the normal play path.
            VideoSaveData saveData = new VideoSaveData
            {
                playingVideoId = playingVideoId,
            };
            
            callback(saveData);
        }
        
        private void OnLoadVideoDataRequested(VideoSaveData data, LoadSnapshotOptions options)
        {
            // Only the server broadcasts, and only when the load options include video.
            if (!isServer || !options.video)
                return;
            
            // A saved id replays on all clients; an empty saved id sends a stop only if something
            // is currently recorded as playing, otherwise nothing is sent.
            if (!string.IsNullOrEmpty(data.playingVideoId))
            {
                ClientRpcPlayVideo(data.playingVideoId);
            }
            else if (!string.IsNullOrEmpty(playingVideoId))
            {
                ClientRpcStopVideo();
            }
        }
        
        /// <summary>
        /// Shape of the JSON payload that CmdPlayVideo parses.
        /// </summary>
        [System.Serializable]
        public class PlayVideoCue
        {
            public string id;
        }
    }
}
