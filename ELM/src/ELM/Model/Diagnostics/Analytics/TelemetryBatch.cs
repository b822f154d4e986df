/*
 * Sets the JSON shape of analytics data. AnalyticsEvent is what the queue writes into segment
 * files and what a batch carries, and TelemetryBatch wraps a list of events with the install's id
 * and person properties. JsonPropertyName fixes the snake_case wire names, so renaming a C#
 * property leaves the JSON unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ELM.Model.Diagnostics.Analytics
{
    /// <summary>
    /// One tracked event as queued and sent.
    /// </summary>
    public sealed class AnalyticsEvent
    {
        [JsonPropertyName("event_id")]
        public Guid EventId { get; set; }

        [JsonPropertyName("event")]
        public string Event { get; set; } = "";

        [JsonPropertyName("properties")]
        public Dictionary<string, object?>? Properties { get; set; }

        /// <summary>
        /// The queue reads this value as UTC when it finds a lease's oldest event, whatever Kind it
        /// carries.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// The body of one signed POST to the events endpoint.
    /// </summary>
    public sealed class TelemetryBatch
    {
        [JsonPropertyName("distinct_id")]
        public string DistinctId { get; set; } = "";

        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("batch_id")]
        public Guid BatchId { get; set; }

        /// <summary>
        /// Left null when no values are known, so no person properties are sent.
        /// </summary>
        [JsonPropertyName("person_properties")]
        public Dictionary<string, object?>? PersonProperties { get; set; }

        [JsonPropertyName("events")]
        public List<AnalyticsEvent> Events { get; set; } = new List<AnalyticsEvent>();
    }
}
