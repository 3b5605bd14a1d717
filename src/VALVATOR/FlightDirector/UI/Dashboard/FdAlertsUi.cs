/*
 * Mirrors a ship's alert level on three toggles and turns the user's picks into cue cards. Turning
 * a toggle on issues "Scripts.TriggerCueCardFromFile" with the id GreenAlert, YellowAlert or
 * RedAlert for the assigned ship. AlertLevelChangedSignal works the other way: for the assigned
 * ship it switches the matching toggle on while _pauseUiNotificationCueExecution is set, so the
 * change is not echoed back as a cue.
 */
using System;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using deVoid.Utils;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
	public class FdAlertsUi : MonoBehaviour
	{
		
		[SerializeField] private AssignedShip assignedShip;
		[SerializeField] private Toggle greenAlertToggle;
		[SerializeField] private Toggle yellowAlertToggle;
		[SerializeField] private Toggle redAlertToggle;

		/// <summary>
		/// Last level seen from the signal, kept as received and used to skip repeats.
		/// </summary>
		private string _alertLevel;
		private bool _pauseUiNotificationCueExecution;


		private void Awake()
		{
			greenAlertToggle.onValueChanged.AddListener(OnGreenAlertToggle);
			yellowAlertToggle.onValueChanged.AddListener(OnYellowAlertToggle);
			redAlertToggle.onValueChanged.AddListener(OnRedAlertToggle);
			Signals.Get<AlertLevelChangedSignal>().AddListener(OnAlertLevelChanged); // Dashboard could be telling us to switch alert level
		}


		private void OnDestroy()
		{
			greenAlertToggle.onValueChanged.RemoveListener(OnGreenAlertToggle);
			yellowAlertToggle.onValueChanged.RemoveListener(OnYellowAlertToggle);
			redAlertToggle.onValueChanged.RemoveListener(OnRedAlertToggle);
			Signals.Get<AlertLevelChangedSignal>().RemoveListener(OnAlertLevelChanged);
		}


		private void OnGreenAlertToggle(bool isOn)
		{
			if (_pauseUiNotificationCueExecution)
			{
				return;
			}
			// Calls with false are ignored, so turning a toggle off never triggers a cue card.
			if (!isOn)
			{
				return;
			}
			Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new {id = "GreenAlert"}, assignedShip.Id);
		}


		private void OnYellowAlertToggle(bool isOn)
		{
			if (_pauseUiNotificationCueExecution)
			{
				return;
			}
			if (!isOn)
			{
				return;
			}
			Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new {id = "YellowAlert"}, assignedShip.Id);
		}


		private void OnRedAlertToggle(bool isOn)
		{
			if (_pauseUiNotificationCueExecution)
			{
				return;
			}
			if (!isOn)
			{
				return;
			}
			Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new {id = "RedAlert"}, assignedShip.Id);
		}


		private void OnAlertLevelChanged(int targetObjectId, string newAlertLevel)
		{
			if (assignedShip.Id != targetObjectId)
			{
				return;
			}

			// The comparison ignores case, so "Red" after "red" counts as no change and leaves the
			// toggles alone.
			if (string.Equals(_alertLevel, newAlertLevel, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			
			_alertLevel = newAlertLevel;
			_pauseUiNotificationCueExecution = true;
			switch (_alertLevel.ToLower())
			{
				case "green":
					greenAlertToggle.isOn = true;
					break;
				case "yellow":
					yellowAlertToggle.isOn = true;
					break;
				case "red":
					redAlertToggle.isOn = true;
					break;
				// An unknown name is still stored in _alertLevel, so the same name sent again is
				// skipped without a second warning.
				default:
					Debug.LogWarning("Unknown alert level: " + _alertLevel);
					break;
			}
			_pauseUiNotificationCueExecution = false;
		}
	}

}
