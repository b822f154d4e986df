using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Acn.Rdm;
using ELM.Model.Diagnostics;

namespace ELM.Model.Devices
{
    /// <summary>
    /// Per-device RDM control service: Identify and DMX start address Sets
    /// with bounded retry, a per-attempt timeout and Identify auto-off.
    /// Every request goes out through <see cref="RdmPollService"/>.
    /// </summary>
    public sealed class RdmControlService : IDisposable
    {
        /// <summary>
        /// DMX512-A start slots 1..512.
        /// </summary>
        public const int StandardMaxDmxAddress = 512;

        /// <summary>
        /// DMX Addressing Overdrive ceiling (slots 1..4096). Upper bound for
        /// addresses accepted by <see cref="SetDmxAddressAsync"/>.
        /// </summary>
        public const int OverdriveMaxDmxAddress = 4096;

        readonly DeviceRegistry m_registry;
        readonly RdmPollService m_poll;

        readonly object m_identifyLock = new object();
        readonly HashSet<RdmUid> m_identifying = new HashSet<RdmUid>();
        readonly Dictionary<RdmUid, Timer> m_autoOff = new Dictionary<RdmUid, Timer>();

        bool m_disposed;

        public RdmControlService(DeviceRegistry registry, RdmPollService poll)
        {
            m_registry = registry ?? throw new ArgumentNullException(nameof(registry));
            m_poll = poll ?? throw new ArgumentNullException(nameof(poll));
        }

        /// <summary>
        /// Entitlement check, wired externally. Defaults to allowed.
        /// </summary>
        public Func<bool> IsEntitled { get; set; } = () => true;

        /// <summary>
        /// Seconds after which an Identify-on is switched off again. The
        /// timer is cancelled as soon as identify is cleared by any path.
        /// 0 disables. Default 30.
        /// </summary>
        public int IdentifyAutoOffSeconds { get; set; } = 30;

        /// <summary>Timeout for each Set attempt.</summary>
        public TimeSpan SetTimeout { get; set; } = TimeSpan.FromSeconds(1);

        /// <summary>Total attempts for a Set (at least one). Default 3.</summary>
        public int SetMaxAttempts { get; set; } = 3;

        /// <summary>True while at least one device is tracked as identifying.</summary>
        public bool AnyIdentifying
        {
            get
            {
                lock (m_identifyLock)
                    return m_identifying.Count > 0;
            }
        }

        // -----------------------------------------------------------------
        // Public API
        // -----------------------------------------------------------------

        /// <summary>
        /// SET Identify. On success the device's IsIdentifying flips and
        /// (on=true) the one-shot auto-off timer arms; any later clear
        /// (manual, auto-off, stop) cancels that timer.
        /// </summary>
        public async Task<RdmControlResult> SetIdentifyAsync(RdmUid uid, bool on, CancellationToken ct = default)
        {
            // A null IsEntitled hook counts as allowed; only a hook returning false blocks the
            // Set.
            if (!(IsEntitled?.Invoke() ?? true))
                return RdmControlResult.NotEntitled();

            var outcome = await sendSetAsync(uid, RdmParameters.IdentifyDevice,
                () => new Acn.Rdm.Packets.Control.IdentifyDevice.Set { IdentifyEnabled = on },
                (on ? "RdmCtrl: identify on " : "RdmCtrl: identify off ") + uid,
                "rdmctrl:identify",
                ct).ConfigureAwait(false);
            if (!outcome.Ok) return outcome;

            try
            {
                // The registry and tracking set are updated only after the device acknowledged the
                // Set, so a failed Set leaves the recorded state as it was.
                m_registry.ApplyDeviceUpdateOnUI(uid, d => { d.IsIdentifying = on; });
            }
            catch { /* never let live-view plumbing sink a successful transaction */ }

            // Tracking is kept apart from the live view, so StopAllIdentifyAsync still finds the
            // device even if the UI update above threw.
            lock (m_identifyLock)
            {
                if (on) m_identifying.Add(uid);
                else m_identifying.Remove(uid);
            }

            // Turning on again disposes the old timer and arms a fresh one, so the full interval
            // restarts from the latest on.
            if (on) armAutoOff(uid);
            else cancelAutoOff(uid);

            return outcome;
        }

        /// <summary>
        /// Switches off Identify on every tracked device, one bounded Set(off)
        /// each; a failure on one device does not stop the others. Returns
        /// the number of devices whose off-Set succeeded.
        /// </summary>
        public async Task<int> StopAllIdentifyAsync(CancellationToken ct = default)
        {
            // Copied under the lock because each SetIdentifyAsync(off) removes its uid from
            // m_identifying, which would break enumerating the live set.
            List<RdmUid> snapshot;
            lock (m_identifyLock)
                snapshot = new List<RdmUid>(m_identifying);

            int stopped = 0;
            foreach (var uid in snapshot)
            {
                try
                {
                    // Calls run one after another, so with defaults a device that keeps timing out
                    // costs about 3 attempts x 1 s before the next device is tried.
                    var r = await SetIdentifyAsync(uid, false, ct).ConfigureAwait(false);
                    if (r.Ok) stopped++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception x)
                {
                    // Per-device failure: the device stays tracked and the
                    // next Stop-all retries it.
                    Log.Error("RdmCtrl: stop-all failed", x);
                }
            }
            return stopped;
        }

