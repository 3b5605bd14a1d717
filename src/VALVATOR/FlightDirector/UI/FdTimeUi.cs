/*
 * Links the play toggle to the stage's running state. Changes to the play toggle issue
 * "Stage.SetTimeRunning" with its value. TimeRunningChangedSignal switches on the play toggle for
 * true or the pause toggle for false, with the pause flag set so the update isn't sent back as a
 * cue.
 */
using VALVATOR.Scripting;
using UnityEngine;
using UnityEngine.UI;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI
{

	public class FdTimeUi : MonoBehaviour
	{
		[SerializeField] private Toggle playToggle;
		[SerializeField] private Toggle pauseToggle;

		private bool _pauseUiNotificationCueExecution;


		private void Awake()
		{
			playToggle.onValueChanged.AddListener(OnPlayToggleChanged);
			Signals.Get<TimeRunningChangedSignal>().AddListener(OnTimeChanged);
		}


		private void OnDestroy()
		{
			playToggle.onValueChanged.RemoveListener(OnPlayToggleChanged);
			Signals.Get<TimeRunningChangedSignal>().RemoveListener(OnTimeChanged);
		}


		private void OnTimeChanged(bool value)
		{
			_pauseUiNotificationCueExecution = true;
			if (value)
			{
				playToggle.isOn = true;
			}
			else
			{
				pauseToggle.isOn = true;
			}
			_pauseUiNotificationCueExecution = false;
		}
		
		
		private void OnPlayToggleChanged(bool value)
		{
			if (_pauseUiNotificationCueExecution)
			{
				return;
			}
			Cue.CreateAndExecute("Stage.SetTimeRunning", new {value});
		}
	}

}
