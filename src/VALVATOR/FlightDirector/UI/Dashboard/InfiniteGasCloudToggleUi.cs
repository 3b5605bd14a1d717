/*
 * Gives the base dashboard toggle the infinite gas cloud cue type and its changed signal, which
 * carries an int and a bool.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class InfiniteGasCloudToggleUi : DashboardToggleUiBase
    {
        protected override string TargetCueType => "Visuals.SetInfiniteGasCloud";
        protected override ASignal<int, bool> TargetSignal => Signals.Get<InfiniteGasCloudChangedSignal>();
    }
}