        /// <summary>
        /// Typed guarded DMX-address helper. Address 1..4096; out of range
        /// = Invalid. When the device's footprint is known, an address whose
        /// footprint would run past the ceiling is Invalid too.
        /// </summary>
        public async Task<RdmControlResult> SetDmxAddressAsync(RdmUid uid, short address, CancellationToken ct = default)
        {
            if (!(IsEntitled?.Invoke() ?? true))
                return RdmControlResult.NotEntitled();

            if (address < 1 || address > OverdriveMaxDmxAddress)
                return RdmControlResult.Invalid(
                    "DMX address must be 1.." + OverdriveMaxDmxAddress);

            // A device's addressed footprint is slots
            // startAddress .. startAddress+footprint-1, and the top slot must
            // stay inside the overdrive ceiling. Checked only when the
            // footprint is known.
            if (m_registry.TryGetDevice(uid, out var known)
                && known != null
                && known.DmxFootprint > 0
                && address + known.DmxFootprint - 1 > OverdriveMaxDmxAddress)
                return RdmControlResult.Invalid(
                    "DMX footprint overlap: footprint " + known.DmxFootprint
                    + " at address " + address
                    + " exceeds " + OverdriveMaxDmxAddress);

            var outcome = await sendSetAsync(uid, RdmParameters.DmxStartAddress,
                () => new Acn.Rdm.Packets.DMX.DmxStartAddress.Set { DmxAddress = address },
                "RdmCtrl: set dmx addr " + uid + " = " + address,
                "rdmctrl:dmxaddr",
                ct).ConfigureAwait(false);
            if (!outcome.Ok) return outcome;

            try
            {
                m_registry.ApplyDeviceUpdateOnUI(uid, d => { d.DmxAddress = address; });
            }
            catch { /* never let live-view plumbing sink a successful transaction */ }

            return outcome;
        }

        async Task<RdmControlResult> sendSetAsync(
            RdmUid uid,
            Acn.Rdm.RdmParameters pid,
            Func<Acn.Rdm.RdmRequestPacket> make,
            string label,
            string? coalesceSub,
            CancellationToken ct)
        {
            // A SetMaxAttempts of zero or less still sends once.
            int attempts = Math.Max(1, SetMaxAttempts);
            // Only returned if the loop never runs, which Math.Max above rules out; it keeps the
            // variable definitely assigned.
            RdmControlResult last = RdmControlResult.TimedOut();

            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                var outcome = await m_poll.SendInteractiveAsync(
                    uid, pid, make, label, coalesceSub, SetTimeout, ct).ConfigureAwait(false);

                last = map(outcome);
                if (last.Ok) return last;
                // Only Timeout and Busy are transient; any other failure would fail the same way
                // again, so retrying only adds delay.
                if (last.Outcome != RdmControlOutcome.Timeout
                    && last.Outcome != RdmControlOutcome.Busy)
                    return last; // NACK / unsupported / failed: no retry
            }

            return last;
        }

        static RdmControlResult map(RdmInteractiveOutcome o)
        {
            if (o.Ok) return RdmControlResult.Success();
            // An unaddressable device is reported as such, not as a queue error built from its
            // error text.
            if (!o.Addressable) return RdmControlResult.NotAddressable();
            return RdmControlResult.FromQueueError(o.Error);
        }

        // -----------------------------------------------------------------
        // Identify auto-off timer (one-shot per device, cancellable)
        // -----------------------------------------------------------------

        void armAutoOff(RdmUid uid)
        {
            int seconds = IdentifyAutoOffSeconds;
            // Zero or negative disables auto-off; the value is read once, so a later change
            // affects only the next arm.
            if (seconds <= 0) return;

            lock (m_identifyLock)
            {
                // Checked under the same lock Dispose takes, so no timer can be created after
                // Dispose has disposed them all.
                if (m_disposed) return;

                if (m_autoOff.TryGetValue(uid, out var old))
                {
                    try { old.Dispose(); } catch { }
                }

                // Created disarmed and only started after it is stored in m_autoOff, so the timer
                // is always in the map before it can fire.
                var timer = new Timer(_ => autoOffFire(uid), null,
                    Timeout.Infinite, Timeout.Infinite);
                m_autoOff[uid] = timer;
                try { timer.Change(TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan); }
                catch { }
            }
        }

        void cancelAutoOff(RdmUid uid)
        {
            lock (m_identifyLock)
            {
                if (m_autoOff.TryGetValue(uid, out var timer))
                {
                    try { timer.Dispose(); } catch { }
                    // Removal happens after Dispose; a callback already running still goes ahead
                    // and sends its off-Set.
                    m_autoOff.Remove(uid);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool timer callback, which does not observe the returned Task, so every
        /// exception has to be caught here.
        /// </summary>
        async Task autoOffFire(RdmUid uid)
        {
            try
            {
                // No cancellation token: nothing owns this timer's lifetime besides Dispose. The
                // successful off path cancels and removes this same timer.
                await SetIdentifyAsync(uid, false, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception x)
            {
                // An auto-off that never lands leaves the device identifying
                // until the next Stop-all.
                Log.Error("RdmCtrl: identify auto-off failed", x);
            }
        }

        public void Dispose()
        {
            lock (m_identifyLock)
            {
                if (m_disposed) return;
                m_disposed = true;

                foreach (var t in m_autoOff.Values)
                {
                    try { t.Dispose(); } catch { }
                }
                m_autoOff.Clear();
                // Only local tracking is cleared; no off-Set is sent, so devices that were
                // identifying stay lit.
                m_identifying.Clear();
            }
        }
    }
}
