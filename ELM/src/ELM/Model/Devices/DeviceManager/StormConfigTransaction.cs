/*
 * Packages one settings write for a single unit, optionally followed by a reboot, as a transaction
 * whose coalesce key is the gateway key. The constructor stores the driver, host and fields, and
 * ExecuteAsync later posts the fields through the driver and then sends the reboot command.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Transactions;

namespace ELM.Model.Devices.DeviceManager
{
    /// <summary>A queued "apply settings" unit of work for one Storm unit, coalesced per gateway.</summary>
    public sealed class StormConfigTransaction : ITransaction
    {
        private readonly IDeviceConfigDriver m_driver;
        private readonly string m_host;
        private readonly IReadOnlyList<KeyValuePair<string, string>> m_fields;
        private readonly bool m_rebootAfter;

        public StormConfigTransaction(IDeviceConfigDriver driver, string gatewayKey,
                                      string host, IReadOnlyList<KeyValuePair<string, string>> fields,
                                      bool rebootAfter)
        {
            // Only the driver is required; a null gateway key or host becomes an empty string, and
            // null fields become an empty list.
            m_driver = driver ?? throw new ArgumentNullException("driver");
            GatewayKey = gatewayKey ?? "";
            m_host = host ?? "";
            m_fields = fields ?? Array.Empty<KeyValuePair<string, string>>();
            m_rebootAfter = rebootAfter;
        }

        /// <summary>
        /// Falls back to the gateway key when no host was given.
        /// </summary>
        public string Name { get { return "Storm config: " + (string.IsNullOrEmpty(m_host) ? GatewayKey : m_host); } }

        public string GatewayKey { get; }

        public string CoalesceKey { get { return GatewayKey; } }

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // An empty field list skips the post, but a requested reboot is still sent.
            if (m_fields.Count > 0)
                await m_driver.ApplySettingsAsync(m_host, m_fields, cancellationToken).ConfigureAwait(false);
            if (m_rebootAfter)
            {
                // This check sits between the two calls, so a cancellation that arrives after the
                // settings were applied stops the reboot; a failed apply throws before reaching
                // it.
                cancellationToken.ThrowIfCancellationRequested();
                await m_driver.SendCommandAsync(m_host, StormConfigCodec.RebootCommand, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
