/*
 * Sends one telemetry batch as a signed HTTP POST and reduces the reply to a TransportResult.
 * SendAsync serializes the batch, optionally gzips it, and hashes the exact body bytes. It signs a
 * string built from that hash, a millisecond timestamp and the install id, then attaches key,
 * timestamp, instance and signature headers. Each response Date header updates a shared clock
 * offset that later timestamps add to the injected clock. MapResponseAsync turns the status into
 * deliver, drop, retry or split, and exceptions during the send come back as retries instead of
 * being thrown.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using ELM.Model.Telemetry;

namespace ELM.Model.Diagnostics.Analytics
{
    // The HTTP IAnalyticsTransport: POSTs a signed (HMAC) telemetry batch to the events
    // endpoint and maps the HTTP response to a TransportResult.
    public sealed class HttpAnalyticsTransport : IAnalyticsTransport, IDisposable
    {
        private const string LogCat = "TELEMETRY";

        /// <summary>
        /// Shape of a 2xx reply body; only the rejected list is read from it.
        /// </summary>
        private sealed class EventsResponseDto
        {
            [JsonPropertyName("rejected")]
            public List<RejectedEvent>? Rejected { get; set; }
        }

        private readonly HttpAnalyticsTransportOptions _options;
        private readonly HttpClient _httpClient;
        private readonly bool _disposeHandler;
        /// <summary>
        /// Server-minus-local clock difference in ticks, kept as a long so Interlocked can read and
        /// swap it atomically; zero until a response with a Date header arrives.
        /// </summary>
        private long _clockOffsetTicks;
        /// <summary>
        /// 0 until Dispose swaps it to 1, so only the first Dispose call disposes the client.
        /// </summary>
        private int _disposed;

        public HttpAnalyticsTransport(HttpAnalyticsTransportOptions options)
        {
            _options = options ?? new HttpAnalyticsTransportOptions();
            // The client disposes the handler only when it was created here; a handler supplied
            // through the options is left to whoever supplied it.
            _disposeHandler = (_options.Handler == null);
            var handler = _options.Handler ?? new HttpClientHandler();
            // A zero or negative configured timeout falls back to 30 seconds.
            _httpClient = new HttpClient(handler, disposeHandler: _disposeHandler)
            {
                Timeout = _options.Timeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(30) : _options.Timeout,
            };
        }

        public async Task<TransportResult> SendAsync(TelemetryBatch batch, CancellationToken cancellationToken)
        {
            // A null batch or a missing identity returns a retry with no HTTP status, so nothing
            // is sent and the caller does not drop the batch.
            if (batch == null)
                return TransportResult.Retry(null, "NullBatch");

            // No identity -> no request. The caller holds the batch untouched.
            var identity = _options.Identity;
            if (identity == null)
                return TransportResult.Retry(null, "NoIdentity");

            try
            {
                var rawJson = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(batch, TelemetryConstants.JsonOptions);
                // Gzip applies only when it is enabled and the JSON exceeds 512 bytes; a 400-byte
                // batch goes out raw even with UseGzip on.
                var compress = _options.UseGzip && rawJson.Length > 512;
                var bodyBytes = compress ? Gzip(rawJson) : rawJson;

                // The hash covers the bytes actually sent, so for a compressed body it is the hash
                // of the gzip output, not of the JSON.
                var batchSha = TelemetryConstants.Sha256Hex(bodyBytes);
                // Local clock plus the last observed server offset: if a previous response said
                // 10:00:05 while the clock read 10:00:00, this timestamp is shifted forward 5
                // seconds.
                var timestamp = _options.Clock() + ClockOffset();
                var timestampMs = timestamp.ToUnixTimeMilliseconds();
                var distinctId = identity.DistinctIdString;
                var stringToSign = TelemetryConstants.BuildStringToSign(batchSha, timestampMs, distinctId);
                // The identity computes the HMAC over the UTF-8 bytes of the string to sign, and
                // the signature is sent as lowercase hex.
                var signature = ToLowerHex(identity.ComputeHmacSha256(System.Text.Encoding.UTF8.GetBytes(stringToSign)));

                // A null endpoint in the options falls back to the constant events endpoint.
                using var request = new HttpRequestMessage(HttpMethod.Post, _options.EventsEndpoint ?? TelemetryConstants.EventsEndpoint);

                var content = new ByteArrayContent(bodyBytes);
                content.Headers.ContentType = new MediaTypeHeaderValue(TelemetryConstants.ContentType);
                if (compress)
                    content.Headers.ContentEncoding.Add(TelemetryConstants.ContentEncodingGzip);
                request.Content = content;

                // The timestamp and distinct id sent as headers are the same values that went into
                // the signed string.
                request.Headers.TryAddWithoutValidation(TelemetryConstants.HeaderApiKey, identity.ApiKey);
                request.Headers.TryAddWithoutValidation(TelemetryConstants.HeaderTimestamp, timestampMs.ToString(CultureInfo.InvariantCulture));
                request.Headers.TryAddWithoutValidation(TelemetryConstants.HeaderInstance, distinctId);
                request.Headers.TryAddWithoutValidation(TelemetryConstants.HeaderSignature, signature);

                // ResponseContentRead buffers the whole body before returning, so MapResponseAsync
                // can still read it.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken)
                    .ConfigureAwait(false);

                // The offset is refreshed on any status, including errors, whenever a Date header
                // is present.
                var responseDate = response.Headers.Date;
                if (responseDate != null)
                    UpdateClockOffset(responseDate.Value);

                return await MapResponseAsync(response, responseDate, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Request timed out or was cancelled.
                return TransportResult.Retry(null, "RequestTimedOut");
            }
            catch (HttpRequestException)
            {
                // Names only - never a header value, message text, or the raw exception.
                return TransportResult.Retry(null, "HttpRequestException");
            }
            catch (Exception ex)
            {
                // Any other exception is logged by type name only and still reported with the same
                // reason as a request failure.
                Log.EventWarn(LogCat, "ShipFailed", ("classShape", ex.GetType().Name));
                return TransportResult.Retry(null, "HttpRequestException");
            }
        }

        // The one place an HTTP status becomes an outcome.
        private async Task<TransportResult> MapResponseAsync(HttpResponseMessage response, DateTimeOffset? date, CancellationToken ct)
        {
            int status = (int)response.StatusCode;

            if (status >= 200 && status <= 299)
            {
                // Any 2xx counts as delivered, even when some individual events were rejected.
                IReadOnlyList<RejectedEvent> rejected = await TryParseRejectedAsync(response, ct).ConfigureAwait(false);
                return TransportResult.Delivered(status, rejected, date);
            }

            switch (status)
            {
                // 400 and 422 drop the batch as rejected, 403 drops it as a version rejection, and
                // 401 is retried but flagged as an auth failure.
                case 400:
                    return TransportResult.Drop(status, "RejectedBatch", date);
                case 401:
                    return TransportResult.Retry(status, "AuthRejected", null, date, authFailure: true);
                case 403:
                    return TransportResult.Drop(status, "VersionRejected", date);
                // 413 asks the caller to split the batch; no reason text is set.
                case 413:
                    return TransportResult.SplitRequired(status, date);
                case 422:
                {
                    return TransportResult.Drop(status, "RejectedBatch", date);
                }
                // 429 and 503 are retried as backpressure and carry any Retry-After delay.
                case 429:
                {
                    var retryAfter = ParseRetryAfter(response);
                    return TransportResult.Retry(status, "RateLimited", retryAfter, date, backpressure: true);
                }
                case 503:
                {
                    var retryAfter = ParseRetryAfter(response);
                    return TransportResult.Retry(status, "ServerBusy", retryAfter, date, backpressure: true);
                }
                case 500:
                case 502:
                case 504:
                    return TransportResult.Retry(status, "RetryBackoffHttp", null, date);
                // Other statuses: any 5xx retries (507, say), any other 4xx drops (404, say), and
                // anything below 400 outside 2xx drops as UnexpectedStatus.
                default:
                    if (status >= 500)
                        return TransportResult.Retry(status, "RetryBackoffHttp", null, date);
                    if (status >= 400)
                        return TransportResult.Drop(status, "RejectedBatch", date);
                    return TransportResult.Drop(status, "UnexpectedStatus", date);
            }
        }

        // 2xx body {"rejected":[{index,event_id,reason}]}; an empty or unparsable body is a
        // normal success with no rejected events.
        private static async Task<IReadOnlyList<RejectedEvent>> TryParseRejectedAsync(HttpResponseMessage response, CancellationToken ct)
        {
            try
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A blank body yields null, which TransportResult.Delivered turns into an empty
                // list.
                if (string.IsNullOrWhiteSpace(body))
                    return null;
                var parsed = System.Text.Json.JsonSerializer.Deserialize<EventsResponseDto>(body, TelemetryConstants.JsonOptions);
                return parsed?.Rejected;
            }
            catch
            {
                // Malformed JSON or a read failure is treated like an empty body.
                return null;
            }
        }

        // Always returns a non-negative value or null.
        private TimeSpan? ParseRetryAfter(HttpResponseMessage response)
        {
            try
            {
                var ra = response.Headers.RetryAfter;
                if (ra == null)
                    return null;
                // The delta form wins over the date form. The date form is measured from the
                // injected clock without the stored offset, so a date 30 seconds ahead gives 30
                // seconds and one in the past gives zero.
                if (ra.Delta != null)
                    return ra.Delta.Value < TimeSpan.Zero ? TimeSpan.Zero : ra.Delta.Value;
                if (ra.Date != null)
                {
                    var d = ra.Date.Value - _options.Clock();
                    return d > TimeSpan.Zero ? d : TimeSpan.Zero;
                }
            }
            catch
            {
            }
            // A missing header, a header with neither form, or any exception gives null.
            return null;
        }

        // Offset between the server's Date header and the injected clock, refreshed on every
        // response that carries a Date.
        private TimeSpan ClockOffset()
            => TimeSpan.FromTicks(Interlocked.Read(ref _clockOffsetTicks));

        private void UpdateClockOffset(DateTimeOffset serverDate)
        {
            try
            {
                // Stores the server Date minus the local clock; any failure keeps the previous
                // offset.
                var offset = serverDate - _options.Clock();
                Interlocked.Exchange(ref _clockOffsetTicks, offset.Ticks);
            }
            catch
            {
            }
        }

        private static byte[] Gzip(byte[] data)
        {
            using var ms = new MemoryStream();
            // The inner using closes the GZipStream before ToArray so its final block and footer
            // reach the stream; leaveOpen keeps the MemoryStream readable afterwards.
            using (var gzip = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            {
                gzip.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        private static string ToLowerHex(byte[] bytes)
        {
            // Null or empty HMAC output gives an empty signature string.
            if (bytes == null || bytes.Length == 0) return "";
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;
            // Errors while disposing the client are swallowed.
            try { _httpClient.Dispose(); } catch { }
        }
    }
}
