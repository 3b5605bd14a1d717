/*
 * Shows this ship's call status on the viewscreen: a status label plus the other party's name in
 * upper case. A call status signal for this ship's id sets both texts. The panel is shown for
 * in-progress, incoming or outgoing calls and hidden otherwise. Like the alert controller, it
 * calls Show or Hide only when visibility flips.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using Template.Scripts.UI;
using TMPro;
using UnityEngine;

namespace VALVATOR.Visuals
{
    public class ViewscreenCallStatusController : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;

        /// <summary>
        /// Serialized label texts, one per active CallStatus value.
        /// </summary>
        [Header("Call Status Strings")]
        [SerializeField] private string callInProgress = "CALL IN PROGRESS WITH:";
        [SerializeField] private string incomingCall = "INCOMING CALL FROM:";
        [SerializeField] private string outgoingCall = "CALLING:";
        
        [SerializeField] private ShowAndHideEffect showAndHideEffect;

        [SerializeField] private TextMeshProUGUI callStatusText;

        [SerializeField] private TextMeshProUGUI otherPartyText;

        /// <summary>
        /// Read-only copies of the last signal, kept for display in the inspector.
        /// </summary>
        [SerializeField, Space(10), ReadOnly] private CallStatus callStatus;

        [SerializeField, ReadOnly] private string otherParty;
        
        private void Start()
        {
            // Start runs after Awake, so the texts start blank even though the listener is already
            // registered.
            callStatusText.text = "";
            otherPartyText.text = "";
        }

        private void Awake()
        {
            Signals.Get<CallStatusChangedSignal>().AddListener(OnCallStatusChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<CallStatusChangedSignal>().RemoveListener(OnCallStatusChanged);
        }

        private bool _prevVisible;
        
        private void OnCallStatusChanged(int targetObjectId, CallStatus newCallStatus, string newOtherParty)
        {
            if (targetObjectId != assignedShip.Id) return;
            
            callStatus = newCallStatus;
            // A name containing "(Unidentified) " anywhere is replaced outright. Any other name
            // has its leading bracketed tag stripped.
            otherParty = newOtherParty.Contains("(Unidentified) ") ? "Unidentified Object" : RemoveBracketedText(newOtherParty);

            // The name text is updated for every status, including None. With None the panel
            // hides, but the text stays set.
            otherPartyText.text = otherParty.ToUpper(CultureInfo.CurrentCulture);

            var visible = false;
            
            switch (callStatus)
            {
                case CallStatus.InProgress:
                    callStatusText.text = callInProgress;
                    visible = true;
                    break;
                case CallStatus.Incoming:
                    callStatusText.text = incomingCall;
                    visible = true;
                    break;
                case CallStatus.Outgoing:
                    callStatusText.text = outgoingCall;
                    visible = true;
                    break;
                // None and any unlisted value clear the label and leave visible false.
                case CallStatus.None:
                default:
                    callStatusText.text = "";
                    break;
            }
            
            // Moving between two active states, such as Incoming to InProgress, only changes the
            // label and does not replay the show effect.
            var shouldTrigger = visible != _prevVisible;
            _prevVisible = visible;
            if (!shouldTrigger) return;
            
            if (visible)
                showAndHideEffect.Show();
            else
                showAndHideEffect.Hide();
        }

        private static string RemoveBracketedText(string text)
        {
            // Removes only one leading "[...]" tag and the whitespace around it. For example "
            // [TAG] Name" becomes "Name", while "Name [TAG]" is left unchanged.
            return Regex.Replace(text, @"^\s*\[[^]]*\]\s*", "");
        }
    }
}
