/*
 * Holds the immutable outcome of one send, normally built through four factories that fix Outcome
 * and fill the matching fields. Delivered carries the rejected list, and Drop carries a reason.
 * Retry carries a reason plus an optional Retry-After and the auth and backpressure flags.
 * SplitRequired carries only the status and date.
 */
using System.Net.Http;

namespace ELM.Model.Diagnostics.Analytics
{
    // Outcome of one signed batch request, produced by HttpAnalyticsTransport.MapResponseAsync.
    public sealed class TransportResult
    {
        public TransportOutcome Outcome { get; init; }
        /// <summary>
        /// Null when no HTTP response was received, as for a timeout or a missing identity.
        /// </summary>
        public int? HttpStatus { get; init; }
        public TimeSpan? RetryAfter { get; init; }
        public DateTimeOffset? ServerDate { get; init; }
        public bool IsAuthFailure { get; init; }
        public bool IsBackpressure { get; init; }
        /// <summary>
        /// Empty for Delivered and SplitRequired; a null reason passed to Drop or Retry also
        /// becomes empty.
        /// </summary>
        public string Reason { get; init; } = "";
        /// <summary>
        /// Never null from the factories: Delivered replaces a null list with an empty one, and the
        /// others keep this default.
        /// </summary>
        public IReadOnlyList<RejectedEvent> Rejected { get; init; } = Array.Empty<RejectedEvent>();

        public static TransportResult Delivered(int status, IReadOnlyList<RejectedEvent> rejected = null, DateTimeOffset? date = null)
            => new TransportResult { Outcome = TransportOutcome.Delivered, HttpStatus = status, ServerDate = date, Rejected = rejected ?? Array.Empty<RejectedEvent>() };

        public static TransportResult Drop(int status, string reason, DateTimeOffset? date = null)
            => new TransportResult { Outcome = TransportOutcome.DropBatch, HttpStatus = status, ServerDate = date, Reason = reason ?? "" };

        public static TransportResult Retry(int? status, string reason, TimeSpan? retryAfter = null, DateTimeOffset? date = null, bool authFailure = false, bool backpressure = false)
            => new TransportResult { Outcome = TransportOutcome.RetryBackoff, HttpStatus = status, RetryAfter = retryAfter, ServerDate = date, IsAuthFailure = authFailure, IsBackpressure = backpressure, Reason = reason ?? "" };

        public static TransportResult SplitRequired(int status, DateTimeOffset? date = null)
            => new TransportResult { Outcome = TransportOutcome.Split, HttpStatus = status, ServerDate = date };
    }

    /// <summary>
    /// One event the server rejected: its index in the submitted array, its id and the reason.
    /// </summary>
    public sealed class RejectedEvent
    {
        /// <summary>
        /// These names match the snake_case keys of the rejected array in a 2xx reply body.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("index")]
        public int Index { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("event_id")]
        public string EventId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("reason")]
        public string Reason { get; set; }
    }
}
