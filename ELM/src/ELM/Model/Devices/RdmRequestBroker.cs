using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Acn;
using Acn.Rdm;
using Acn.Rdm.Packets.Management;

namespace ELM.Model.Devices
{
    /// <summary>
    /// Routes RDM responses back to the caller awaiting them.
    ///
    /// Requests are keyed by UID and PID. A newer request for the same key cancels the older
    /// waiter (last wins). The pending entry is removed on every exit: a failed send, a
    /// response, a timeout or a cancellation. Clear cancels whatever is left.
    /// </summary>
    public sealed class RdmRequestBroker
    {
        /// <summary>
        /// One device answers at most one request per parameter at a time; the key ignores
        /// transaction number and gateway.
        /// </summary>
        private readonly struct PendingKey : IEquatable<PendingKey>
        {
            public readonly RdmUid Uid;
            public readonly RdmParameters Pid;

            public PendingKey(RdmUid uid, RdmParameters pid)
            {
                Uid = uid;
                Pid = pid;
            }

            public bool Equals(PendingKey other) => Uid == other.Uid && Pid == other.Pid;
            public override bool Equals(object? obj)
            {
                if (obj is PendingKey k)
                {
                    return Equals(k);
                }

                return false;
            }

            /// <summary>
            /// 397 is an odd multiplier that spreads the UID hash before mixing in the parameter,
            /// so the same UID with different parameters lands in different buckets.
            /// </summary>
            public override int GetHashCode() => (Uid.GetHashCode() * 397) ^ (int) Pid;
        }

        private readonly Action<byte[], IPEndPoint> m_send;

        private readonly Func<TimeSpan, CancellationToken, Task> m_delay;

        private readonly object m_lock = new();

        private readonly Dictionary<PendingKey, TaskCompletionSource<RdmResponse>> m_pending = new();

        public RdmRequestBroker(Action<byte[], IPEndPoint> send, Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            m_send = send ?? throw new ArgumentNullException(nameof(send));
            // The delay is injectable so tests can drive timeouts without waiting in real time.
            m_delay = delay ?? ((timeout, ct) => Task.Delay(timeout, ct));
        }

        /// <summary>The number of requests still waiting. Used by tests to assert no leak.</summary>
        public int PendingCount
        {
            get
            {
                lock (m_lock)
                {
                    return m_pending.Count;
                }
            }
        }

        /// <summary>
        /// Cancel every outstanding wait. Called when the transport is shut down so awaiters
        /// unwind rather than running against a dead socket.
        /// </summary>
        public void Clear()
        {
            List<TaskCompletionSource<RdmResponse>>? waiting = null;
            lock (m_lock)
            {
                if (m_pending.Count > 0)
                {
                    // The waiters are copied and cancelled outside the lock, so continuations
                    // never run while the lock is held.
                    waiting = new List<TaskCompletionSource<RdmResponse>>(m_pending.Values);
                }

                m_pending.Clear();
            }

            if (waiting != null)
            {
                for (int i = 0; i < waiting.Count; i++)
                {
                    _ = waiting[i].TrySetCanceled();
                }
            }
        }

        /// <summary>
        /// Send a per-UID Art-RDM packet and wait for the device's response, a NACK, or a timeout.
        /// Throws OperationCanceledException when the caller cancels and RdmTimeoutException
        /// when the device stays silent past the timeout.
        /// </summary>
        public Task<RdmResponse> SendAndAwaitAsync(RdmUid uid, RdmParameters pid, byte[] artRdmBytes, IPEndPoint gateway, TimeSpan timeout, CancellationToken ct)
        {
            if (artRdmBytes == null)
            {
                throw new ArgumentNullException(nameof(artRdmBytes));
            }

            if (gateway == null)
            {
                throw new ArgumentNullException(nameof(gateway));
            }

            if (ct.IsCancellationRequested)
            {
                return Task.FromCanceled<RdmResponse>(ct);
            }

            var key = new PendingKey(uid, pid);
            // Continuations run asynchronously, so completing a waiter from the receive path never
            // runs caller code on that thread or inside the lock.
            var tcs = new TaskCompletionSource<RdmResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource<RdmResponse>? old = null;
            lock (m_lock)
            {
                if (m_pending.TryGetValue(key, out old))
                {
                    m_pending.Remove(key);
                }

                // Last wins: the newer request takes the key and the older waiter is cancelled
                // after the lock is released.
                m_pending[key] = tcs;
            }

            _ = old?.TrySetCanceled();

            try
            {
                // Registration comes before the send, so a reply that arrives before this call
                // returns still finds its waiter.
                m_send(artRdmBytes, gateway);
            }
            catch
            {
                // A failed send removes only this entry and rethrows the transport's exception
                // unchanged.
                Remove(key, tcs);
                throw;
            }

            return AwaitCore(tcs, key, timeout, ct);
        }

