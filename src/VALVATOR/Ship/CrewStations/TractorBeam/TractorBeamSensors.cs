/*
 * Tractor beam version of the range-limited sensor view; the shared current and maximum ranges
 * follow the tractor beam range signals.
 */
namespace VALVATOR.Ship.CrewStations.TractorBeam
{
    using VALVATOR.Config;
    using VALVATOR.CoreTypes.Messaging;
    using VALVATOR.NPCs.Spawning;
    using VALVATOR.Ship.CrewStations.Shared;
    using VALVATOR.Utilities;
    using deVoid.Utils;
    using PrimeTween;
    using UnityEngine;

    public class TractorBeamSensors : WeaponsTractorBeamSensorsBase
    {
        protected override void Awake()
        {
            base.Awake();
            // Added after base.Awake and removed in OnDestroy, so the global signals keep no
            // listener for a destroyed object.
            Signals.Get<CurrentTractorBeamRangeChangedSignal>().AddListener(CurrentRangeChanged);
            Signals.Get<MaxTractorBeamRangeChangedSignal>().AddListener(MaxRangeChanged);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Signals.Get<CurrentTractorBeamRangeChangedSignal>().RemoveListener(CurrentRangeChanged);
            Signals.Get<MaxTractorBeamRangeChangedSignal>().RemoveListener(MaxRangeChanged);
        }
    }
}
