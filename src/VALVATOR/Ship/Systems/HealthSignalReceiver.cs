/*
 * Feeds health-percent change signals to the inherited percent handler for as long as this
 * component exists.
 */
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.Ship.Systems
{
    public class HealthSignalReceiver : SystemSignalReceiverBase
    {
        private void Awake()
        {
            Signals.Get<SystemHealthPercentChangedSignal>().AddListener(OnSystemPercentChanged);
        }

        private void OnDestroy()
        {
            // Unsubscribing keeps the global signal from calling a destroyed object.
            Signals.Get<SystemHealthPercentChangedSignal>().RemoveListener(OnSystemPercentChanged);
        }
    }
}
