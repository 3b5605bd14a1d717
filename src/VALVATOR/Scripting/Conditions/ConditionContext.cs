namespace VALVATOR.Scripting.Conditions
{
    /// <summary>
    /// Passed to every Evaluate call. ConditionRelay always sets InstigatorObjectId to null, so
    /// conditions must cope with it being absent.
    /// </summary>
    public readonly struct ConditionContext
    {
        public readonly string ConditionType;           // instance of condition
        public readonly int TargetObjectId;             // whom are we evaluating for
        public readonly int? InstigatorObjectId;        // why are we doing this (NPC/nullable)

        public ConditionContext(string conditionType, int targetObjectId, int? instigatorObjectId)
        {
            ConditionType = conditionType;
            TargetObjectId = targetObjectId;
            InstigatorObjectId = instigatorObjectId;
        }
    }
}
