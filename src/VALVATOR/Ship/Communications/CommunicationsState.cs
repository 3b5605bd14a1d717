/*
 * Keeps one ship's communications state in sync over the network: antenna range, call status with
 * the other party, and a mail list. Global signals carry commands, which run on the server. Every
 * instance hears every signal, so each handler first drops signals whose object id is not this
 * ship's. The server sets synced values and the mail list, and change hooks re-broadcast them as
 * signals carrying the ship id. A slow loop started by Initialize recomputes the current range
 * each second from power and health, and save and load signals move mail and maximum range in and
 * out of snapshots.
 */
using Mirror;
using UnityEngine;
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Threading;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Networking;
using VALVATOR.Ship.Systems;
using deVoid.Utils;
using Template.Scripts.Utilities;
using VALVATOR.Config;
using VALVATOR.Scripting;
using Signals = deVoid.Utils.Signals;

namespace VALVATOR.Ship.Communications
{
    public partial class CommunicationsState : NetworkBehaviour
    {
        /// <summary>
        /// Its Id tags every outgoing signal and is the filter every incoming command is checked
        /// against.
        /// </summary>
        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private SystemHealthController systemHealthController;
        [SerializeField] private PowerController powerController;

        /// <summary>
        /// Current range is derived from maximum range by UpdateCurrentCommRange, so it stays
        /// within 0 and maxCommRange.
        /// </summary>
        [Header("Antenna")]
        [SyncVar(hook = nameof(CurrentCommRangeChangedHook))]
        [SerializeField] private float currentCommRange;
        [SyncVar(hook = nameof(MaxCommRangeChangedHook))]
        [SerializeField] private float maxCommRange;
        
        /// <summary>
        /// Held as an int on the wire and cast to and from CallStatus at each use.
        /// </summary>
        [Header("Calls")]
        [SyncVar(hook = nameof(CallStatusChangedHook))]
        [SerializeField] private int callStatus;
        /// <summary>
        /// Mirrors callStatus as the enum, written only in CallStatusChangedHook.
        /// </summary>
        [ReadOnly]
        [SerializeField] private CallStatus callStatusInternal;
        [SyncVar(hook = nameof(OtherPartyChangedHook))]
        [SerializeField] private string otherParty;

        [Header("Mail")]
        [SerializeField] private SyncListMail mailList;
        public float MaxCommRange { get { return maxCommRange; } }
        /// <summary>
        /// Next id handed to a new mail message; ResetMail sets it back to 0.
        /// </summary>
        private int _nextMailId;
        
        /// <summary>
        /// Owns the pending debounced call-status dispatch; null when nothing is pending.
        /// </summary>
        private CancellationTokenSource _callStatusUpdateCts;
        private CommunicationsConfig _settings;
        
        private const int CallStatusUpdateDebounceMs = 50;
        private const int SlowUpdateInterval = 1000;
        private const int SlowUpdateFrameStagger = 13;
        private const string SystemId = "Communications";
        
        /// <summary>
        /// Subscribes here and unsubscribes the same handlers in OnDestroy, so both lists must be
        /// kept in step when a signal is added.
        /// </summary>
        private void Awake()
        {
            mailList.OnMailListChanged += OnMailListChanged;
            Signals.Get<SetCallStatusCommandSignal>().AddListener(CmdSetCallStatus);
            Signals.Get<SendMailToShipCommandSignal>().AddListener(CmdSendMailToShip);
            Signals.Get<DeleteMailToShipCommandSignal>().AddListener(CmdDeleteMail);
            Signals.Get<SetMailEncryptionCommandSignal>().AddListener(CmdSetMailEncryption);
            Signals.Get<ResetMailCommandSignal>().AddListener(CmdResetMail);
            Signals.Get<SetMaxCommRangeCommandSignal>().AddListener(CmdSetMaxCommRange);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            Signals.Get<RequestSaveMailDataSignal>().AddListener(OnSaveMailDataRequested);
            Signals.Get<RequestLoadMailDataSignal>().AddListener(OnLoadMailDataRequested);
            Signals.Get<RequestSaveMaxCommRangeSignal>().AddListener(OnSaveMaxCommRangeRequested);
            Signals.Get<RequestLoadMaxCommRangeSignal>().AddListener(OnLoadMaxCommRangeRequested);
        }
        
