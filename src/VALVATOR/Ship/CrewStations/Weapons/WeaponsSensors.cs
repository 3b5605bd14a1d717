/*
 * Weapons version of the range-limited sensor view; the shared current and maximum ranges follow
 * the weapons range signals.
 */
namespace VALVATOR.Ship.CrewStations.Weapons
{
    using VALVATOR.Config;
    using VALVATOR.CoreTypes.Messaging;
    using VALVATOR.NPCs.Spawning;
    using VALVATOR.Ship.CrewStations.Shared;
    using VALVATOR.Utilities;
    using deVoid.Utils;
    using PrimeTween;
    using UnityEngine;

    public class WeaponsSensors : WeaponsTractorBeamSensorsBase
    {
        protected override void Awake()
        {
            base.Awake();
            // Added after base.Awake and removed in OnDestroy, so the global signals keep no
            // listener for a destroyed object.
            Signals.Get<CurrentWeaponsRangeChangedSignal>().AddListener(CurrentRangeChanged);
            Signals.Get<MaxWeaponsRangeChangedSignal>().AddListener(MaxRangeChanged);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Signals.Get<CurrentWeaponsRangeChangedSignal>().RemoveListener(CurrentRangeChanged);
            Signals.Get<MaxWeaponsRangeChangedSignal>().RemoveListener(MaxRangeChanged);
        }
    }
}
