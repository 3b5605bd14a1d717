using System;

namespace VALVATOR.CoreTypes.Saving {
    // Which parts of a snapshot to load. A new instance (autosave, a cue without options) loads everything.
    [Serializable]
    public class LoadSnapshotOptions {
        /// <summary>
        /// Every part starts true, so nothing is skipped unless a flag is set false.
        /// </summary>
        public bool playerShip = true;
        public bool characters = true;
        public bool environment = true;
        public bool music = true;
        public bool misc = true;
        public bool video = true;
        public bool mission = true;
    }
}
