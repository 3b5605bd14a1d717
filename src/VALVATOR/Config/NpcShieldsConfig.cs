/*
 * Shields reuse the health block's fields and inherit its AssignDefaults, so unset shields get a
 * value of 100, a max of 100, regen of 1 and regen enabled.
 */
namespace VALVATOR.Config
{
    [System.Serializable]
    public class NpcShieldsConfig : NpcHealthConfig
    {

        // This derived class exists to provide semantic separation from health in the JSON data
        public static new NpcShieldsConfig Merge(NpcShieldsConfig template, NpcShieldsConfig child)
        {
            if (template == null && child == null) return null;
            if (template == null) return child;
            if (child == null) return template;

            // The new modifier hides the base Merge rather than overriding it. A call made through
            // NpcHealthConfig.Merge therefore builds a plain NpcHealthConfig.
            NpcShieldsConfig merged = new NpcShieldsConfig();

            merged.Value = child.Value ?? template.Value;
            merged.MaxValue = child.MaxValue ?? template.MaxValue;
            merged.RegenPerSecond = child.RegenPerSecond ?? template.RegenPerSecond;
            merged.RegenEnabled = child.RegenEnabled ?? template.RegenEnabled;

            return merged;
        }
    }
}
