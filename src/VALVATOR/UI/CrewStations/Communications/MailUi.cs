/*
 * Lists the assigned ship's mail messages on a fixed pool of toggles and feeds the selected
 * message to the cryptology view. Each MailMessagesChangedSignal for that ship replaces the stored
 * list and rebuilds the toggles. Only as many messages as there are toggles are shown, and
 * listeners are bound again for each message. The selection is kept by MessageId while that
 * message is still shown, and otherwise moves to the first message. With no messages the group may
 * be all off and the cryptology view shows its empty window.
 */
using System.Collections.Generic;
using deVoid.Utils;
using VALVATOR.Audio;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Ship.Shared;
using EditorAttributes;
using Template.Scripts.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Communications
{
    public class MailUi : MonoBehaviour
    {
        [SerializeField]
        private CommunicationsAntenna communicationsAntenna;
        
        [SerializeField] 
        private CryptologyUi cryptologyUi;

        [SerializeField] 
        private ToggleGroup toggleGroup;
        
        [SerializeField] 
        private List<MailToggleUi> mailToggles;
        
        [Space(10)]
        [SerializeField] 
        [ReadOnly]
        private List<MailMessage> mail = new List<MailMessage>();

        /// <summary>
        /// MessageId of the selected message, or -1 when nothing is selected.
        /// </summary>
        private int _selectedMailId = -1;

        /// <summary>
        /// Subscribes in Awake and unsubscribes in OnDestroy, so mail updates are received even
        /// while the object is disabled.
        /// </summary>
        private void Awake()
        {
            foreach (var mailToggle in mailToggles)
            {
                mailToggle.Toggle.onValueChanged.RemoveAllListeners();
                mailToggle.SetActive(false);
            }

            Signals.Get<MailMessagesChangedSignal>().AddListener(OnMailChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<MailMessagesChangedSignal>().RemoveListener(OnMailChanged);
        }

        private void OnMailChanged(int targetObjectId, List<MailMessage> value)
        {
            if (targetObjectId != communicationsAntenna.AssignedShip.Id)
                return;
            // The list from the signal is stored by reference.
            mail = value;
            RefreshUi();
        }

        /// <summary>
        /// Every toggle is first hidden and stripped of its listeners, so toggles beyond the new
        /// message count stay hidden and no listener bound to an earlier message remains.
        /// </summary>
        private void RefreshUi()
        {
            foreach (var mailToggle in mailToggles)
            {
                mailToggle.Toggle.onValueChanged.RemoveAllListeners();
                mailToggle.SetActive(false);
            }

            var maxMessages = Mathf.Min(mail.Count, mailToggles.Count);
            
            if (maxMessages <= 0)
            {
                ClearSelection();
                return;
            }
            
            var selectedIndex = -1;
            
            for (var i = 0; i < maxMessages; i++)
            {
                var mailToggle = mailToggles[i];
                var message = mail[i];

                mailToggle.SetActive(true);
                mailToggle.Set(
                    TextUtility.RemoveBracketedText(message.Sender).ToUpper(), 
                    message.Subject.ToUpper(),
                    message.MessageId == _selectedMailId);
                
                // The lambda captures this iteration's message, so each toggle opens its own
                // message.
                mailToggle.Toggle.onValueChanged.AddListener((bool isOn) =>
                {
                    OnMailToggleValueChanged(message, isOn);
                });
                
                if (message.MessageId == _selectedMailId)
                {
                    selectedIndex = i;
                }
            }
            
            // Nothing was selected: default to the first message and stop the group from switching
            // all toggles off.
            if (_selectedMailId == -1 && maxMessages > 0)
            {
                ApplySelection(mail[0]);
                // Unity's Toggle.isOn setter raises onValueChanged when the value changes, so this
                // can also run OnMailToggleValueChanged for the same message.
                mailToggles[0].Toggle.isOn = true;
                toggleGroup.allowSwitchOff = false;
                return;
            }

            // The selected message is no longer among those shown, for example because it was
            // removed or pushed past the last toggle, so the selection moves to the first message.
            if (_selectedMailId != -1 && selectedIndex == -1)
            {
                if (maxMessages > 0)
                {
                    var firstMessage = mail[0];
                    ApplySelection(firstMessage);
                    mailToggles[0].Toggle.isOn = true;
                    toggleGroup.allowSwitchOff = false;
                    return;
                }

                ClearSelection();
                return;
            }

            UpdateSelection(selectedIndex);
        }

        /// <summary>
        /// Off events are ignored. When another toggle turns on, the group turns the previous one
        /// off, and only the newly selected toggle plays the sound and loads its message.
        /// </summary>
        private void OnMailToggleValueChanged(MailMessage message, bool value)
        {
            if (!value)
                return;

            toggleGroup.allowSwitchOff = false;
            Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.MessageOpened);
            ApplySelection(message);
        }

        private void UpdateSelection(int index)
        {
            if (index < 0)
            {
                ClearSelection();
                return;
            }

            ApplySelection(mail[index]);
            mailToggles[index].Toggle.isOn = true;
        }

        private void ApplySelection(MailMessage message)
        {
            _selectedMailId = message.MessageId;
            cryptologyUi.LoadMessage(message);
        }

        private void ClearSelection()
        {
            // Switch-off is allowed first because a ToggleGroup that disallows it keeps its only
            // active toggle on.
            toggleGroup.allowSwitchOff = true;

            foreach (var mailToggle in mailToggles)
            {
                if (mailToggle.Toggle.isOn)
                    mailToggle.Toggle.isOn = false;
            }

            _selectedMailId = -1;
            cryptologyUi.ShowNoMessageWindow();
        }
    }
}
