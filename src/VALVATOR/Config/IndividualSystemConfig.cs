using System;

namespace VALVATOR.Config
{
    /// <summary>
    /// The starting power and health (0 to 100) of one ship system, named by its id (e.g. "Shields", "Stealth").
    /// </summary>
    [Serializable]
    public class IndividualSystemConfig
    {
        /// <summary>
        /// SystemsConfig.Validate drops entries with a blank id and clamps power and health to 0 to
        /// 100.
        /// </summary>
        public string id = "";
        public float initialPower = 50f;
        public float initialHealth = 100f;
    }
}
