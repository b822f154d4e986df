namespace ELM.Model.Sentry
{
    /// <summary>
    /// Names a rule's kind for analytics, so rule events carry a short stable category instead of the
    /// enum's display name.
    /// </summary>
    public static class SentryTelemetry
    {
        public static string RuleType(SentryRuleKind kind)
        {
            switch (kind)
            {
                case SentryRuleKind.DeviceOffline:
                    return "device_offline";
                default:
                    return "sensor_threshold";
            }
        }
    }
}
