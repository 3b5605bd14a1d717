/*
 * Steering input from the keyboard axes, sent as helm commands for the assigned ship through the
 * base class. Awake caches the command signals, installs a keyboard source, and starts a
 * background task. After a 2 second delay the task sets vertical-axis inversion. On the server it
 * reads the flag from the selected ship config's helm settings. Otherwise it asks the navigation
 * module through a request signal. Until then the vertical axis is not inverted.
 */
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.Motion
{
    public class SteeringInput : SteeringInputBase
	{
        [Space(10)]
        [SerializeField] protected AssignedShip assignedShip;

        private SetHelmHorizontalCommandSignal _horizontalSignal;
        private SetHelmVerticalCommandSignal _verticalSignal;
        private ISteeringInputSource _inputSource;

        protected override ASignal<int, float> HorizontalSignal => _horizontalSignal;
        protected override ASignal<int, float> VerticalSignal => _verticalSignal;
        protected override int TargetObjectId => assignedShip.Id;
        protected override bool IsEnabled => true;
        protected override ISteeringInputSource InputSource => _inputSource;

        private void Awake()
        {
            _horizontalSignal = Signals.Get<SetHelmHorizontalCommandSignal>();
            _verticalSignal = Signals.Get<SetHelmVerticalCommandSignal>();
            _inputSource = new KeyboardSteeringInputSource();  // Default steering
			// Forget runs the task fire-and-forget; any failure inside it is not seen by Awake.
			ProcessVerticalAxisInversionAsync().Forget();
		}

		private async UniTaskVoid ProcessVerticalAxisInversionAsync()
		{
			// The wait gives the network manager and config systems time to come up before they
			// are read.
			await UniTask.Delay(2000);
			if (ValvatorNetworkManager.singleton == null)
			{
				Debug.LogError("[SteeringInput] VALVATORNetworkManager is unavailable");
				return;
			}

			// Hardware helm controls are only available on the ship with the hardware node.
			if (ValvatorNetworkManager.IsServer)
			{
				LoadVerticalAxisInversionFromShipHelmConfig();
			}
			else
			{
				LoadVerticalAxisInversionFromNavigationModuleSettings();
			}
		}

		private void LoadVerticalAxisInversionFromShipHelmConfig()
		{
			var shipConfigManager = ShipConfigManager.Instance;
			if (shipConfigManager == null)
			{
				Debug.LogError("[SteeringInput] ShipConfigManager is unavailable; cannot load hardware helm settings.");
				return;
			}

			// The null-conditional yields null either when no ship config is selected or when it
			// has no helm block, and both paths end in the same error.
			var helmConfig = shipConfigManager.GetSelectedShipConfig()?.helm;
			if (helmConfig == null)
			{
				Debug.LogError("[SteeringInput] Selected ship config has no helm settings.");
				return;
			}

			SetHardwareVerticalAxisInverted(helmConfig.invertHardwareHelmVerticalAxis);
		}

		private void LoadVerticalAxisInversionFromNavigationModuleSettings()
		{
			var settingReceived = false;
			// The request carries a callback that a listener must invoke; settingReceived is set
			// only if that happens before Dispatch returns.
			Signals.Get<RequestHardwareVerticalAxisInversionSignal>().Dispatch(inverted =>
			{
				settingReceived = true;
				SetHardwareVerticalAxisInverted(inverted);
			});
			// A reply that arrives later would still apply the setting, but this error would
			// already have been logged.
			if (!settingReceived)
			{
				Debug.LogError("[SteeringInput] Navigation module hardware vertical-axis inversion setting is unavailable.");
			}
		}

		private void SetHardwareVerticalAxisInverted(bool inverted)
		{
			SetVerticalAxisInverted(inverted);
		}
	}
}
