/*
 * Carries condition evaluation from clients to the server over Mirror and back. A client-side
 * signal carrying request JSON is forwarded as a command. The server checks size and shape,
 * rebuilds the condition through ConditionRegistry, evaluates it, and answers only the sending
 * connection through a target RPC, which re-raises the result as a response signal keyed by
 * request id. Any rejection or failure answers false.
 */
using System;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Mirror;
using Newtonsoft.Json.Linq;
using Template.Scripts.Utilities;

namespace VALVATOR.Scripting.Conditions
{
    public class ConditionRelay : NetworkBehaviour
    {
        /// <summary>
        /// Upper bound, in characters, on the request string the server will parse.
        /// </summary>
        private const int MaxRequestLength = 32768;

        private void Awake()
        {
            Signals.Get<RequestConditionEvaluationSignal>().AddListener(OnEvaluationRequested);
        }

        private void OnDestroy()
        {
            Signals.Get<RequestConditionEvaluationSignal>().RemoveListener(OnEvaluationRequested);
        }

        private void OnEvaluationRequested(string requestJson)
        {
            // Only a client instance can send the command; elsewhere the request is dropped and
            // the waiting caller times out.
            if (!isClient)
            {
                return;
            }

            CmdEvaluateCondition(requestJson);
        }

        /// <summary>
        /// requiresAuthority = false lets any client invoke this; Mirror fills sender with the
        /// calling connection.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdEvaluateCondition(string requestJson, NetworkConnectionToClient sender = null)
        {
            // Read before validation so that rejection replies also carry the caller's id, when it
            // can be parsed.
            var requestId = TryGetRequestId(requestJson);

            if (sender == null)
            {
                UnityEngine.Debug.LogError("[ConditionRelay] Condition request has no client connection.");
                return;
            }

            // A reply with a null id matches no pending request in ConditionUtilities, so that
            // caller ends by timeout instead.
            if (string.IsNullOrEmpty(requestId) || requestJson == null || requestJson.Length > MaxRequestLength)
            {
                TargetConditionEvaluationResult(sender, requestId, false);
                return;
            }

            if (!JsonHelper.TryDeserializeObject(requestJson, out EvaluationRequest request) ||
                request == null ||
                string.IsNullOrEmpty(request.conditionType) ||
                string.IsNullOrEmpty(request.condition))
            {
                UnityEngine.Debug.LogError("[ConditionRelay] Failed to parse condition request or condition JSON is missing.");
                TargetConditionEvaluationResult(sender, requestId, false);
                return;
            }

            EvaluateOnServer(request, sender).Forget();
        }

        private async UniTaskVoid EvaluateOnServer(EvaluationRequest request, NetworkConnectionToClient sender)
        {
            var result = false;

            try
            {
                // The condition arrives as a nested JSON string and is parsed a second time here.
                if (!JsonHelper.TryDeserializeObject(request.condition, out JObject conditionJson))
                {
                    throw new InvalidOperationException("Condition JSON could not be deserialized.");
                }

                // Case-insensitive check that the declared type agrees with the embedded
                // condition, so "Counter" against "counter" passes.
                if (!string.Equals((string)conditionJson["ConditionType"], request.conditionType, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Condition request type does not match condition JSON.");
                }

                var condition = ConditionRegistry.Deserialize(conditionJson);

                // Server-side requests carry no instigator.
                var context = new ConditionContext(request.conditionType, request.targetObjectId, null);

                result = await condition.Evaluate(context);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[ConditionRelay] Server condition evaluation failed: {e}");
            }

            // Sent after the try block, so the client gets an answer, false, even when parsing or
            // evaluation threw.
            TargetConditionEvaluationResult(sender, request.requestId, result);
        }

        [TargetRpc]
        private void TargetConditionEvaluationResult(NetworkConnectionToClient target, string requestId, bool result)
        {
            // Runs only on the targeted client and passes the result to signal listeners.
            Signals.Get<ConditionEvaluationResponseSignal>().Dispatch(new ConditionEvaluationResponse
            {
                RequestId = requestId,
                Result = result
            });
        }

        /// <summary>
        /// Returns null for empty, oversized or unparsable input, or when requestId is absent.
        /// </summary>
        private static string TryGetRequestId(string requestJson)
        {
            if (string.IsNullOrEmpty(requestJson) || requestJson.Length > MaxRequestLength)
            {
                return null;
            }

            return JsonHelper.TryDeserializeObject(requestJson, out JObject request)
                ? (string)request["requestId"]
                : null;
        }

        /// <summary>
        /// Field names must match the anonymous object keys serialized by ConditionUtilities.
        /// </summary>
        [Serializable]
        private sealed class EvaluationRequest
        {
            public string requestId;
            public string conditionType;
            public string condition;
            public int targetObjectId;
        }
    }

    public sealed class ConditionEvaluationResponse
    {
        public string RequestId;
        public bool Result;
    }

    public class RequestConditionEvaluationSignal : deVoid.Utils.ASignal<string>
    {
    }

    public class ConditionEvaluationResponseSignal : deVoid.Utils.ASignal<ConditionEvaluationResponse>
    {
    }
}
