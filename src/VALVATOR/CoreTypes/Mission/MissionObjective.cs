/*
 * Pairs an objective's id with its status for serialization.
 */
using System;

namespace VALVATOR.CoreTypes.Mission {
    [Serializable]
    public class MissionObjective {
        public string id;
        public MissionObjectiveStatus status;
    }
}
