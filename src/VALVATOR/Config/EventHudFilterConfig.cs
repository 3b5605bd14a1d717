/*
 * Holds eighteen boolean flags, one per event category, each starting as true, so a new filter
 * lets every category through and only flags set to false narrow it.
 */
using System;

namespace VALVATOR.Config
{
    /// <summary>
    /// Which event types (by their category names) an event HUD shows.
    /// </summary>
    [Serializable]
    public class EventHudFilterConfig
    {
        public bool info = true;
        public bool misc = true;
        public bool admin = true;
        public bool failedCondition = true;
        public bool attention = true;
        public bool warning = true;
        public bool alert = true;
        public bool combat = true;
        public bool firing = true;
        public bool special = true;
        public bool good = true;
        public bool bad = true;
        public bool damage = true;
        public bool repairs = true;
        public bool deepScan = true;
        public bool tractorBeam = true;
        public bool poweredDown = true;
        public bool poweredUp = true;
    }
}
