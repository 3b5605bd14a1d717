/*
 * Serializable JSON payloads for music cues: one names an album folder, the other lists playlist
 * song paths.
 */
using System;

namespace VALVATOR.Audio
{
    [Serializable]
    public class SetMusicAlbumCue
    {
        public string Album = "";
    }

    [Serializable]
    public class SetMusicPlaylistCue
    {
        public string[] Playlist = Array.Empty<string>();
    }
}
