/*
 * Broadcasts named events to server-sent-event HTTP clients. Each StreamAsync call subscribes its
 * own bounded channel and copies events from it into the response until cancellation, channel
 * completion or a write failure, then unsubscribes. Publish drops a topic seen within
 * CoalesceInterval of its last accepted publish and otherwise hands off to PublishImmediate, which
 * serializes the payload to camelCase JSON once and writes the same event to every channel. One
 * lock guards the subscriber list, the per-topic timestamps and the disposed flag. Dispose
 * completes every channel so all running pumps end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ELM.Model.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace ELM.Model.RemoteAccess
{
    /// <summary>
    /// Server-sent events broadcaster for services. Named events:
    /// `event: topic\ndata: json\n\n`.
    /// Per-subscriber bounded queue + DropOldest backpressure + coalescing 1s per topic.
    /// </summary>
    public sealed class ServiceEventStream : IDisposable
    {
        public readonly struct ServiceEvent
        {
            public ServiceEvent(string name, string json)
            {
                Name = name;
                Json = json;
            }
            public string Name { get; }
            public string Json { get; }
        }

        /// <summary>
        /// With DropOldest, a client more than 16 events behind loses its oldest queued events;
        /// publishers never wait on a slow client.
        /// </summary>
        private const int SubscriberQueueDepth = 16;
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions{PropertyNamingPolicy = JsonNamingPolicy.CamelCase};

        private readonly object m_lock = new object();
        private readonly List<Channel<ServiceEvent>> m_subscribers = new List<Channel<ServiceEvent>>();
        private readonly Dictionary<string, DateTime> m_lastPublished = new Dictionary<string, DateTime>(System.StringComparer.Ordinal);
        private bool m_disposed;

        /// <summary>Publish coalescing window. Per-topic last-publish; topics inside the window drop.</summary>
        public TimeSpan CoalesceInterval { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>Test hook: UTC clock for the coalescer. Default DateTime.UtcNow.</summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        /// <summary>Subscriber count, for tests and diagnostics.</summary>
        public int SubscriberCount { get { lock (m_lock) return m_subscribers.Count; } }

        /// <summary>Coalesced publish. Returns true when fan-out happened, false when coalesced out.</summary>
        public bool Publish(string topic, object payload = null)
        {
            if (string.IsNullOrEmpty(topic)) return false;
            lock (m_lock)
            {
                if (m_disposed) return false;
                DateTime pNow = UtcNow();
                // Example with a 1 s window: publishes at 0.0 s, 0.4 s and 1.2 s; 0.4 is dropped
                // (0.4 < 1.0) and 1.2 is sent. A dropped call does not update the timestamp, so
                // the window runs from the last accepted publish, and a dropped event is never
                // sent later.
                if (m_lastPublished.TryGetValue(topic, out var pLast) && pNow - pLast < CoalesceInterval) return false;
                // The time is stored before fan-out, so the topic stays blocked for the window
                // even if serialization in PublishImmediate then fails.
                m_lastPublished[topic] = pNow;
            }
            return PublishImmediate(topic, payload);
        }

        /// <summary>Unconditional publish: fan out directly, without coalescing.</summary>
        public bool PublishImmediate(string topic, object payload = null)
        {
            if (string.IsNullOrEmpty(topic)) return false;
            string pJson;
            try
            {
                // A null payload gives an empty data line; only NotSupportedException is caught
                // here, any other serializer exception reaches the caller.
                pJson = payload == null ? "" : JsonSerializer.Serialize(payload, s_json);
            }
            catch (NotSupportedException pEx)
            {
                Log.Warn("ServiceEventStream.Publish: serialization of " + topic + " failed: " + pEx.Message);
                return false;
            }
            var pEvent = new ServiceEvent(topic, pJson);
            lock (m_lock)
            {
                if (m_disposed) return false;
                for (int i = 0; i < m_subscribers.Count; i++)
                {
                    // TryWrite on a DropOldest channel returns without waiting; its result is
                    // ignored.
                    m_subscribers[i].Writer.TryWrite(pEvent);
                }
            }
            // True means the event was built and offered, even when there are no subscribers.
            return true;
        }

        private Channel<ServiceEvent> Subscribe()
        {
            // One StreamAsync loop reads each channel, while Publish may write from many threads,
            // hence SingleReader true and SingleWriter false.
            var pChannel = Channel.CreateBounded<ServiceEvent>(new BoundedChannelOptions(SubscriberQueueDepth){FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = false});
            lock (m_lock)
            {
                if (m_disposed)
                {
                    // After Dispose a new subscriber gets an already completed channel, so the
                    // first read in StreamAsync throws ChannelClosedException and the loop ends at
                    // once.
                    pChannel.Writer.TryComplete();
                    return pChannel;
                }
                m_subscribers.Add(pChannel);
            }
            return pChannel;
        }

        private void Unsubscribe(Channel<ServiceEvent> channel)
        {
            lock (m_lock)
            {
                m_subscribers.Remove(channel);
            }
            // Completing after removal ends any pending read; if Dispose already completed the
            // channel, TryComplete just returns false.
            channel.Writer.TryComplete();
        }

        /// <summary>
        /// Open this subscriber's SSE response and stream events until cancellation
        /// or until the stream is disposed.
        /// </summary>
        public async Task StreamAsync(HttpContext ctx, CancellationToken cancellationToken)
        {
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers["Cache-Control"] = "no-cache";
            ctx.Response.Headers["X-Accel-Buffering"] = "no";
            ctx.Response.Headers["Connection"] = "keep-alive";
            Channel<ServiceEvent> pChannel = Subscribe();
            try
            {
                // The retry field asks the client to wait 3000 ms before reconnecting.
                await WriteRawAsync(ctx, "retry: 3000\n\n", cancellationToken).ConfigureAwait(false);
                while (!cancellationToken.IsCancellationRequested)
                {
                    ServiceEvent pEvent = default;
                    bool pTimedOut = false;
                    try
                    {
                        using var pTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        // The linked token fires on request cancellation or after 20 s without an
                        // event; both surface as OperationCanceledException, told apart below.
                        pTimeout.CancelAfter(TimeSpan.FromSeconds(20));
                        pEvent = await pChannel.Reader.ReadAsync(pTimeout.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        pTimedOut = true;
                    }
                    catch (ChannelClosedException)
                    {
                        break;
                    }
                    if (pTimedOut)
                    {
                        // Only the outer token means the client is gone; otherwise the idle
                        // timeout fired and a comment line keeps the connection alive.
                        if (cancellationToken.IsCancellationRequested) break;
                        // Heartbeat timeout: send a keepalive comment.
                        await WriteRawAsync(ctx, ":keepalive\n\n", cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                    var pSb = new StringBuilder();
                    pSb.Append("event: ").Append(pEvent.Name).Append('\n');
                    // The serializer options set no indentation, so the JSON is one line and fits
                    // a single data field.
                    pSb.Append("data: ").Append(pEvent.Json).Append("\n\n");
                    await WriteRawAsync(ctx, pSb.ToString(), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception pEx)
            {
                Log.Warn("ServiceEventStream.StreamAsync failed for client: " + pEx.GetType().Name + " " + pEx.Message);
            }
            finally
            {
                // Runs on every exit path, including disconnects and write failures, so Publish
                // stops queueing events for this client.
                Unsubscribe(pChannel);
            }
        }

        private static async Task WriteRawAsync(HttpContext ctx, string text, CancellationToken ct)
        {
            byte[] pBytes = Encoding.UTF8.GetBytes(text);
            await ctx.Response.Body.WriteAsync(pBytes, ct).ConfigureAwait(false);
            // Flushing after each write sends the event immediately instead of leaving it in a
            // response buffer.
            await ctx.Response.Body.FlushAsync(ct).ConfigureAwait(false);
        }

        /// <summary>Disposes: closes all subscriber channels so pump loops exit. Post-dispose Publish is a no-op.</summary>
        public void Dispose()
        {
            List<Channel<ServiceEvent>> pSnapshot;
            lock (m_lock)
            {
                if (m_disposed) return;
                // Set under the lock so every later Publish or Subscribe sees it; the channels are
                // completed after the lock is released.
                m_disposed = true;
                pSnapshot = new List<Channel<ServiceEvent>>(m_subscribers);
                m_subscribers.Clear();
            }
            for (int i = 0; i < pSnapshot.Count; i++)
            {
                pSnapshot[i].Writer.TryComplete();
            }
        }
    }
}
