/*
 * Drives the call panel for the ship that owns communicationsAntenna. The antenna's comm-signal
 * events fill the combo box with character names, and a choice from the box or the input field
 * becomes otherParty. Buttons issue "Communications.SetCallStatus" or "Audio.PlaySoundEffect" cues
 * for that ship. The UI itself changes only when CallStatusChangedSignal reports a new status and
 * party, which then picks the container to show. Listeners exist only while the component is
 * enabled, so status changes raised while it is disabled are not seen.
 */
using VALVATOR.CoreTypes;
using VALVATOR.Config;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship.Communications;
using VALVATOR.Ship.Shared;
using deVoid.Utils;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
	public class FdCallsUi : MonoBehaviour
	{
		[SerializeField] private CommunicationsAntenna  communicationsAntenna;
		/// <summary>
		/// Last status from the signal, read-only in the inspector and set only by
		/// OnCallStatusChanged.
		/// </summary>
		[SerializeField][ReadOnly] private CallStatus callStatus;
		/// <summary>
		/// Party for the next call; it is set by the user's choice or by the signal, which can
		/// overwrite a pending choice.
		/// </summary>
		[SerializeField][ReadOnly] private string otherParty;

		[SerializeField][Header("Call In Progress")] private GameObject callInProgressContainer;
		[SerializeField] private TextMeshProUGUI callInProgressText;
		[SerializeField] private Button hangUpButton;
		[SerializeField] private Button staticButton;

		[SerializeField][Header("Incoming Call")] private GameObject incomingCallContainer;
		[SerializeField] private TextMeshProUGUI incomingCallText;
		[SerializeField] private Button acceptButton;
		[SerializeField] private Button declineButton;
		[SerializeField] private Button hailSoundButton;

		[SerializeField][Header("Outgoing Call")] private GameObject outgoingCallContainer;
		[SerializeField] private TextMeshProUGUI outgoingCallText;
		[SerializeField] private Button outgoingAcceptButton;
		[SerializeField] private Button stopButton;
		
		[SerializeField][Header("No Call")] private GameObject noCallContainer;
		[SerializeField] private AutoCompleteComboBoxModified comboBox;
		[SerializeField] private TMP_InputField inputField;
		[SerializeField] private Button callButton;

		/// <summary>
		/// Communications settings of the selected ship config, read in Start and used for the two
		/// sound ids.
		/// </summary>
		private CommunicationsConfig _settings;

		private void OnEnable()
		{
			callButton.onClick.AddListener(OnCallButtonClicked);
			acceptButton.onClick.AddListener(OnAcceptButtonClicked);
			declineButton.onClick.AddListener(OnDeclineButtonClicked);
			hangUpButton.onClick.AddListener(OnHangUpButtonClicked);
			staticButton.onClick.AddListener(OnStaticButtonClicked);
			hailSoundButton.onClick.AddListener(OnHailSoundButtonClicked);
			// Shares the accept handler, so accepting from the outgoing panel sends the same
			// inProgress status.
			outgoingAcceptButton.onClick.AddListener(OnAcceptButtonClicked);
			stopButton.onClick.AddListener(OnStopButtonClicked);
			comboBox.OnItemSelected.AddListener(OnTargetChosen);
			inputField.onEndEdit.AddListener(OnTargetChosen);
			
			communicationsAntenna.OnCommSignalAddedEvent += OnCommSignalAdded;
			communicationsAntenna.OnCommSignalRemovedEvent += OnCommSignalRemoved;
			Signals.Get<CallStatusChangedSignal>().AddListener(OnCallStatusChanged);
		}


		private void OnDisable()
		{
			callButton.onClick.RemoveListener(OnCallButtonClicked);
			acceptButton.onClick.RemoveListener(OnAcceptButtonClicked);
			declineButton.onClick.RemoveListener(OnDeclineButtonClicked);
			hangUpButton.onClick.RemoveListener(OnHangUpButtonClicked);
			staticButton.onClick.RemoveListener(OnStaticButtonClicked);
			hailSoundButton.onClick.RemoveListener(OnHailSoundButtonClicked);
			outgoingAcceptButton.onClick.RemoveListener(OnAcceptButtonClicked);
			stopButton.onClick.RemoveListener(OnStopButtonClicked);
			comboBox.OnItemSelected.RemoveListener(OnTargetChosen);
			inputField.onEndEdit.RemoveListener(OnTargetChosen);
			
			communicationsAntenna.OnCommSignalAddedEvent -= OnCommSignalAdded;
			communicationsAntenna.OnCommSignalRemovedEvent -= OnCommSignalRemoved;
			Signals.Get<CallStatusChangedSignal>().RemoveListener(OnCallStatusChanged);
		}


		private void Start()
		{
			noCallContainer.SetActive(true);
			callInProgressContainer.SetActive(false);
			incomingCallContainer.SetActive(false);
			// Read here in Start, so the sound buttons depend on Start having run first.
			_settings = ShipConfigManager.Instance.GetSelectedShipConfig().communications;
		}


		private void OnCommSignalAdded(SpawnedObject spawnedObject)
		{
			// Items are keyed by character name, so removal matches by that same name.
			comboBox.AddItem(spawnedObject.CharacterState.CharacterName);
		}


		private void OnCommSignalRemoved(SpawnedObject spawnedObject)
		{
			comboBox.RemoveItem(spawnedObject.CharacterState.CharacterName);
		}


		private void OnTargetChosen(string item)
		{
			// Empty text is ignored, so clearing the field keeps the previously chosen party.
			if (string.IsNullOrEmpty(item))
			{
				return;
			}
			otherParty = item;
		}


		private void OnCallStatusChanged(int targetObjectId, CallStatus newCallStatus, string newOtherParty)
		{
			if (targetObjectId != communicationsAntenna.AssignedShip.Id)
			{
				return;
			}
			callStatus = newCallStatus;
			otherParty = newOtherParty;
			
			// The fallback covers only a null name; an empty name is used as it is.
			var playerName = communicationsAntenna.AssignedShip.Name ?? "Player's ship";
			// All three texts are refreshed every time, whichever container ends up visible.
			callInProgressText.text = "Call in progress with " + otherParty;
			outgoingCallText.text = playerName + " calling " + otherParty;
			incomingCallText.text = otherParty + " calling " + playerName;
			
			// Each container is active only for its own status, so its buttons appear only in that
			// state.
			callInProgressContainer.SetActive(callStatus == CallStatus.inProgress);
			incomingCallContainer.SetActive(callStatus == CallStatus.incoming);
			outgoingCallContainer.SetActive(callStatus == CallStatus.outgoing);
			noCallContainer.SetActive(callStatus == CallStatus.none);
		}


		private void OnCallButtonClicked()
		{
			// Sends status incoming with the currently chosen otherParty; the panel switches only
			// once the signal comes back.
			Cue.CreateAndExecute("Communications.SetCallStatus", new
			{
				status = CommunicationsState.CallStatusToString(CallStatus.incoming),
				otherParty
			}, communicationsAntenna.AssignedShip.Id);
		}


		private void OnAcceptButtonClicked()
		{
			Cue.CreateAndExecute("Communications.SetCallStatus", new
			{
				status = CommunicationsState.CallStatusToString(CallStatus.inProgress),
				otherParty
			}, communicationsAntenna.AssignedShip.Id);
		}


		private void OnHangUpButtonClicked()
		{
			EndCall();
		}


		private void OnDeclineButtonClicked()
		{
			EndCall();
		}


		private void OnStopButtonClicked()
		{
			EndCall();
		}


		private void EndCall()
		{
			// Hang up, decline and stop all end here, with status none and an empty party.
			Cue.CreateAndExecute("Communications.SetCallStatus", new
			{
				status = CommunicationsState.CallStatusToString(CallStatus.none),
				otherParty = ""
			}, communicationsAntenna.AssignedShip.Id);
		}


		private void OnHailSoundButtonClicked()
		{
			Cue.CreateAndExecute("Audio.PlaySoundEffect", new {id = _settings.incomingCallSoundId}, communicationsAntenna.AssignedShip.Id);
		}


		private void OnStaticButtonClicked()
		{
			Cue.CreateAndExecute("Audio.PlaySoundEffect", new {id = _settings.staticSoundId}, communicationsAntenna.AssignedShip.Id);
		}
	}

}