        private async Task<RdmResponse> AwaitCore(TaskCompletionSource<RdmResponse> tcs, PendingKey key, TimeSpan timeout, CancellationToken ct)
        {
            var response = tcs.Task;
            // The reply may already have landed during the send; it is returned without starting a
            // timer.
            if (response.IsCompleted)
            {
                Remove(key, tcs);
                return await response.ConfigureAwait(false);
            }

            using (var delayCancel = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                var delay = m_delay(timeout, delayCancel.Token);
                var first = await Task.WhenAny(response, delay).ConfigureAwait(false);
                // Checking IsCompleted as well covers a reply that lands just as the delay
                // finishes, so an answer that arrived is never reported as a timeout.
                if (first == response || response.IsCompleted)
                {
                    delayCancel.Cancel();
                    Remove(key, tcs);
                    return await response.ConfigureAwait(false);
                }

                // The wait ended without an answer: either the caller cancelled or the device
                // stayed silent.
                Remove(key, tcs);
                // Caller cancellation wins over timeout when both hold, so a cancelled call
                // surfaces as OperationCanceledException.
                ct.ThrowIfCancellationRequested();
                throw new RdmTimeoutException(key.Uid, key.Pid, timeout);
            }
        }

        /// <summary>
        /// Called with each inbound packet. Returns true when it was consumed as the response to a
        /// pending request. A GET_COMMAND_RESPONSE (0x21) or a SET_COMMAND_RESPONSE (0x31)
        /// resolves the waiter. ACK_TIMER (response type 1) is surfaced as busy rather than
        /// terminal; a NACK (response type 2) carries its reason.
        /// </summary>
        public bool TryComplete(RdmPacket parsedResponse, IPEndPoint from)
        {
            if (parsedResponse == null || parsedResponse.Header == null)
            {
                return false;
            }

            var header = parsedResponse.Header;
            if (header.Command != RdmCommands.GetCommandResponse && header.Command != RdmCommands.SetCommandResponse)
            {
                return false;
            }

            var uid = RdmInterop.ToRdmUid(header.SourceId);
            var key = new PendingKey(uid, header.ParameterId);

            TaskCompletionSource<RdmResponse>? tcs;
            lock (m_lock)
            {
                // A reply with no waiter, whether late, unsolicited or for a superseded request,
                // is left unconsumed for other handlers.
                if (!m_pending.TryGetValue(key, out tcs))
                {
                    return false;
                }

                // The entry is taken out under the lock so that only one reply completes a waiter;
                // any later duplicate finds nothing.
                m_pending.Remove(key);
            }

            // Any response type other than 1 or 2 is treated as a plain acknowledgement.
            byte responseType = header.PortOrResponseType;
            if (responseType == 2)
            {
                // NACK_REASON
                _ = tcs.TrySetException(new RdmNackException(uid, header.ParameterId, ExtractNackReason(parsedResponse)));
            }
            else if (responseType == 1)
            {
                // ACK_TIMER
                _ = tcs.TrySetException(new RdmAckTimerException(uid, header.ParameterId, ExtractAckTimer(parsedResponse)));
            }
            else
            {
                _ = tcs.TrySetResult(new RdmResponse(uid, header.ParameterId, parsedResponse, from));
            }

            return true;
        }

        private static NackReason ExtractNackReason(RdmPacket packet)
        {
            // A NACK reaches the parser as an RdmNack carrying a typed reason.
            if (packet is RdmNack nack)
            {
                return nack.Reason;
            }

            // A NACK that did not parse as an RdmNack is reported as a hardware fault.
            return NackReason.HardwareFault;
        }

        private static TimeSpan ExtractAckTimer(RdmPacket packet)
        {
            // ACK_TIMER carries the estimated response time in tenths of a second.
            int scaled = packet is RdmAckTimer timer ? (ushort) timer.EstimatedResponseTime : 0;
            // 25 tenths gives 2500 ms. A packet that is not an RdmAckTimer gives zero, which means
            // retry at once.
            return TimeSpan.FromMilliseconds((long) (scaled * 100));
        }

        private void Remove(PendingKey key, TaskCompletionSource<RdmResponse> tcs)
        {
            lock (m_lock)
            {
                // Only the entry this caller registered; a newer request may already own the key.
                if (m_pending.TryGetValue(key, out var current) && ReferenceEquals(current, tcs))
                {
                    m_pending.Remove(key);
                }
            }
        }
    }
}
