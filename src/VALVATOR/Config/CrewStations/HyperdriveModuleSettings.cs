/*
 * Serializable hyperdrive module labels whose constants serve both as the field defaults and as
 * the fallbacks Validate restores.
 */
using System;

namespace VALVATOR.Config.CrewStations
{
    [Serializable]
    public class HyperdriveModuleSettings
    {
        public const string DefaultSelectDestinationLabel = "Select Destination";
        public const string DefaultChargeLabel = "Charge Hyperdrive";
        public const string DefaultPrepareLabel = "Prepare Crew";
        public const string DefaultJumpVerb = "Jump";

        public string selectDestinationLabel = DefaultSelectDestinationLabel;
        public string chargeLabel = DefaultChargeLabel;
        public string prepareLabel = DefaultPrepareLabel;
        public string jumpVerb = DefaultJumpVerb;

        /// <summary>
        /// Any label that is null, empty or whitespace reverts to its constant; for example a
        /// chargeLabel of "  " becomes "Charge Hyperdrive", while "Charge" is kept as it is.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(selectDestinationLabel)) selectDestinationLabel = DefaultSelectDestinationLabel;
            if (string.IsNullOrWhiteSpace(chargeLabel)) chargeLabel = DefaultChargeLabel;
            if (string.IsNullOrWhiteSpace(prepareLabel)) prepareLabel = DefaultPrepareLabel;
            if (string.IsNullOrWhiteSpace(jumpVerb)) jumpVerb = DefaultJumpVerb;
        }
    }
}
