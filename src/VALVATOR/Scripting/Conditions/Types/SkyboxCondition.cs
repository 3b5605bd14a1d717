using System;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using deVoid.Utils;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Scripting.Conditions.Types
{
    /// <summary>
    /// True when the active skybox identifier matches:
    /// <code>
    /// { "$type": "Skybox", "Skybox": "starmap" }
    /// </code>
    /// Routes the read through <see cref="RequestSkyboxSignal"/>.
    /// Comparison is case-insensitive ordinal — matches the convention
    /// used by <see cref="PreviousStarMapLocationCondition"/>.
    /// </summary>
    public sealed class SkyboxCondition : ConditionBase
    {
        private readonly string _skybox;

        public SkyboxCondition(JObject json)
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            // A missing, empty or whitespace-only Skybox throws at load time.
            _skybox = (string)json["Skybox"];
            if (string.IsNullOrWhiteSpace(_skybox))
            {
                throw new ArgumentException(
                    "Skybox is required.",
                    nameof(json));
            }
        }

        public override UniTask<bool> Evaluate(ConditionContext context)
        {
            // Stays empty unless a responder invokes the callback before Dispatch returns. An
            // empty value never matches.
            string skybox = string.Empty;
            Signals.Get<RequestSkyboxSignal>().Dispatch(value =>
            {
                skybox = value;
            });

            // Case-insensitive ordinal, so a reported "StarMap" matches a configured "starmap".
            return UniTask.FromResult(
                !string.IsNullOrWhiteSpace(skybox)
                && skybox.Equals(_skybox, StringComparison.OrdinalIgnoreCase));
        }
    }
}
