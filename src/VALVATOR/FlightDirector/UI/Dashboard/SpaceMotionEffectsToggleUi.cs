/*
 * Gives the base dashboard toggle the space motion effects cue type and its changed signal, which
 * carries an int and a bool.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class SpaceMotionEffectsToggleUi : DashboardToggleUiBase
    {
        protected override string TargetCueType => "Visuals.SetSpaceMotionEffects";
        protected override ASignal<int, bool> TargetSignal => Signals.Get<SpaceMotionEffectsChangedSignal>();
    }
}
