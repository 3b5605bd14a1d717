/*
 * Gives the base dashboard toggle the vignette cue type and the vignette-changed signal, which
 * carries an int and a bool.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class VignetteToggleUi : DashboardToggleUiBase
    {
        protected override string TargetCueType => "Visuals.SetVignette";
        protected override ASignal<int, bool> TargetSignal => Signals.Get<VignetteChangedSignal>();
    }
}
