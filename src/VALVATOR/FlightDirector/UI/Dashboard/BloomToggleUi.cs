/*
 * Dashboard toggle that issues the "Visuals.SetBloom" cue and follows BloomChangedSignal for the
 * assigned ship.
 */
using VALVATOR.CoreTypes.Messaging;
using UnityEngine;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{

	public class BloomToggleUi : DashboardToggleUiBase
	{
		protected override string TargetCueType => "Visuals.SetBloom";
		protected override ASignal<int, bool> TargetSignal => Signals.Get<BloomChangedSignal>();
	}

}
