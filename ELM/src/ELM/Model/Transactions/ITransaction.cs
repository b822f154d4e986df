using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.Transactions
{
    /// <summary>
    /// A queued unit of work sent to one gateway; default members can be overridden per
    /// implementation.
    /// </summary>
    public interface ITransaction
    {
        string Name { get; }

        // The gateway instance key (e.g. "osc:client:ip:port", "artnet:192.168.1.44", "serial:COM3").
        string GatewayKey { get; }

        // NIC bind key for non-TCP sends (OSC/MA3/ArtNet UDP). Empty by default.
        public string SourceNicMac => "";

        // Key for parallel execution; defaults to GatewayKey.
        public string ConcurrencyKey => GatewayKey;

        // Coalescing key for continuous-state transactions. Default null = no coalescing.
        public string CoalesceKey => null;

        /// <summary>
        /// May throw RetryAfterException to ask for a delayed retry.
        /// </summary>
        Task ExecuteAsync(System.Threading.CancellationToken cancellationToken);
    }

    // Thrown by ExecuteAsync implementations to request that the transaction be retried
    // after a server-provided backoff delay (e.g. HTTP 429 Retry-After).
    public sealed class RetryAfterException : System.Exception
    {
        /// <summary>
        /// The message falls back to a built-in text when null is passed.
        /// </summary>
        public RetryAfterException(System.TimeSpan delay, string message = null)
            : base(message ?? global::awe.jlw(98549))
        {
            // Negative delays are clamped to zero, so callers scheduling a retry never see a
            // negative wait.
            Delay = delay < System.TimeSpan.Zero ? System.TimeSpan.Zero : delay;
        }

        public System.TimeSpan Delay { get; }
    }
}
