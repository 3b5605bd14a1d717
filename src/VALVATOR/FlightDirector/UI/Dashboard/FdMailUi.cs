/*
 * Shows and edits the mail of the ship that communicationsAntenna is assigned to, switching
 * between a viewer panel and a compose panel. The local mail list is only replaced when a
 * MailMessagesChangedSignal for that ship arrives; each user action (send, delete, set encrypted,
 * show on viewscreen) goes out as a Cue targeted at the ship id instead of changing the list here.
 * RefreshUi picks the panel from _composing, and RefreshViewer rebuilds the pooled toggle rows and
 * restores or resets the selection held in _selectedMailId. Sender choices in the compose panel
 * follow the antenna's comm signals, added and removed by character name.
 */
using System.Collections.Generic;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.FlightDirector.UI.Dashboard;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship.Shared;
using VALVATOR.UI;
using deVoid.Utils;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    public class FdMailUi : MonoBehaviour
    {
        // Properties
        [SerializeField] private CommunicationsAntenna communicationsAntenna;
        [Header("Viewer")] [SerializeField] private GameObject viewerContainer;
        /// <summary>
        /// Fixed pool of row widgets; only the first min(mail.Count, mailToggles.Count) are shown,
        /// so mail beyond the pool size is never listed.
        /// </summary>
        [SerializeField] private List<MailToggleUi> mailToggles;
        [SerializeField] private ToggleGroup toggleGroup;
        [SerializeField] private GameObject messageContainer;
        [SerializeField] private TextMeshProUGUI body;
        [SerializeField] private Button newMailButton;
        [SerializeField] private Button deleteMailButton;
        [SerializeField] private Toggle encryptedToggle;
        [SerializeField] private Button displayOnViewscreenButton;
        [SerializeField] private string viewscreenStyle = "DataStream";

        [Header("Compose")] [SerializeField] private GameObject composeContainer;
        [SerializeField] private AutoCompleteComboBoxModified senderSelection;
        [SerializeField] private TMP_InputField subjectEntry;
        [SerializeField] private TMP_InputField bodyEntry;
        [SerializeField] private Toggle encryptionToggle;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button sendButton;

        /// <summary>
        /// Replaced wholesale by OnMailChanged; its order is the display order, and index 0 is the
        /// fallback selection in RefreshViewer.
        /// </summary>
        [SerializeField] [ReadOnly] private List<MailMessage> mail = new();

        // Variables
        private bool _composing;
        /// <summary>
        /// MessageId of the shown message, or -1 when none is selected; it outlives refreshes so
        /// the same message stays selected after the list changes.
        /// </summary>
        private int _selectedMailId = -1;

        /// <summary>
        /// Subscriptions exist only while enabled, so mail signals sent while this object is
        /// disabled are not received.
        /// </summary>
        private void OnEnable()
        {
            newMailButton.onClick.AddListener(OnNewMailButtonClicked);
            deleteMailButton.onClick.AddListener(OnDeleteMailButtonClicked);
            closeButton.onClick.AddListener(OnCloseButtonClicked);
            sendButton.onClick.AddListener(OnSendButtonClicked);
            displayOnViewscreenButton.onClick.AddListener(OnViewscreenButtonClicked);
            subjectEntry.onValueChanged.AddListener(OnComposeValueChanged);
            bodyEntry.onValueChanged.AddListener(OnComposeValueChanged);
            encryptedToggle.onValueChanged.AddListener(OnEncryptedToggleChanged);

            communicationsAntenna.OnCommSignalAddedEvent += OnCommSignalAdded;
            communicationsAntenna.OnCommSignalRemovedEvent += OnCommSignalRemoved;

            Signals.Get<MailMessagesChangedSignal>().AddListener(OnMailChanged);
        }

        private void OnDisable()
        {
            newMailButton.onClick.RemoveListener(OnNewMailButtonClicked);
            deleteMailButton.onClick.RemoveListener(OnDeleteMailButtonClicked);
            closeButton.onClick.RemoveListener(OnCloseButtonClicked);
            sendButton.onClick.RemoveListener(OnSendButtonClicked);
            displayOnViewscreenButton.onClick.RemoveListener(OnViewscreenButtonClicked);
            subjectEntry.onValueChanged.RemoveListener(OnComposeValueChanged);
            bodyEntry.onValueChanged.RemoveListener(OnComposeValueChanged);
            encryptedToggle.onValueChanged.RemoveListener(OnEncryptedToggleChanged);

            communicationsAntenna.OnCommSignalAddedEvent -= OnCommSignalAdded;
            communicationsAntenna.OnCommSignalRemovedEvent -= OnCommSignalRemoved;

            Signals.Get<MailMessagesChangedSignal>().RemoveListener(OnMailChanged);
        }

        private void Start()
        {
            // Unless a signal has already arrived, mail is empty here, so this just clears the
            // selection and hides the message panel.
            RefreshViewer();
        }

        private void OnMailChanged(int targetObjectId, List<MailMessage> value)
        {
            // The signal is shared by all ships; changes for other ships are ignored.
            if (targetObjectId != communicationsAntenna.AssignedShip.Id)
                return;

            mail = value;
            RefreshUi();
        }

        private void OnCommSignalAdded(SpawnedObject spawnedObject)
        {
            // Sender entries are keyed by character name, and removal matches by that same name.
            senderSelection.AddItem(spawnedObject.CharacterState.CharacterName);
        }

        private void OnCommSignalRemoved(SpawnedObject spawnedObject)
        {
            senderSelection.RemoveItem(spawnedObject.CharacterState.CharacterName);
        }

        private void OnNewMailButtonClicked()
        {
            _composing = true;
            RefreshUi();
        }

        private void OnDeleteMailButtonClicked()
        {
            // The list is not touched here; if a later MailMessagesChangedSignal arrives without
            // this message, RefreshViewer falls back to the first message.
            Cue.CreateAndExecute("Communications.DeleteMailToShip",
                new { id = _selectedMailId },
                communicationsAntenna.AssignedShip.Id
            );
        }

        private void OnEncryptedToggleChanged(bool value)
        {
            // ClearSelection sets _selectedMailId to -1 before resetting encryptedToggle, so that
            // reset returns here without a cue. ApplySelection sets the id first too, so a
            // selection change that flips the toggle does send this cue with the message's stored
            // value.
            if (_selectedMailId == -1)
                return;

            Cue.CreateAndExecute("Communications.SetMailEncrypted",
                new { id = _selectedMailId, value = value },
                communicationsAntenna.AssignedShip.Id
            );
        }

        private void RefreshUi()
        {
            viewerContainer.SetActive(!_composing);
            composeContainer.SetActive(_composing);

            // Only the visible panel is refreshed; a mail signal during composing just updates
            // mail, and the viewer is rebuilt from it when OnCloseButtonClicked clears _composing.
            if (_composing)
            {
                RefreshComposer();
            }
            else
            {
                RefreshViewer();
            }
        }

        private void RefreshViewer()
        {
            foreach (var toggleUi in mailToggles)
            {
                // Each refresh adds new closures, so old ones are removed first; otherwise a click
                // would also run handlers holding messages from earlier lists. Rows beyond the new
                // count stay hidden with no listeners.
                toggleUi.Toggle.onValueChanged.RemoveAllListeners();
                toggleUi.SetActive(false);
            }

            var count = Mathf.Min(mail.Count, mailToggles.Count);

            // No mail or no rows: the selection is reset.
            if (count <= 0)
            {
                ClearSelection();
                return;
            }

            var selectedIndex = -1;

            for (var i = 0; i < count; i++)
            {
                var toggleUi = mailToggles[i];
                var mailMessage = mail[i];

                toggleUi.SetActive(true);
                toggleUi.Set(mailMessage.Sender, mailMessage.Subject, mailMessage.MessageId == _selectedMailId);

                // Copied into locals so each closure captures this row's values; body and
                // encryption flag are snapshots until the next refresh.
                var messageId = mailMessage.MessageId;
                var bodyText = mailMessage.Body;
                var isEncrypted = mailMessage.encrypted;

                toggleUi.Toggle.onValueChanged.AddListener(isOn =>
                {
                    OnMailToggleValueChanged(messageId, bodyText, isEncrypted, isOn);
                });

                // Set without notify so rebuilding the rows doesn't fire the listener just added.
                toggleUi.Toggle.SetIsOnWithoutNotify(mailMessage.MessageId == _selectedMailId);

                if (mailMessage.MessageId == _selectedMailId)
                    selectedIndex = i;
            }

            // The remembered message is gone or sits past the pooled rows, so the first message is
            // selected instead. Example: selected id 7, new list ids [3, 5] → row 0 is turned on
            // and 3 becomes _selectedMailId.
            if (_selectedMailId != -1 && selectedIndex == -1)
            {
                var firstMail = mail[0];

                mailToggles[0].Toggle.SetIsOnWithoutNotify(true);
                // Once a row is selected the group may not switch every toggle off, so one message
                // stays selected.
                toggleGroup.allowSwitchOff = false;

                ApplySelection(
                    firstMail.MessageId,
                    firstMail.Body,
                    firstMail.encrypted);

                return;
            }

            if (selectedIndex >= 0)
            {
                var selectedMail = mail[selectedIndex];
                mailToggles[selectedIndex].Toggle.SetIsOnWithoutNotify(true);
                toggleGroup.allowSwitchOff = false;

                ApplySelection(
                    selectedMail.MessageId,
                    selectedMail.Body,
                    selectedMail.encrypted);
            }
            else
            {
                // Nothing was selected before (id -1), so no row is picked automatically.
                ClearSelection();
            }
        }

        private void OnMailToggleValueChanged(int messageId, string bodyText, bool isEncrypted, bool value)
        {
            // Off events are ignored; only the row being turned on changes the selection.
            if (!value)
                return;

            toggleGroup.allowSwitchOff = false;
            ApplySelection(messageId, bodyText, isEncrypted);
        }

        private void ApplySelection(int messageId, string bodyText, bool isEncrypted)
        {
            _selectedMailId = messageId;
            // A null body shows as empty text.
            body.SetText(bodyText ?? string.Empty);
            encryptedToggle.isOn = isEncrypted;
            // Kept hidden while composing or when no message is selected.
            messageContainer.SetActive(!_composing && _selectedMailId != -1);
        }

        private void ClearSelection()
        {
            // For toggles in toggleGroup, switching off the last one that is on is refused unless
            // allowSwitchOff is true, so it is set before the loop.
            toggleGroup.allowSwitchOff = true;

            foreach (var toggleUi in mailToggles)
            {
                if (toggleUi.Toggle.isOn)
                {
                    // This notifies the row listeners, which ignore off events.
                    toggleUi.Toggle.isOn = false;
                }
            }

            _selectedMailId = -1;
            body.SetText(string.Empty);
            encryptedToggle.isOn = false;
            messageContainer.SetActive(false);
        }

        private void RefreshComposer()
        {
            // Each time the compose panel opens, focus goes to the sender box and subject and body
            // start empty.
            senderSelection.Focus();
            subjectEntry.text = string.Empty;
            bodyEntry.text = string.Empty;
            UpdateSendButtonVisibility();
        }

        private void OnSendButtonClicked()
        {
            // Sender is whatever text the combo box holds; it isn't checked against the listed
            // names. The sent message only shows up in mail through a later signal.
            Cue.CreateAndExecute("Communications.SendMailToShip",
                new
                {
                    sender = senderSelection.Text,
                    subject = subjectEntry.text,
                    body = bodyEntry.text,
                    encrypted = encryptionToggle.isOn
                },
                communicationsAntenna.AssignedShip.Id
            );

            // Returns to the viewer right after the cue is issued.
            OnCloseButtonClicked();
        }

        private void OnCloseButtonClicked()
        {
            _composing = false;
            RefreshUi();
        }

        private void OnComposeValueChanged(string value)
        {
            UpdateSendButtonVisibility();
        }

        private void UpdateSendButtonVisibility()
        {
            // Send stays hidden until subject and body each have at least one character;
            // whitespace counts.
            sendButton.gameObject.SetActive(subjectEntry.text.Length > 0 && bodyEntry.text.Length > 0);
        }

        private void OnViewscreenButtonClicked()
        {
            // Linear search by the selected id; with -1 or an id not in mail nothing is sent.
            foreach (var mailMessage in mail)
            {
                if (mailMessage.messageId != _selectedMailId)
                    continue;

                // Two text lines: a header and the body. Example: sender "Ops", subject "Status"
                // gives "MESSAGE FROM Ops:\n\n> Status".
                var contentLines = new[]
                {
                    "MESSAGE FROM " + mailMessage.sender + ":\n\n" +
                    $"> {mailMessage.subject}",
                    mailMessage.body,
                };

                Cue.CreateAndExecute("Visuals.SetViewscreenOverlay",
                    new
                    {
                        type = "BeepAlert",
                        mode = "Video",
                        style = "DataStream",
                        contentType = "Text",
                        text = contentLines,
                        textColor = "#00ABFA",
                        vertAlignment = "Left",
                        horizAlignment = "Middle",
                        isUIOnly = true,
                        locked = true
                    },
                    communicationsAntenna.AssignedShip.Id
                );

                // Only the first matching message is sent.
                return;
            }
        }
    }
}
