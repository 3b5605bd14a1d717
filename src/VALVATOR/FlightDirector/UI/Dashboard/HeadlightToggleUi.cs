/*
 * Gives the base dashboard toggle the headlight cue type and the headlight-changed signal, which
 * carries an int and a bool.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class HeadlightToggleUi : DashboardToggleUiBase
    {
        protected override string TargetCueType => "Visuals.SetHeadlight";
        protected override ASignal<int, bool> TargetSignal => Signals.Get<HeadlightChangedSignal>();
    }
}
