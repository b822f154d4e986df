using System;
using ELM.Model.Transactions;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Acn;
using Acn.Rdm;

namespace ELM.Model.Devices
{
    /// <summary>
    /// One get or set for one device parameter on one gateway, run through the transaction queue.
    ///
    /// The outcomes callers branch on:
    ///
    ///   * response   - the device answered; the RdmResponse is returned by the broker.
    ///   * NACK       - the device answered with a refusal; the RdmNackException propagates.
    ///   * timeout    - nothing came back in time; the RdmTimeoutException propagates.
    ///   * ACK_TIMER  - the device asked for more time; the RdmAckTimerException propagates.
    /// </summary>
    public sealed class RdmQueryTransaction : ITransaction
    {
        /// <summary>
        /// The result text an ACK_TIMER answer is reported as: the device is busy rather than dead.
        /// </summary>
        public const string AckTimerResult = "busy (ACK_TIMER)";

        private readonly RdmUid m_uid;

        private readonly string m_gatewayKey;

        private readonly int m_universe;

        private readonly RdmRequestBroker m_broker;

        private readonly IPEndPoint m_gateway;

        private readonly Func<RdmRequestPacket> m_makeRequest;

        private readonly RdmParameters m_pid;

        private readonly bool m_isSet;

        private readonly string m_label;

        private readonly string m_coalesceSub;

        private readonly TimeSpan m_timeout;

        private readonly Func<byte> m_nextTransactionNumber;

        private readonly byte m_net;

        private readonly byte m_universeLow;

        // Attempt-unique: repeats must never share a transaction number.
        private int m_txn;

        public RdmQueryTransaction(RdmUid target,
                                   string gatewayKey,
                                   int universe,
                                   RdmRequestBroker broker,
                                   IPEndPoint endpoint,
                                   Func<RdmRequestPacket> buildPacket,
                                   string label,
                                   string subId,
                                   TimeSpan timeout,
                                   Func<byte>? nextTransactionNumber = null)
        {
            m_uid = target;
            // An empty key is kept rather than rejected; such transactions all share one queue.
            m_gatewayKey = gatewayKey ?? "";
            m_universe = universe;
            m_broker = broker ?? throw new ArgumentNullException(nameof(broker));
            m_gateway = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            m_makeRequest = buildPacket ?? throw new ArgumentNullException(nameof(buildPacket));
            m_label = label ?? "query";
            m_coalesceSub = subId ?? "";
            m_timeout = timeout;
            // A shared generator can be passed in so transaction numbers stay distinct across
            // transactions on one gateway.
            m_nextTransactionNumber = nextTransactionNumber ?? NextTxn;

            // The request is built once just to learn the parameter; the packet that is sent
            // still comes from the factory so it carries the current state.
            var probe = m_makeRequest();
            // The parameter and the command kind are read once here and stay fixed, so the factory
            // must keep returning the same parameter and command on every call.
            m_pid = probe.Header.ParameterId;
            m_isSet = probe.Header.Command == RdmCommands.SetCommand;
            // Art-Net splits the 15 bit port address: bits 8 to 14 are the Net, the low byte is
            // the sub-net and universe. Universe 0x0123 gives Net 1 and low byte 0x23; bit 15 is
            // dropped.
            m_net = (byte) ((universe >> 8) & 0x7F);
            m_universeLow = (byte) (universe & 0xFF);
        }

        /// <summary>
        /// The label the originating call supplied, shown for this transaction.
        /// </summary>
        public string Name => m_label;

        public RdmUid Uid => m_uid;

        /// <summary>
        /// True for the DEVICE_INFO probe that checks whether the device answers at all.
        /// </summary>
        public bool IsLivenessProbe => m_pid == RdmParameters.DeviceInfo;

        /// <summary>
        /// The gateway work queue this transaction runs on.
        /// </summary>
        public string GatewayKey => m_gatewayKey;

        /// <summary>
        /// What a duplicate of THIS transaction looks like: the UID, the parameter, the command
        /// kind and the caller's sub key, and nothing of the value itself.
        /// </summary>
        public string CoalesceKey
        {
            // Two queued reads of the same parameter on the same device collapse into one unless
            // the caller gives them different sub keys. The parameter is written as a decimal
            // number, not its name.
            get { return m_uid + "/" + ((int) m_pid).ToString(CultureInfo.InvariantCulture) + (m_isSet ? "/set/" : "/get/") + m_coalesceSub; }
        }

        /// <summary>
        /// The gateway and the universe this transaction addresses, so transactions on different
        /// universes may run side by side and two on the same one do not.
        /// </summary>
        public string ConcurrencyKey
        {
            // The universe is written in full, so two universes sharing a low byte on different
            // Nets still count as different.
            get { return m_gatewayKey + "/" + m_universe.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The ITransaction contract. Builds a fresh Art-RDM packet (so the transaction number
        /// is current) and hands it to the broker, which registers it before the send and
        /// unregisters it on every exit. NACK, ACK_TIMER and timeout propagate as the broker's
        /// exceptions; cancellation propagates.
        /// </summary>
        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A fresh number is drawn on every attempt, so a repeat of this transaction never
            // reuses the number of an earlier send.
            byte txn = m_nextTransactionNumber();
            var packet = m_makeRequest();

            // The broker's response is discarded here; NACK, ACK_TIMER, timeout and cancellation
            // all surface as exceptions from this await.
            await m_broker.SendAndAwaitAsync(m_uid,
                                             m_pid,
                                             RdmRequestBuilder.BuildArtRdmRequest(packet, m_uid, m_net, m_universeLow, txn),
                                             m_gateway,
                                             m_timeout,
                                             cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Milliseconds elapsed since the given UTC time.
        /// </summary>
        private static long ElapsedMs(DateTime start)
        {
            // Uses UTC so a clock change to local time cannot make the elapsed value jump.
            return (long) (DateTime.UtcNow - start).TotalMilliseconds;
        }

        /// <summary>
        /// The default sequence when no generator is supplied; it is per instance, so two
        /// transactions may hand out the same number.
        /// </summary>
        private byte NextTxn()
        {
            // RDM transaction numbers are one byte; this sequence runs 1 to 255.
            return (byte) (((Interlocked.Increment(ref m_txn) - 1) % 255) + 1);
        }
    }
}
