/*
 * Saved mission: the briefing text and its list of objectives.
 */
using System;
using System.Collections.Generic;
using VALVATOR.CoreTypes.Mission;

namespace VALVATOR.CoreTypes.Saving {
    [Serializable]
    public class MissionSaveData {
        public string missionBriefing;
        public List<MissionObjective> objectives = new();
    }
}
