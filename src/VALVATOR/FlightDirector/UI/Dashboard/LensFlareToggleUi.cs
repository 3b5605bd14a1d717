/*
 * Gives the base dashboard toggle the lens flare cue type and the lens-flares-changed signal,
 * which carries an int and a bool.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class LensFlareToggleUi : DashboardToggleUiBase
    {
        protected override string TargetCueType => "Visuals.SetLensFlares";
        protected override ASignal<int, bool> TargetSignal => Signals.Get<LensFlaresChangedSignal>();
    }
}
