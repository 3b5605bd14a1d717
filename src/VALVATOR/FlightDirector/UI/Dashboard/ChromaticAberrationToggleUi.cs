/*
 * Dashboard toggle that binds the "Visuals.SetChromaticAberration" cue to
 * ChromaticAberrationChangedSignal, filtered by the assigned ship through the shared base logic.
 */
using VALVATOR.CoreTypes.Messaging;
using UnityEngine;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{

	public class ChromaticAberrationToggleUi : DashboardToggleUiBase
	{
		protected override string TargetCueType => "Visuals.SetChromaticAberration";
		protected override ASignal<int, bool> TargetSignal => Signals.Get<ChromaticAberrationChangedSignal>();
	}

}
