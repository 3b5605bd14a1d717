/*
 * Lets game code evaluate a condition on the server by awaiting one request and response round
 * trip over signals. Each call tags its request with a fresh id and listens for responses with
 * that id. It resolves false on serialization failure, exception or timeout.
 */
using System;
using Cysharp.Threading.Tasks;
using Template.Scripts.Utilities;
using UnityEngine;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions
{
    public static class ConditionUtilities
    {
        /// <summary>
        /// If no reply arrives within this time, a timeout warning is logged and the call returns
        /// false.
        /// </summary>
        private const double EvaluationTimeoutSeconds = 2.0;

        public static async UniTask<bool> EvaluateAsync(JObject condition, int targetObjectId)
        {
            // 32 hex digits with no hyphens, new for each call, used to pick this call's reply out
            // of all responses.
            var requestId = Guid.NewGuid().ToString("N");
            var completion = new UniTaskCompletionSource<bool>();

            void OnResponse(ConditionEvaluationResponse response)
            {
                if (response.RequestId == requestId)
                {
                    completion.TrySetResult(response.Result);
                }
            }

            try
            {
                if (!JsonHelper.TrySerializeObject(new
                    {
                        requestId,
                        conditionType = (string)condition["ConditionType"],
                        condition = condition.ToString(),
                        targetObjectId
                    }, out var requestJson))
                {
                    Debug.LogError("[ConditionUtilities] Failed to serialize condition evaluation request.");
                    return false;
                }

                // Subscribed before dispatch so that a reply raised during Dispatch itself is not
                // missed.
                Signals.Get<ConditionEvaluationResponseSignal>().AddListener(OnResponse);

                Signals.Get<RequestConditionEvaluationSignal>().Dispatch(requestJson);

                // SuppressCancellationThrow reports the timeout as IsCanceled instead of throwing
                // an exception.
                var result = await completion.Task
                    .Timeout(TimeSpan.FromSeconds(EvaluationTimeoutSeconds))
                    .SuppressCancellationThrow();

                if (result.IsCanceled)
                {
                    Debug.LogWarning($"[ConditionUtilities] Condition evaluation timed out for request '{requestId}'.");
                    return false;
                }

                return result.Result;
            }
            catch (Exception e)
            {
                Debug.LogError($"[ConditionUtilities] Condition evaluation failed: {e}");
                return false;
            }
            finally
            {
                // Runs on every exit path, so no handler outlives its call.
                Signals.Get<ConditionEvaluationResponseSignal>().RemoveListener(OnResponse);
            }
        }
    }
}
