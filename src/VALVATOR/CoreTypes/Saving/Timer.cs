using System;

namespace VALVATOR.CoreTypes.Saving {
    // A countdown of TimerState: when secondsRemaining reaches 0 while running, its cue card is triggered.
    [Serializable]
    public class Timer {
        public string id;
        /// <summary>
        /// Only the running flag decides whether this value counts down.
        /// </summary>
        public float secondsRemaining;
        public bool running;
        public string cueCardId;
    }
}