        private void OnDestroy()
        {
            mailList.OnMailListChanged -= OnMailListChanged;
            Signals.Get<SetCallStatusCommandSignal>().RemoveListener(CmdSetCallStatus);
            Signals.Get<SendMailToShipCommandSignal>().RemoveListener(CmdSendMailToShip);
            Signals.Get<DeleteMailToShipCommandSignal>().RemoveListener(CmdDeleteMail);
            Signals.Get<SetMailEncryptionCommandSignal>().RemoveListener(CmdSetMailEncryption);
            Signals.Get<ResetMailCommandSignal>().RemoveListener(CmdResetMail);
            Signals.Get<SetMaxCommRangeCommandSignal>().RemoveListener(CmdSetMaxCommRange);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            Signals.Get<RequestSaveMailDataSignal>().RemoveListener(OnSaveMailDataRequested);
            Signals.Get<RequestLoadMailDataSignal>().RemoveListener(OnLoadMailDataRequested);
            Signals.Get<RequestSaveMaxCommRangeSignal>().RemoveListener(OnSaveMaxCommRangeRequested);
            Signals.Get<RequestLoadMaxCommRangeSignal>().RemoveListener(OnLoadMaxCommRangeRequested);

            // Stops a debounced dispatch that would otherwise fire after the object is gone.
            CancelPendingCallStatusUpdate();
        }

        /// <summary>
        /// Replays every hook with the current value as both old and new, so listeners get this
        /// ship's current range, call state and mail again. Because CallStatusChangedHook runs, on
        /// the server this also replays the sound for the current status.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if(spawnedObject.Id != targetObjectId) return;
            CurrentCommRangeChangedHook(currentCommRange, currentCommRange);
            MaxCommRangeChangedHook(maxCommRange, maxCommRange);
            CallStatusChangedHook(callStatus, callStatus);
            OtherPartyChangedHook(otherParty, otherParty);
            mailList.RefreshAllItems();
        }

        #region Server

        /// <summary>
        /// Must run on the server before call status changes, because HandleSoundEffects reads
        /// _settings. It sets the maximum range, which also sets the current range, then starts the
        /// one-second loop.
        /// </summary>
        [Server] internal void Initialize(CommunicationsConfig sensorsConfig)
        {
            //Get settings
            _settings = sensorsConfig;

            //Set state from settings
            SetMaxCommRange(_settings.maxCommunicationsRange);

            //Begin Slow Update
            SlowUpdateAsync().Forget();
        }

        /// <summary>
        /// Waits a few frames first, then updates every SlowUpdateInterval ms. The token is tied to
        /// this object's destruction, so the delay is cancelled and the loop ends when the object
        /// is destroyed.
        /// </summary>
        [Server]
        private async UniTaskVoid SlowUpdateAsync()
        {
            CancellationToken ct = this.GetCancellationTokenOnDestroy();
            
            // Stagger start to avoid synchronized updates across objects
            await UniTask.DelayFrame(SlowUpdateFrameStagger, cancellationToken: ct);
            while (!ct.IsCancellationRequested)
            {
                UpdateCurrentCommRange();
                await UniTask.Delay(SlowUpdateInterval, cancellationToken: ct);
            }
        }

        /// <summary>
        /// The weaker of power and health sets the range. Example: power 0.8, health 0.5, max 1000
        /// gives min 0.5, so 500; power reported as 1.2 with health 1 clamps to 1, giving 1000.
        /// </summary>
        [Server]
        private void UpdateCurrentCommRange()
        {
            float powerPer = powerController.GetPowerPercentForSystem(SystemId);
            float healthPer = systemHealthController.GetHealthPercentForSystem(SystemId);
            float combinedPer = Mathf.Clamp01(Mathf.Min(powerPer, healthPer));
            
            // Writing through the Network-prefixed property is what makes Mirror sync the value
            // and run the hook; the outer clamp keeps the result within range if maxCommRange is
            // 0.
            NetworkcurrentCommRange = Mathf.Clamp(combinedPer * maxCommRange, 0, maxCommRange);
        }

