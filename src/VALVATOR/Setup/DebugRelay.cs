/*
 * Relays debug text from any client through the server to every client's log. Awake binds
 * DebugLogCommandSignal to a Mirror command that needs no authority, so any client can send. The
 * server reads a JSON string cue from the payload and broadcasts its value through a ClientRpc.
 * OnDestroy removes both listeners again.
 */
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using deVoid.Utils;
using Template.Scripts.Utilities;
using Mirror;
using UnityEngine;

namespace VALVATOR.Setup
{
    public class DebugRelay : NetworkBehaviour
    {
        private void Awake()
        {
            Signals.Get<DebugLogCommandSignal>().AddListener(CmdDebugLog);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        private void OnDestroy()
        {
            Signals.Get<DebugLogCommandSignal>().RemoveListener(CmdDebugLog);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }

        private void RefreshHooks(int targetObjectId)
        {
        }

        [Command(requiresAuthority = false)]
        private void CmdDebugLog(string data)
        {
            // Only a payload that parses as a string cue is broadcast; anything else is logged as
            // an error on the server alone and goes to no client.
            if (JsonHelper.TryDeserializeObject(data, out MultipurposeStringValueCue cue))
            {
                ClientRpcDebugLog(cue.value);
                return;
            }

            Debug.LogError("[TimeController] Failed to parse Set Time Running cue: " + data);
        }

        [ClientRpc]
        private void ClientRpcDebugLog(string data)
        {
            // Runs on every client, and on a host too, with the class name as a log prefix.
            Debug.Log("[" + nameof(DebugRelay) + "] " + data);
        }
    }
}
