/*
 * Saved shield and stealth state: whether shields are up, plus the stealth system's presence,
 * label, detectability and on flag.
 */
using System;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class DefenseSaveData {
        public bool shieldsUp;
        public bool hasStealth;
        public string stealthLabel;
        public float stealthDetectability;
        public bool stealthOn;
    }
}
