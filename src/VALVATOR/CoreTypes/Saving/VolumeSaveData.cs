/*
 * Stores one float level for each audio channel, from master to video.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class VolumeSaveData {
        public float master;
        public float music;
        public float soundEffects;
        public float engineHum;
        public float ambience;
        public float video;
    }
}
