/*
 * True only when the station named by the required CrewStationId is reported as both found and
 * logged in.
 */
using System;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes.Messaging;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    public sealed class CrewStationLoggedInCondition : ConditionBase
    {
        private readonly string _crewStationId;

        public CrewStationLoggedInCondition(JObject json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            // A missing or blank id throws, which ConditionRegistry turns into a permanently false
            // condition.
            _crewStationId = (string)json["CrewStationId"];
            if (string.IsNullOrWhiteSpace(_crewStationId))
            {
                throw new ArgumentException("CrewStationId is required.", nameof(json));
            }
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            var found = false;
            var isLoggedIn = false;

            // The callback must run during Dispatch; a late or absent reply leaves both flags
            // false.
            Signals.Get<RequestCrewStationLoggedInStateSignal>().Dispatch(_crewStationId, (valueFound, value) =>
            {
                found = valueFound;
                isLoggedIn = value;
            });

            // An unknown station yields false whatever its logged-in value.
            return UniTask.FromResult(found && isLoggedIn);
        }
    }
}
