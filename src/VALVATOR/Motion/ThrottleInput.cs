/*
 * Throttle input for the assigned ship. Keyboard handling and dispatch come from the base class.
 * It also listens for string-form throttle commands addressed to this ship. Each command is parsed
 * as JSON into a float cue and applied through SetThrottle, which clamps it to 0..1. Payloads that
 * fail to parse are logged and otherwise ignored.
 */
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using UnityEngine;
using Template.Scripts.Utilities;

namespace VALVATOR.Motion
{
    public class ThrottleInput : ThrottleInputBase
	{
        [Space(10)]
        [SerializeField] protected AssignedShip assignedShip;

        private SetHelmThrottleCommandSignal _throttleSignal;
        protected override ASignal<int, float> ThrottleSignal => _throttleSignal;
        protected override int TargetObjectId => assignedShip.Id;
        protected override bool IsEnabled => true;

        private void Awake()
        {
            _throttleSignal = Signals.Get<SetHelmThrottleCommandSignal>();
        }

        private void OnEnable()
        {
            // Subscription follows enable and disable, so a disabled component ignores throttle
            // cues.
            Signals.Get<SetHelmThrottleStringCommandSignal>().AddListener(OnSetThrottleFromSignal);
        }

        private void OnDisable()
        {
            Signals.Get<SetHelmThrottleStringCommandSignal>().RemoveListener(OnSetThrottleFromSignal);
        }

        private void OnSetThrottleFromSignal(int targetId, string data)
        {
            if (targetId != assignedShip.Id)
                return;

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                // The cue only updates the stored throttle; sending it on ThrottleSignal is left
                // to the base Update.
                SetThrottle(cue.value);
            }
            else
            {
                Debug.LogError($"[ThrottleInput] Failed to parse the Set Throttle cue: {data}");
            }
        }
    }
}
