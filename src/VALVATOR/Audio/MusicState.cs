/*
 * Keeps a ship's current album as a Mirror-synced value and relays music cues to clients. Local
 * command signals call server commands that parse JSON cues. An album cue updates the synced
 * album, whose hook dispatches the album-changed signal on each client, while a playlist cue is
 * joined with ';' and sent to every client by RPC. Save requests report the album, and load
 * requests restore it on the server when the load options include music.
 */
using Mirror;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Audio
{
    public partial class MusicState : NetworkBehaviour
    {
        [SerializeField] private IdentifiableObject spawnedObject;

        /// <summary>
        /// This value syncs from server to clients, and its hook dispatches MusicAlbumChangedSignal
        /// with this object's id.
        /// </summary>
        [Space(10f)] [SyncVar(hook = nameof(AlbumChangedHook))] [SerializeField]
        private string album = "";

        private void Awake()
        {
            Signals.Get<SetMusicAlbumCommandSignal>().AddListener(CmdSetMusicAlbum);
            Signals.Get<SetMusicPlaylistCommandSignal>().AddListener(CmdSetMusicPlaylist);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveMusicDataSignal>().AddListener(OnSaveMusicDataRequested);
            Signals.Get<RequestLoadMusicDataSignal>().AddListener(OnLoadMusicDataRequested);
        }

        private void OnDestroy()
        {
            Signals.Get<SetMusicAlbumCommandSignal>().RemoveListener(CmdSetMusicAlbum);
            Signals.Get<SetMusicPlaylistCommandSignal>().RemoveListener(CmdSetMusicPlaylist);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveMusicDataSignal>().RemoveListener(OnSaveMusicDataRequested);
            Signals.Get<RequestLoadMusicDataSignal>().RemoveListener(OnLoadMusicDataRequested);
        }

        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            // Calling the hook directly dispatches the current album again even though the value
            // has not changed.
            AlbumChangedHook(album, album);
        }

        /// <summary>
        /// Any client may call this without authority, and every instance hears the signal, so the
        /// id check picks out the addressed object.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetMusicAlbum(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (JsonHelper.TryDeserializeObject<SetMusicAlbumCue>(data, out var cue))
            {
                // An empty album is ignored, so the current album stays.
                if (!string.IsNullOrEmpty(cue.Album))
                    Networkalbum = cue.Album;
            }
            else
            {
                Debug.LogError("[MusicState] Failed to parse Set Music Album cue: " + data);
            }
        }

        private void AlbumChangedHook(string oldValue, string newValue)
        {
            Signals.Get<MusicAlbumChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetMusicPlaylist(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;

            if (!JsonHelper.TryDeserializeObject<SetMusicPlaylistCue>(data, out var cue))
            {
                Debug.LogError("[MusicState] Failed to parse Set Music Playlist cue: " + data);
                return;
            }

            // A null playlist becomes an empty string, which clients split into one empty entry
            // and skip.
            string playlist = string.Join(";", cue?.Playlist ?? System.Array.Empty<string>());
            ClientRpcPlayMusicPlaylist(playlist);
        }

        [ClientRpc]
        private void ClientRpcPlayMusicPlaylist(string playlist)
        {
            Signals.Get<MusicPlaylistPlayedSignal>().Dispatch(spawnedObject.Id, playlist);
        }

        private void OnSaveMusicDataRequested(System.Action<MusicSaveData> callback)
        {
            MusicSaveData musicSaveData = new MusicSaveData()
            {
                album = album
            };

            callback.Invoke(musicSaveData);
        }

        private void OnLoadMusicDataRequested(MusicSaveData data, LoadSnapshotOptions options)
        {
            // Only the server writes the synced value; clients receive it through syncing.
            if (!isServer) return;
            if (!options.music) return;
            Networkalbum = data.album;
        }
    }
}
