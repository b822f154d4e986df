using System;
using ELM.Model.Transactions;

namespace ELM.Model.Devices.DeviceManager
{
    // Queue settings for STORM config traffic: one transaction at a time per
    // gateway, spaced by PerKeySpacing and limited to MaxOperationsPerSecond,
    // with a bounded exponential retry.
    public static class StormConfigQueueOptions
    {
        /// <summary>
        /// With at most 50 operations per second, requests are at least 20 ms apart. With 2 retries
        /// there are at most 3 attempts, retried after 1 s and then 2 s; the 4 s cap is not
        /// reached.
        /// </summary>
        public static TransactionQueueOptions Create() => new TransactionQueueOptions
        {
            MaxConcurrencyPerGateway      = 1,
            MaxGlobalConcurrency          = 16,
            MaxOperationsPerSecond        = 50,
            PerKeySpacing                 = TimeSpan.FromMilliseconds(50),
            MaxRetries                    = 2,
            InitialRetryDelay             = TimeSpan.FromSeconds(1),
            RetryBackoffMultiplier        = 2.0,
            MaxRetryDelay                 = TimeSpan.FromSeconds(4)
        };
    }
}
