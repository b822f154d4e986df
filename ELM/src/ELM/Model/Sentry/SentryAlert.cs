/*
 * Immutable record of one rule firing or recovering for a sensor, plus the EventArgs wrapper that
 * carries it to event handlers. The constructor turns each null string into an empty string, so
 * consumers can read every text property without null checks; Value, Severity, TimestampUtc and
 * IsRecovery are stored as given.
 */
using System;

namespace ELM.Model.Sentry
{
    public sealed class SentryAlert
    {
        public SentryAlert(string ruleId, string ruleName, SentrySeverity severity, string title, string message,
            string deviceUid, string gatewayKey, string sensorName, double value, DateTime timestampUtc, bool isRecovery)
        {
            RuleId = ruleId ?? "";
            RuleName = ruleName ?? "";
            Severity = severity;
            Title = title ?? "";
            Message = message ?? "";
            DeviceUid = deviceUid ?? "";
            GatewayKey = gatewayKey ?? "";
            SensorName = sensorName ?? "";
            Value = value;
            TimestampUtc = timestampUtc;
            IsRecovery = isRecovery;
        }

        public string RuleId { get; }
        public string RuleName { get; }
        public SentrySeverity Severity { get; }
        public string Title { get; }
        public string Message { get; }
        public string DeviceUid { get; }
        public string GatewayKey { get; }
        public string SensorName { get; }
        public double Value { get; }
        public DateTime TimestampUtc { get; }
        public bool IsRecovery { get; }
    }

    public sealed class SentryAlertEventArgs : EventArgs
    {
        public SentryAlertEventArgs(SentryAlert alert)
        {
            // Stored without a null check, unlike the alert's own string fields, so Alert is null
            // if null was passed.
            Alert = alert;
        }

        public SentryAlert Alert { get; }
    }
}
