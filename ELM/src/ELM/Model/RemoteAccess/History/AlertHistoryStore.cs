/*
 * Keeps a log of alerts in daily JSON-lines files, with AlertRecord as the stored row. Record
 * turns a SentryAlert into a row, either when called directly or when wired to a SentryRuleEngine
 * by Attach. An acknowledgement does not edit the original row; Acknowledge appends an extra row
 * whose AcknowledgesId holds the target's Id. QueryAlerts reads a window back and splits it into
 * plain alerts and the set of acknowledged ids, so a caller marks an alert as acknowledged by
 * looking up its Id in that set.
 */
namespace ELM.Model.RemoteAccess.History
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.Json.Serialization;
    using ELM.Model.RemoteAccess.Storage;
    using ELM.Model.Sentry;

    public sealed class AlertRecord : ITimestampedRecord
    {
        [JsonPropertyName("ts")]
        public DateTime TimestampUtc { get; set; }

        [JsonPropertyName("ruleId")]
        public string RuleId { get; set; } = "";

        [JsonPropertyName("rule")]
        public string RuleName { get; set; } = "";

        [JsonPropertyName("severity")]
        public string Severity { get; set; } = "";

        [JsonPropertyName("title")]
        public string Title { get; set; } = "";

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";

        [JsonPropertyName("uid")]
        public string DeviceUid { get; set; } = "";

        [JsonPropertyName("gateway")]
        public string GatewayKey { get; set; } = "";

        [JsonPropertyName("sensor")]
        public string SensorName { get; set; } = "";

        [JsonPropertyName("value")]
        public double Value { get; set; }

        /// <summary>
        /// Whether this alert reports the cause clearing.
        /// </summary>
        [JsonPropertyName("recovery")]
        public bool IsRecovery { get; set; }

        /// <summary>
        /// The user who acknowledged the alert referenced by <see cref="AcknowledgesId"/>.
        /// </summary>
        [JsonPropertyName("ackBy")]
        public string AcknowledgedBy { get; set; }

        /// <summary>
        /// The <see cref="Id"/> this acknowledgement record refers to.
        /// </summary>
        [JsonPropertyName("ackOf")]
        public string AcknowledgesId { get; set; }

        /// <summary>
        /// Computed and never stored. The id joins rule id, device uid, gateway key and the
        /// round-trip ("o") timestamp with '|'. It stays the same across reloads only while those
        /// four values do, and acknowledgement rows point to alerts by this exact string.
        /// </summary>
        [JsonIgnore]
        public string Id
        {
            get { return RuleId + "|" + DeviceUid + "|" + GatewayKey + "|" + TimestampUtc.ToString("o", CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// Alert history, stored as daily JSON-lines files.
    /// </summary>
    public sealed class AlertHistoryStore : DailyJsonlStore<AlertRecord>
    {
        public AlertHistoryStore(string directory = null)
            : base(directory ?? RemoteAccessPaths.AlertDirectory, "RA-Alerts")
        {
        }

        /// <summary>
        /// Records every alert the engine raises. Returns the handler that was registered.
        /// </summary>
        public EventHandler<SentryAlertEventArgs> Attach(SentryRuleEngine engine)
        {
            // A null engine subscribes nothing and returns null.
            if (engine == null) return null;

            EventHandler<SentryAlertEventArgs> handler = delegate (object sender, SentryAlertEventArgs e)
            {
                if (e == null || e.Alert == null) return;
                Record(e.Alert);
            };

            // The returned delegate is the one added here, so passing it to AlertRaised -= later
            // detaches the store.
            engine.AlertRaised += handler;
            return handler;
        }

        public void Record(SentryAlert alert)
        {
            if (alert == null) return;

            // Null strings become empty, and a default(DateTime) timestamp is replaced by the
            // store's UtcNow(). Severity is stored by its enum name.
            Append(new AlertRecord
            {
                TimestampUtc = alert.TimestampUtc == default(DateTime) ? UtcNow() : alert.TimestampUtc,
                RuleId = alert.RuleId ?? "",
                RuleName = alert.RuleName ?? "",
                Severity = alert.Severity.ToString(),
                Title = alert.Title ?? "",
                Message = alert.Message ?? "",
                DeviceUid = alert.DeviceUid ?? "",
                GatewayKey = alert.GatewayKey ?? "",
                SensorName = alert.SensorName ?? "",
                Value = alert.Value,
                IsRecovery = alert.IsRecovery
            });
        }

        /// <summary>
        /// Acknowledge <paramref name="alertId"/> on behalf of <paramref name="userName"/> by
        /// appending an acknowledgement record.
        /// </summary>
        public void Acknowledge(string alertId, string userName)
        {
            // Empty ids are dropped. The row leaves rule, device and gateway empty; only its
            // non-empty AcknowledgesId marks it, which is the test QueryAlerts uses.
            if (string.IsNullOrEmpty(alertId)) return;

            Append(new AlertRecord
            {
                TimestampUtc = UtcNow(),
                Title = "Acknowledged",
                AcknowledgedBy = userName ?? "",
                AcknowledgesId = alertId
            });
        }

        /// <summary>
        /// Query alerts, separating out the ids acknowledged by records in the window.
        /// </summary>
        public IReadOnlyList<AlertRecord> QueryAlerts(
            DateTime fromUtc,
            DateTime toUtc,
            int limit,
            out HashSet<string> acknowledgedIds)
        {
            // Acknowledgement rows come back mixed with alerts but are not counted toward limit,
            // so a wider count is passed. For example, limit 50 passes max(100, 250) = 250 and
            // limit 500 passes max(1000, 700) = 1000.
            var all = Query(fromUtc, toUtc, Math.Max(limit * 2, limit + 200), null);

            acknowledgedIds = new HashSet<string>(StringComparer.Ordinal);
            var alerts = new List<AlertRecord>();

            for (int i = 0; i < all.Count; i++)
            {
                var r = all[i];
                // Every acknowledgement row read feeds the set, even after the alert list is full.
                if (!string.IsNullOrEmpty(r.AcknowledgesId))
                {
                    acknowledgedIds.Add(r.AcknowledgesId);
                    continue;
                }

                // Alerts keep the order Query returned and stop at limit. A limit of zero or less
                // gives an empty list, but the id set is still filled.
                if (alerts.Count < limit) alerts.Add(r);
            }

            return alerts;
        }
    }
}
