/*
 * Serializable communications settings: a signal flag that starts on, a maximum range defaulting
 * to 3000, and seven sound-id strings that start empty.
 */
using System;

namespace VALVATOR.Config
{
    [Serializable]
    public class CommunicationsConfig
    {
        public bool commSignal = true;
        public float maxCommunicationsRange = 3000f;
        public string incomingCallSoundId = "";
        public string outgoingCallSoundId = "";
        public string pickUpCallSoundId = "";
        public string hangUpSoundId = "";
        public string declineCallSoundId = "";
        public string cancelCallSoundId = "";
        public string staticSoundId = "";
    }
}
