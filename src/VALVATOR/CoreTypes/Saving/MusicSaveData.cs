/*
 * Saved music selection, stored as a single album string.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class MusicSaveData {
        public string album;
    }
}
