/*
 * Keeps a UI toggle and a per-ship signal in step in both directions. A user click sends a cue of
 * the subclass's TargetCueType with the payload { value } for the assigned ship, and a matching
 * signal sets the toggle instead. Subclasses must override both properties, since Awake subscribes
 * to TargetSignal straight away.
 */
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using UnityEngine;
using UnityEngine.UI;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{

	public class DashboardToggleUiBase : MonoBehaviour
	{
		[SerializeField] protected AssignedShip assignedShip;
		[SerializeField] protected Toggle toggle;

		private bool _pauseUiNotificationCueExecution;


		protected virtual string TargetCueType => null;
		protected virtual ASignal<int, bool> TargetSignal => null;


		protected virtual void Awake()
		{
			toggle.onValueChanged.AddListener(OnToggleValueChanged);
			TargetSignal.AddListener(OnSetFromSignal);
		}


		protected virtual void OnDestroy()
		{
			toggle.onValueChanged.RemoveListener(OnToggleValueChanged);
			TargetSignal.RemoveListener(OnSetFromSignal);
		}


		private void OnSetFromSignal(int targetObjectId, bool newValue)
		{
			if (assignedShip.Id != targetObjectId)
			{
				return;
			}
			
			// Setting isOn raises onValueChanged synchronously; the flag stops that change from
			// being sent straight back as a new cue.
			_pauseUiNotificationCueExecution = true;
			toggle.isOn = newValue;
			_pauseUiNotificationCueExecution = false;
		}
		
		
		protected virtual void OnToggleValueChanged(bool isOn)
		{
			if (_pauseUiNotificationCueExecution)
			{
				return;
			}
			Cue.CreateAndExecute(TargetCueType, new {value = isOn}, assignedShip.Id);
		}
	}

}
