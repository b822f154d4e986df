using System;
using ELM.Model.Transactions;

namespace ELM.Model.Devices;

/// <summary>
/// TransactionQueueOptions overlay for the RDM monitoring queue.
///
/// Queue-level throttling owns the inter-port spacing (PerKeySpacing = PortSpacing)
/// rather than an external Task.Delay, so the spacing cannot double-apply.
///
/// Concurrency per gateway is 1: dispatching two transactions to the same port's
/// RdmController concurrently is exactly the cross-talk the synchronous protocol exists to prevent.
/// </summary>
public static class RdmMonitoringQueueOptions
{
    /// <summary>
    /// Minimum interval between RDM polls on the same key.
    /// </summary>
    public static readonly TimeSpan PortSpacing = TimeSpan.FromMilliseconds(30);

    /// <summary>
    /// Conservative upper bound for a monitoring GET. It only exists to bound a request whose
    /// send succeeded but whose binding (e.g. Artnet) delivered no response; it is not a
    /// protocol timeout.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// One transaction per gateway at a time, at most 64 across all gateways, and no retries. A
    /// poll that times out is not resent by the queue.
    /// </summary>
    public static TransactionQueueOptions Create()
    {
        return new TransactionQueueOptions
        {
            MaxConcurrencyPerGateway = 1,
            MaxGlobalConcurrency = 64,
            MaxOperationsPerSecond = 0,
            PerKeySpacing = PortSpacing,
            MaxRetries = 0
        };
    }
}
