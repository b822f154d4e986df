namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// Property names events carry, so every caller reports them alike.
    /// </summary>
    public static class AnalyticsProperties
    {
        public const string Channel = "channel";
        public const string RuleType = "rule_type";
    }
}
