/*
 * Stores the id of the playing video as a single string.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class VideoSaveData {
        public string playingVideoId;
    }
}
