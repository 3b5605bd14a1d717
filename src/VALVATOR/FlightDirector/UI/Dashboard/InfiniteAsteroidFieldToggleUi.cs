/*
 * Gives the base dashboard toggle the infinite asteroid field cue type and its changed signal,
 * which carries an int and a bool.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class InfiniteAsteroidFieldToggleUi : DashboardToggleUiBase
    {
        protected override string TargetCueType => "Visuals.SetInfiniteAsteroidField";
        protected override ASignal<int, bool> TargetSignal => Signals.Get<InfiniteAsteroidFieldChangedSignal>();
    }
}
