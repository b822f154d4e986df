using System;
using ELM.Model.Transactions;
using System.Threading;
using Task = System.Threading.Tasks.Task;

namespace ELM.Model.Devices
{
    /// <summary>
    /// A fire and forget RDM transmit that runs through the same gateway queue as every other
    /// get and set, rather than calling the sender directly.
    ///
    /// The send closure builds the packet from live state when its turn comes, not from a
    /// snapshot taken when it was queued.
    /// </summary>
    public sealed class RdmSendTransaction : ITransaction
    {
        private readonly string m_gatewayKey;
        private readonly string m_label;
        private readonly Action m_send;

        /// <param name="gatewayKey">
        /// The owning gateway's work queue; must match what the same gateway's gets and sets
        /// group under.
        /// </param>
        /// <param name="label">The work named, for display.</param>
        /// <param name="send">
        /// The send itself. It is built and issued here, inside the transaction run; no
        /// observations flow back to a caller.
        /// </param>
        public RdmSendTransaction(string gatewayKey, string label, Action send)
        {
            // The key has to equal the GatewayKey of the same gateway's query transactions,
            // otherwise the send is not ordered with them.
            m_gatewayKey = gatewayKey ?? "";
            m_label = label ?? "send";
            m_send = send ?? throw new ArgumentNullException(nameof(send));
        }

        /// <summary>
        /// The label the caller supplied, so a trace of the queue tells these sends apart.
        /// </summary>
        public string Name => m_label;

        public string GatewayKey => m_gatewayKey;

        public Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // The sender writes to the socket directly; the gating is the wait it takes to get
            // there, and cancellation while waiting for the turn is the cancellation this has.
            cancellationToken.ThrowIfCancellationRequested();
            // Exceptions from the send propagate into the queue; nothing is retried here.
            m_send();
            return Task.CompletedTask;
        }
    }
}