        [Server]
        private void SetMaxCommRange(float newValue)
        {
            // Negative input becomes 0, and the current range is recomputed at once rather than
            // waiting for the next loop tick.
            NetworkmaxCommRange = Mathf.Max(0, newValue);
            UpdateCurrentCommRange();
        }

        private void CurrentCommRangeChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CurrentCommRangeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// requiresAuthority is false so any client may issue it; a bad payload is logged and
        /// changes nothing.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetMaxCommRange(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                SetMaxCommRange(cue.value);
            }
            else
            {
                Debug.LogError($"[SensorsState] Failed to parse Set Max Comm Range cue: {data}");
            }
        }

        private void MaxCommRangeChangedHook(float oldValue, float newValue)
        {
            Signals.Get<MaxCommRangeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// An empty or missing otherParty keeps the previous name, so a status-only cue such as
        /// hanging up leaves the caller shown. An unknown status string becomes None.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetCallStatus(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject<SetCallStatusCue>(data, out var cue))
            {
                if (!string.IsNullOrEmpty(cue.otherParty))
                {
                    NetworkotherParty = cue.otherParty;
                }
                NetworkcallStatus = (int)ParseCallStatus(cue.status);
            }
            else
            {
                Debug.LogError($"[CommunicationsState] Failed to parse Set Call Status cue: {data}");
            }
        }

        /// <summary>
        /// Runs when callStatus changes; the signal itself is sent after the debounce, and sounds
        /// play only where isServer is true.
        /// </summary>
        private void CallStatusChangedHook(int oldValue, int newValue)
        {
            callStatusInternal = (CallStatus)newValue; // Just for inspector
            TriggerDebouncedCallStatusUpdate();
            if(isServer) HandleSoundEffects(oldValue, newValue);
        }
        
        /// <summary>
        /// Picks a sound from the new status, or, when the call returns to None, from the state it
        /// left. Example: InProgress to None plays the hang-up sound, Incoming to None the decline
        /// sound. None to None plays nothing.
        /// </summary>
        [Server]
        private void HandleSoundEffects(int oldValue, int newValue)
        {
            CallStatus oldStatus = (CallStatus)oldValue;
            CallStatus newStatus = (CallStatus)newValue;

            if (newStatus == CallStatus.InProgress)
            {
                Signals.Get<SoundEffectPlayedSignal>().Dispatch(spawnedObject.Id, _settings.pickUpCallSoundId);
            }
            else if(newStatus == CallStatus.Incoming)
            {
                Signals.Get<SoundEffectPlayedSignal>().Dispatch(spawnedObject.Id, _settings.incomingCallSoundId);
            }
            else if (newStatus == CallStatus.Outgoing)
            {
                Signals.Get<SoundEffectPlayedSignal>().Dispatch(spawnedObject.Id, _settings.outgoingCallSoundId);
            }
            else if (newStatus == CallStatus.None)
            {
                if(oldStatus == CallStatus.InProgress)
                {
                    Signals.Get<SoundEffectPlayedSignal>().Dispatch(spawnedObject.Id, _settings.hangUpSoundId);
                }
                else if(oldStatus == CallStatus.Incoming)
                {
                    Signals.Get<SoundEffectPlayedSignal>().Dispatch(spawnedObject.Id, _settings.declineCallSoundId);
                }
                else if (oldStatus == CallStatus.Outgoing)
                {
                    Signals.Get<SoundEffectPlayedSignal>().Dispatch(spawnedObject.Id, _settings.cancelCallSoundId);
                }
            }
        }

        /// <summary>
        /// Shares the debounce with the status hook, so a cue that sets both fields gives one
        /// signal, not two.
        /// </summary>
        private void OtherPartyChangedHook(string oldValue, string newValue)
        {
            TriggerDebouncedCallStatusUpdate();
        }

        /// <summary>
        /// Each call cancels the previous timer, so only the last change in a 50 ms burst
        /// dispatches. The dispatch reads the fields when the timer fires, not the hook arguments,
        /// so it always carries the latest status and party together.
        /// </summary>
        private void TriggerDebouncedCallStatusUpdate()
        {
            // Cancel any pending update
            CancelPendingCallStatusUpdate();

            // Create a new cancellation token for this update cycle
            _callStatusUpdateCts = new CancellationTokenSource();
            var token = _callStatusUpdateCts.Token;

            // Schedule the debounced update async (runs on main thread)
            UniTask.Void(async () =>
            {
                try
                {
                    await UniTask.Delay(CallStatusUpdateDebounceMs, cancellationToken: token);
                    await UniTask.SwitchToMainThread();
                    Signals.Get<CallStatusChangedSignal>().Dispatch(spawnedObject.Id, (CallStatus)callStatus, otherParty);
                }
                catch (OperationCanceledException)
                {
                    
                }
            });
        }

        /// <summary>
        /// Cancel and Dispose are each guarded against an already disposed source. Clearing the
        /// field makes a second call, such as from OnDestroy, do nothing.
        /// </summary>
        private void CancelPendingCallStatusUpdate()
        {
            if (_callStatusUpdateCts == null) return;

            try
            {
                _callStatusUpdateCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                
            }

            try
            {
                _callStatusUpdateCts.Dispose();
            }
            catch (ObjectDisposedException)
            {
                
            }

            _callStatusUpdateCts = null;
        }

        /// <summary>
        /// Trims and ignores case, then matches the labels CallStatusToString produces. Example: "
        /// In Progress " becomes "in progress" and maps to InProgress; "ringing" falls to None.
        /// </summary>
        private static CallStatus ParseCallStatus(string status)
        {
            if (string.IsNullOrEmpty(status)) return CallStatus.None;
            
            return status.Trim().ToLowerInvariant() switch
            {
                "none" => CallStatus.None,
                "outgoing" => CallStatus.Outgoing,
                "incoming" => CallStatus.Incoming,
                "in progress" => CallStatus.InProgress,
                _ => CallStatus.None
            };
        }

        /// <summary>
        /// Reverse of ParseCallStatus; an out-of-range value is logged and shown as "None".
        /// </summary>
        public static string CallStatusToString(CallStatus value)
        {
            switch (value)
            {
                case CallStatus.None: return "None";
                case CallStatus.Outgoing: return "Outgoing";
                case CallStatus.Incoming: return "Incoming";
                case CallStatus.InProgress: return "In Progress";
                default:
                    Debug.LogWarning($"Failed to convert CallStatus {value} to string!");
                    return "None";
            }
        }

        /// <summary>
        /// Ids only increase until ResetMail, so ids stay unique within one run.
        /// </summary>
        [Server]
        private void SendMailToShip(bool encrypted, string sender, string subject, string body)
        {
            MailMessage mail = new(_nextMailId++, encrypted, sender, subject, body);
            mailList.Add(mail);
        }
        
        /// <summary>
        /// Missing or empty sender, subject or body fall back to the placeholder texts, so every
        /// message has all three fields filled.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSendMailToShip(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject<SendMailToShipCue>(data, out var cue))
            {
                string sender =  "Unknown Sender";
                string subject = "No Subject";
                string body = "No message.";
                bool encrypted = cue.encrypted;

                if (!string.IsNullOrEmpty(cue.sender))
                {
                    sender = cue.sender;
                }
                if (!string.IsNullOrEmpty(cue.subject))
                {
                    subject = cue.subject;
                }
                if (!string.IsNullOrEmpty(cue.body))
                {
                    body = cue.body;
                }
                SendMailToShip(encrypted, sender, subject, body);
            }
            else
            {
                Debug.LogError($"[CommunicationsState] Failed to parse Send Mail to Ship cue: {data}");
            }
        }

        /// <summary>
        /// Deletes by the id given out when the mail was added.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdDeleteMail(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject<DeleteMailToShipCue>(data, out var cue))
            {
                mailList.RemoveId(cue.id);
            }
            else
            {
                Debug.LogError($"[CommunicationsState] Failed to parse Delete Mail to Ship cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdSetMailEncryption(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (JsonHelper.TryDeserializeObject<SetMailEncryptionCue>(data, out var cue))
            {
                // An unknown id is only a warning; the list is left as it was.
                if (!mailList.TrySetEncryptedById(cue.id, cue.value))
                {
                    Debug.LogWarning($"[CommunicationsState] Failed to find mail message {cue.id} to update encryption.");
                }
            }
            else
            {
                Debug.LogError($"[CommunicationsState] Failed to parse Set Mail Encryption cue: {data}");
            }
        }
        
        /// <summary>
        /// Forwards every change to the synced list as a signal tagged with this ship's id.
        /// </summary>
        private void OnMailListChanged(List<MailMessage> mailMessages)
        {
            Signals.Get<MailMessagesChangedSignal>().Dispatch(spawnedObject.Id, mailMessages);
        }

        /// <summary>
        /// Clears the list and restarts ids at 0, so mail added afterwards is numbered 0, 1, 2 and
        /// so on again.
        /// </summary>
        [Server]
        private void ResetMail()
        {
            mailList.Clear();
            _nextMailId = 0;
        }
        
        [Command(requiresAuthority = false)]
        private void CmdResetMail(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            ResetMail();
        }
        
        #region Saving

        /// <summary>
        /// Builds the snapshot from the list contents in order and hands it to the requester
        /// through the callback instead of returning it.
        /// </summary>
        private void OnSaveMailDataRequested(Action<MailSaveData> callback)
        {
            MailSaveData saveData = new MailSaveData();
            List<MailMessageSaveData> messages = new List<MailMessageSaveData>();
            foreach (var mail in mailList.Contents)
            {
                var newEntry = new MailMessageSaveData()
                { // We don't save the ID or AlreadyRead because they are generated on load and ImGui respectively.
                    sender = mail.Sender,
                    subject = mail.Subject,
                    body = mail.Body,
                    encrypted = mail.encrypted
                };
                messages.Add(newEntry);
            }

            saveData.messages = messages;
            callback.Invoke(saveData);
        }

        /// <summary>
        /// Runs only on the server and only for the player ship. It replaces the current mail:
        /// after the reset, messages are added again in saved order, so their ids become 0 up to
        /// count minus 1 no matter what they were when saved.
        /// </summary>
        private void OnLoadMailDataRequested(MailSaveData data, LoadSnapshotOptions options)
        {
            if (!isServer) return;

            // Only load mail for the player ship
            if (!options.playerShip)
            {
                return;
            }
                
            ResetMail();
            foreach (var mail in data.messages)
            {
                Debug.Log($"Loading mail message from save data. Sender = {mail.sender}, Subject = {mail.subject}, Encrypted = {mail.encrypted}, Body = {mail.body}");
                SendMailToShip(mail.encrypted, mail.sender, mail.subject, mail.body);
            }
        }

        /// <summary>
        /// Saves only the maximum range; the current range is derived from it and is not stored.
        /// </summary>
        private void OnSaveMaxCommRangeRequested(Action<float> callback)
        {
            callback.Invoke(maxCommRange);
        }

        /// <summary>
        /// Same server and player-ship guards as mail loading. Going through SetMaxCommRange clamps
        /// negatives and refreshes the current range.
        /// </summary>
        private void OnLoadMaxCommRangeRequested(float value, LoadSnapshotOptions options)
        {
            if (!isServer) return;

            // Only load comm range for the player ship
            if (!options.playerShip)
            {
                return;
            }

            SetMaxCommRange(value);
        }

        #endregion
        #endregion

        #region Network Messages

        /// <summary>
        /// JSON payload for CmdSetCallStatus; status is matched by ParseCallStatus.
        /// </summary>
        [Serializable]
        public class SetCallStatusCue
        {
            public string status;
            public string otherParty;
        }

        /// <summary>
        /// JSON payload for CmdSendMailToShip; empty text fields get placeholder text.
        /// </summary>
        [Serializable]
        public class SendMailToShipCue
        {
            public string sender;
            public string subject;
            public string body;
            public bool encrypted;
        }
        
        /// <summary>
        /// Payload naming the mail id to delete.
        /// </summary>
        [Serializable]
        public class DeleteMailToShipCue
        {
            public int id;
        }
        
        /// <summary>
        /// Payload naming a mail id and its new encrypted flag.
        /// </summary>
        [Serializable]
        public class SetMailEncryptionCue
        {
            public int id;
            public bool value;
        }
        
        #endregion
    }
}
