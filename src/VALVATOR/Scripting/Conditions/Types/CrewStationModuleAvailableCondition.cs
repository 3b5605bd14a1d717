/*
 * True when the module named by the required ModuleId is reported available through a request
 * signal.
 */
using System;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class CrewStationModuleAvailableCondition : ConditionBase
    {
        private readonly string _moduleId;

        public CrewStationModuleAvailableCondition(JObject json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            // A missing or blank ModuleId throws during construction rather than at evaluation.
            _moduleId = (string)json["ModuleId"];
            if (string.IsNullOrWhiteSpace(_moduleId))
            {
                throw new ArgumentException("ModuleId is required.", nameof(json));
            }
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            var moduleAvailable = false;
            // Defaults to false, so no reply during Dispatch counts as unavailable.
            Signals.Get<RequestCrewStationModuleAvailableSignal>().Dispatch(_moduleId, value => moduleAvailable = value);
            
            return UniTask.FromResult(moduleAvailable);
        }
    }
}
