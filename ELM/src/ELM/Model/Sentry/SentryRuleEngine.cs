/*
 * Runs a once-a-second pass over every enabled rule against the devices and gateways in the
 * registry. It opens an alert when a breach outlasts the rule's debounce time, and closes it with
 * a recovery alert once the breach is gone. Evaluate first gathers the breaches of a pass into a
 * dictionary keyed by rule id plus gateway key, device UID or sensor number. Then, under one lock,
 * it reconciles them with the pending, active and last-raised maps that the timer thread and
 * public callers share. Sending happens outside the lock: listeners get the event first, then each
 * matching configured channel is called without awaiting, and UpdateStatus mirrors the open alerts
 * into Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ELM.Model.Devices;
using ELM.Model.Diagnostics;
using ELM.Model.Sentry.Notifications;

namespace ELM.Model.Sentry
{
    /// <summary>
    /// Checks the rules of the rule store against the device registry on a timer, raises an alert
    /// when a rule starts to hold and a recovery alert when it stops, and hands alerts to the
    /// notification channels the rule asks for.
    /// </summary>
    public sealed class SentryRuleEngine : IDisposable
    {
        /// <summary>
        /// Both the delay before the first tick and the timer period; debounce, cooldown and
        /// staleness are measured against the nowUtc of each pass, so they advance in these steps.
        /// </summary>
        private static readonly TimeSpan s_interval = TimeSpan.FromSeconds(1);

        private readonly DeviceRegistry m_registry;
        private readonly RuleStore m_store;
        /// <summary>
        /// Null entries are dropped in the constructor, so Raise uses each channel without a null
        /// check.
        /// </summary>
        private readonly IReadOnlyList<INotificationChannel> m_channels;
        /// <summary>
        /// May be null, in which case IsEntitled returns true.
        /// </summary>
        private readonly Func<bool> m_isEntitled;
        /// <summary>
        /// Guards the three maps and m_timer; it is released before listeners are invoked or
        /// channels are sent to.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>Open alerts by rule, device and sensor, with the time the breach was first seen.</summary>
        private readonly Dictionary<string, ActiveAlert> m_active = new Dictionary<string, ActiveAlert>(StringComparer.Ordinal);
        /// <summary>Breaches still inside their rule's debounce time.</summary>
        private readonly Dictionary<string, DateTime> m_pending = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>When each key last raised, for the rule's cooldown.</summary>
        private readonly Dictionary<string, DateTime> m_lastRaised = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Non-null exactly while running; IsRunning reads it under the lock.
        /// </summary>
        private Timer m_timer;
        private bool m_disposed;

        /// <summary>
        /// Keeps the rule with its open alert, so a recovery still uses that rule's notification
        /// switches after the rule has been removed from the store.
        /// </summary>
        private sealed class ActiveAlert
        {
            public SentryRule Rule;
            public SentryAlert Alert;
        }

        /// <summary>
        /// A null entitlement check lets the engine run, as the device manager does.
        /// </summary>
        public SentryRuleEngine(DeviceRegistry registry, RuleStore store, IEnumerable<INotificationChannel> channels, Func<bool> isEntitled)
        {
            m_registry = registry ?? throw new ArgumentNullException(nameof(registry));
            m_store = store ?? throw new ArgumentNullException(nameof(store));
            // A null channel list gives an empty list; ToList copies the sequence, so later
            // changes to the caller's collection do not reach the engine.
            m_channels = (channels ?? Enumerable.Empty<INotificationChannel>()).Where(c => c != null).ToList();
            m_isEntitled = isEntitled;
        }

        public event EventHandler<SentryAlertEventArgs> AlertRaised;

        public SubsystemStatus Status { get; } = new SubsystemStatus();

        /// <summary>MACs of the gateways linked to project controllers, for the ProjectControllers scope.</summary>
        public Func<IReadOnlyCollection<string>> ProjectControllerMacs { get; set; }

        /// <summary>While set, evaluation leaves the status as a test put it.</summary>
        public bool HoldStatusForTest { get; set; }

        public bool IsRunning
        {
            get { lock (m_lock) { return m_timer != null; } }
        }

        public int ActiveAlertCount
        {
            get { lock (m_lock) { return m_active.Count; } }
        }

        public bool IsEntitled()
        {
            // A null delegate counts as entitled; otherwise the delegate is called again on every
            // pass.
            return m_isEntitled == null || m_isEntitled();
        }

        public void Start()
        {
            lock (m_lock)
            {
                if (m_disposed) throw new ObjectDisposedException(nameof(SentryRuleEngine));
                // A second Start throws rather than replacing the running timer.
                if (m_timer != null) throw new InvalidOperationException("Sentry engine is already running");
                // System.Threading.Timer calls Tick on thread-pool threads, and a new callback can
                // start while an earlier pass is still running.
                m_timer = new Timer(_ => Tick(), null, s_interval, s_interval);
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                // Stop leaves the alert maps as they are, so a later Start resumes with the same
                // open alerts.
                m_timer?.Dispose();
                m_timer = null;
            }
        }

        /// <summary>
        /// Forgets open alerts without raising recoveries, as after a show load.
        /// </summary>
        public void ResetAlertState()
        {
            lock (m_lock)
            {
                // Clearing m_lastRaised also drops cooldowns, so a breach still present after the
                // reset raises again once its debounce time has passed.
                m_active.Clear();
                m_pending.Clear();
                m_lastRaised.Clear();
            }
            // Without this, the status would show the forgotten alerts until the next pass updates
            // it.
            if (!HoldStatusForTest)
                Status.clear();
        }

        /// <summary>
        /// Sends a sample alert through every configured channel that is switched on.
        /// </summary>
        public void SendTestAlert(SentrySeverity severity)
        {
            // The test alert goes straight to Raise and never enters the maps, so it opens nothing
            // and is never followed by a recovery; e-mail and SMS still depend on the notification
            // settings.
            var alert = new SentryAlert("test", "Test", severity, "Sentry test alert", "This is a test alert.", "", "", "", 0, DateTime.UtcNow, false);
            Raise(alert, true, true);
        }

        private void Tick()
        {
            try
            {
                // Each tick passes the current UTC time; tests can call Evaluate directly with a
                // chosen time.
                Evaluate(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                // Exceptions are logged here so none escapes the timer callback, and the next tick
                // simply tries again.
                Log.Error("Sentry evaluation failed", ex);
            }
        }

        /// <summary>
        /// One pass over all rules: opens alerts for new breaches and closes those that ended.
        /// </summary>
        public void Evaluate(DateTime nowUtc)
        {
            // Without entitlement nothing changes: open alerts stay open and no recoveries are
            // raised.
            if (!IsEntitled()) return;
            IReadOnlyList<SentryRule> rules = m_store.Rules;
            IReadOnlyList<Device> devices = m_registry.QueryDevices(null, 0, int.MaxValue, out _);
            IReadOnlyList<Gateway> gateways = m_registry.GatewaySnapshot();
            // Group membership is built once per pass, keyed by group id ignoring case.
            Dictionary<string, HashSet<string>> groups = GroupMembers();
            // Null when no provider is set; ProjectControllers rules then match no gateway and no
            // device.
            IReadOnlyCollection<string> controllerMacs = ProjectControllerMacs?.Invoke();

            // A key names one breach; a second write to the same key overwrites the first, so
            // repeated devices or readings yield a single breach.
            var breaches = new Dictionary<string, (SentryRule Rule, SentryAlert Alert)>(StringComparer.Ordinal);
            foreach (SentryRule rule in rules)
            {
                if (rule == null || !rule.Enabled) continue;
                // Gateway rules support only the offline kind; threshold rules with a Gateway
                // subject are skipped.
                if (rule.Subject == SentrySubject.Gateway)
                {
                    if (rule.Kind != SentryRuleKind.DeviceOffline) continue;
                    foreach (Gateway gw in gateways)
                    {
                        // Only the Gateway and ProjectControllers scopes filter gateways; every
                        // other scope kind checks all gateways.
                        if (rule.ScopeKind == SentryScopeKind.Gateway && !string.Equals(rule.GatewayKey, gw.Key, StringComparison.Ordinal)) continue;
                        if (rule.ScopeKind == SentryScopeKind.ProjectControllers && (controllerMacs == null || !controllerMacs.Contains(gw.MacAddress))) continue;
                        // Unreachable and Missing presence count as not online.
                        if (IsOffline(rule, gw.Presence == GatewayPresence.Unreachable || gw.Presence == GatewayPresence.Missing, gw.LastSeenUtc, nowUtc))
                            breaches[rule.Id + "|" + gw.Key] = (rule, MakeAlert(rule, "", gw.Key, gw.DisplayLabel + " is offline", "", 0, nowUtc));
                    }
                    // Gateway rules never reach the device loop.
                    continue;
                }

                foreach (Device device in devices)
                {
                    // ScopeMatches accepts every device for ProjectControllers, so the next check
                    // narrows that scope to devices whose gateway MAC is in the list.
                    if (!ScopeMatches(rule, device, device.GatewayKey, device.Universe, groups)) continue;
                    if (rule.ScopeKind == SentryScopeKind.ProjectControllers && !OnControllerGateway(device, controllerMacs)) continue;
                    if (rule.Kind == SentryRuleKind.DeviceOffline)
                    {
                        // Missing and Offline presence count as not online.
                        if (IsOffline(rule, device.Presence == DevicePresence.Missing || device.Presence == DevicePresence.Offline, device.LastSeenUtc, nowUtc))
                            breaches[rule.Id + "|" + device.UidText] = (rule, MakeAlert(rule, device.UidText, device.GatewayKey, device.DisplayLabel + " is offline", "", 0, nowUtc));
                        // Offline rules skip the sensor loop, so a device gives at most one
                        // offline breach per rule.
                        continue;
                    }
                    foreach (SensorReading reading in device.Sensors)
                    {
                        // A reading without a value never breaches, so an open alert for that
                        // sensor recovers on this pass.
                        if (!reading.HasValue || !SentrySensorClassifier.Matches(reading, rule.SensorClass)) continue;
                        double value = rule.ThresholdUnits == SentryThresholdUnits.Raw ? reading.Value : reading.ScaledValue;
                        // The comparison is strict: with Above and a threshold of 70, a value of
                        // exactly 70 is no breach, while 70.1 is.
                        bool breach = rule.Comparison == ThresholdComparison.Above ? value > rule.Threshold : value < rule.Threshold;
                        if (!breach) continue;
                        // The text uses the reading's ValueText, while the alert's Value carries
                        // the number that was compared.
                        string message = device.DisplayLabel + ": " + reading.Name + " " + reading.ValueText
                            + (rule.Comparison == ThresholdComparison.Above ? " above " : " below ") + rule.Threshold;
                        // The sensor number in the key lets each sensor of a device hold its own
                        // alert under the same rule.
                        breaches[rule.Id + "|" + device.UidText + "|" + reading.SensorNumber] = (rule, MakeAlert(rule, device.UidText, device.GatewayKey, message, reading.Name, value, nowUtc));
                    }
                }
            }

            var raised = new List<(SentryRule Rule, SentryAlert Alert)>();
            var recovered = new List<(SentryRule Rule, SentryAlert Alert)>();
            // All map changes happen under one lock and only fill the raised and recovered lists,
            // which are sent after the lock is released.
            lock (m_lock)
            {
                foreach (KeyValuePair<string, (SentryRule Rule, SentryAlert Alert)> b in breaches)
                {
                    // An alert that is already open stays open silently and is not raised again
                    // while the breach continues.
                    if (m_active.ContainsKey(b.Key)) continue;
                    // A breach must last the rule's debounce time before it raises.
                    if (!m_pending.TryGetValue(b.Key, out DateTime since))
                    {
                        // The first sighting starts the clock; with a DebounceSeconds of 0, the
                        // check below passes on this same pass.
                        since = nowUtc;
                        m_pending[b.Key] = since;
                    }
                    // Example: with DebounceSeconds 5 and a first sighting at t=0, the passes at
                    // t=1 to t=4 wait and the pass at t=5 opens the alert, provided the breach was
                    // seen on every pass in between.
                    if ((nowUtc - since).TotalSeconds < b.Value.Rule.DebounceSeconds) continue;
                    m_pending.Remove(b.Key);
                    // The stored alert is the one built on this pass, so its time and value are
                    // those of the pass that ends the debounce.
                    m_active[b.Key] = new ActiveAlert { Rule = b.Value.Rule, Alert = b.Value.Alert };
                    // Within the cooldown the alert is open again but not sent again.
                    if (m_lastRaised.TryGetValue(b.Key, out DateTime last) && (nowUtc - last).TotalSeconds < b.Value.Rule.CooldownSeconds) continue;
                    // Only a sent alert refreshes this time. With CooldownSeconds 60, a breach
                    // that recovers and reopens 30 s after sending stays silent, while one
                    // reopening after 61 s is sent.
                    m_lastRaised[b.Key] = nowUtc;
                    raised.Add(b.Value);
                }
                // A pending breach that disappears before its debounce time is up is forgotten, so
                // the next sighting starts the count over.
                foreach (string key in m_pending.Keys.Where(k => !breaches.ContainsKey(k)).ToList())
                    m_pending.Remove(key);
                // Any open alert whose key is absent from this pass recovers, including those
                // whose rule was disabled, deleted or moved out of scope.
                foreach (string key in m_active.Keys.Where(k => !breaches.ContainsKey(k)).ToList())
                {
                    ActiveAlert a = m_active[key];
                    m_active.Remove(key);
                    SentryAlert o = a.Alert;
                    // The recovery copy keeps the original rule, device, sensor, value and
                    // message, prefixes the title, takes this pass's time and sets the recovery
                    // flag.
                    recovered.Add((a.Rule, new SentryAlert(o.RuleId, o.RuleName, o.Severity, "Recovered: " + o.Title, o.Message, o.DeviceUid, o.GatewayKey, o.SensorName, o.Value, nowUtc, true)));
                }
            }

            // Raised alerts follow the rule's e-mail and SMS switches; in-app channels get every
            // alert.
            foreach ((SentryRule rule, SentryAlert alert) in raised)
                Raise(alert, rule.NotifyEmail, rule.NotifySms);
            // Recoveries always reach listeners and in-app channels; e-mail and SMS also need
            // NotifyOnRecovery.
            foreach ((SentryRule rule, SentryAlert alert) in recovered)
                Raise(alert, rule.NotifyOnRecovery && rule.NotifyEmail, rule.NotifyOnRecovery && rule.NotifySms);
            // Runs on every entitled pass, even when nothing changed.
            UpdateStatus();
        }

        /// <summary>
        /// Whether the rule's scope takes in this device. Group membership is by device UID.
        /// </summary>
        public static bool ScopeMatches(SentryRule rule, Device device, string gatewayKey, int universe, Dictionary<string, HashSet<string>> groupMembers)
        {
            // A null rule or device matches nothing.
            if (rule == null || device == null) return false;
            switch (rule.ScopeKind)
            {
                case SentryScopeKind.AllDevices:
                // ProjectControllers passes here because Evaluate checks gateway MACs for it
                // separately.
                case SentryScopeKind.ProjectControllers:
                    return true;
                case SentryScopeKind.Gateway:
                    // The ordinal comparison needs gateway keys to match exactly, including case.
                    return string.Equals(rule.GatewayKey, gatewayKey, StringComparison.Ordinal);
                case SentryScopeKind.Universe:
                    // An empty GatewayKey matches the universe on any gateway: Universe 3 with no
                    // key matches universe 3 on every gateway.
                    return (string.IsNullOrEmpty(rule.GatewayKey) || string.Equals(rule.GatewayKey, gatewayKey, StringComparison.Ordinal))
                        && rule.Universe == universe;
                case SentryScopeKind.Device:
                    // Device UIDs compare ignoring case, unlike gateway keys.
                    return string.Equals(rule.TargetUid, device.UidText, StringComparison.OrdinalIgnoreCase);
                case SentryScopeKind.Group:
                    // The lookup uses the dictionary's own comparer, which in GroupMembers ignores
                    // case for group ids and member UIDs.
                    return rule.GroupId != null && groupMembers != null
                        && groupMembers.TryGetValue(rule.GroupId, out HashSet<string> members)
                        && members.Contains(device.UidText);
                default:
                    return false;
            }
        }

        private bool OnControllerGateway(Device device, IReadOnlyCollection<string> controllerMacs)
        {
            // The device's gateway must be known to the registry; a device whose gateway is not
            // found is outside the ProjectControllers scope.
            return controllerMacs != null && m_registry.TryGetGateway(device.GatewayKey, out Gateway gw) && controllerMacs.Contains(gw.MacAddress);
        }

        /// <summary>
        /// A device not yet polled (presence unknown) counts as neither missing nor stale.
        /// </summary>
        private static bool IsOffline(SentryRule rule, bool notOnline, DateTime lastSeenUtc, DateTime nowUtc)
        {
            // A default LastSeenUtc means never seen and never counts as stale. With a timeout of
            // 30, a last sighting 31 s ago is stale, while exactly 30 s is not.
            bool stale = lastSeenUtc != default && (nowUtc - lastSeenUtc).TotalSeconds > rule.StalenessTimeoutSeconds;
            switch (rule.OfflineDetection)
            {
                case SentryOfflineDetection.Missing: return notOnline;
                case SentryOfflineDetection.Staleness: return stale;
                // Any other value, MissingOrStale included, fires on either condition.
                default: return notOnline || stale;
            }
        }

        private static SentryAlert MakeAlert(SentryRule rule, string deviceUid, string gatewayKey, string message, string sensorName, double value, DateTime nowUtc)
        {
            // An unnamed rule takes the message as its title.
            string title = string.IsNullOrEmpty(rule.Name) ? message : rule.Name;
            return new SentryAlert(rule.Id, rule.Name, rule.Severity, title, message, deviceUid, gatewayKey, sensorName, value, nowUtc, false);
        }

        private Dictionary<string, HashSet<string>> GroupMembers()
        {
            // Group ids and member UIDs are both case-insensitive.
            var members = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (SentryDeviceGroup g in m_store.Groups)
            {
                // Groups without an id are skipped; a later group whose id matches an earlier one,
                // ignoring case, replaces it.
                if (g?.Id == null) continue;
                // A null member list becomes an empty set.
                members[g.Id] = new HashSet<string>(g.Members ?? (IReadOnlyList<string>)Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            }
            return members;
        }

        private void Raise(SentryAlert alert, bool email, bool sms)
        {
            try
            {
                // Listener exceptions are logged so a failing handler cannot stop the channel
                // sends; handlers run on the caller's thread, which is a thread-pool thread during
                // timer passes.
                AlertRaised?.Invoke(this, new SentryAlertEventArgs(alert));
            }
            catch (Exception ex)
            {
                Log.Error("Sentry alert listener failed", ex);
            }
            // E-mail and SMS go out only while their switch in the notification settings is on.
            SentryNotificationConfig config = m_store.NotificationConfig;
            foreach (INotificationChannel channel in m_channels)
            {
                // In-app channels always want the alert; e-mail and SMS need both the rule's
                // switch and the global switch on.
                bool wanted = channel.Kind == SentryChannelKind.InApp
                    || (channel.Kind == SentryChannelKind.Email && email && config.EmailEnabled)
                    || (channel.Kind == SentryChannelKind.Sms && sms && config.SmsEnabled);
                // Channels that report themselves as not configured are skipped without any log.
                if (!wanted || !channel.IsConfigured) continue;
                // Sending runs off the evaluation pass, so a slow service does not hold it up.
                _ = channel.SendAsync(alert, CancellationToken.None);
            }
        }

        private void UpdateStatus()
        {
            // While HoldStatusForTest is set, Status is left untouched.
            if (HoldStatusForTest) return;
            List<SentryAlert> open;
            // Open alerts are copied under the lock and examined outside it.
            lock (m_lock) { open = m_active.Values.Select(a => a.Alert).ToList(); }
            // Only one error and one warning are shown, whichever the dictionary yields first;
            // Info alerts never reach Status.
            SentryAlert error = open.FirstOrDefault(a => a.Severity == SentrySeverity.Error);
            SentryAlert warning = open.FirstOrDefault(a => a.Severity == SentrySeverity.Warning);
            if (error != null) Status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.SENTRY_TRIGGERED, error.Title, error.Message);
            else Status.clearError();
            if (warning != null) Status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.SENTRY_TRIGGERED, warning.Title, warning.Message);
            else Status.clearWarning();
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                // A second Dispose does nothing; once disposed, Start throws.
                if (m_disposed) return;
                m_disposed = true;
            }
            // Open alerts are dropped without recovery alerts.
            Stop();
        }
    }
}
