/*
 * Builds the device workspace by creating inventory, rule and detail view models around one shared
 * device registry, and routing their callbacks to the poll and control services. A change of
 * selection in the inventory updates the detail view and starts a debounced refresh of that
 * device. A dispatcher timer copies poll activity counts into the inventory, and poll status
 * events are turned into status text and a colour kind on the UI. Rule commands build disabled
 * rules or groups prefilled from a device, gateway or sensor, add them to the rule view model and
 * switch the tab. Identify and DMX-address commands go through the control service and report
 * through the error and info callbacks, and a successful address change is read back after a
 * delay. Dispose sets a flag that the timer and status handlers check, detaches events and timers,
 * and disposes the child view models but not the services.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model;
using ELM.Model.Devices;
using ELM.Model.Sentry;
using ELM.Model.Sentry.Secrets;
using ELM.Model.Threading;
using ELM.ViewModel.Devices;

namespace ELM.ViewModel.Sentry
{
    /// <summary>
    /// Device Manager workspace: inventory + discovery/poll, selected-device detail, rule
    /// builder, and incidents. The console owns the registry/store/engine; this assembles
    /// the workspace's view models.
    /// </summary>
    public sealed partial class SentryWorkspaceViewModel : ObservableObject, IDisposable
    {
        private readonly DeviceInventoryViewModel m_inventory;
        private readonly SentryViewModel m_sentry;
        private readonly DeviceDetailViewModel m_detail;
        /// <summary>
        /// The poll and control services may be null, and each use in this class checks for that,
        /// so the workspace still builds and shows without them.
        /// </summary>
        private readonly RdmPollService m_poll;
        private readonly RdmControlService m_control;
        private readonly DeviceRegistry m_registry;
        /// <summary>
        /// Both callbacks take a title and a message and are optional; every call uses ?.Invoke, so
        /// with no callback the outcome is simply dropped.
        /// </summary>
        private readonly Action<string, string> m_onError;
        private readonly Action<string, string> m_onInfo;
        // Time given a device to apply a new DMX address before it is read back for
        // verification through DMX_START_ADDRESS.
        private const int DmxVerifyDelayMs = 2000;
        /// <summary>
        /// Stays null when there is no poll service or it has no monitor queue, and Queue then
        /// returns null.
        /// </summary>
        private readonly TransactionQueueViewModel m_queue;

        internal SentryWorkspaceViewModel(DeviceRegistry registry, RuleStore ruleStore,
            SentryRuleEngine engine, ISentrySecretStore secretStore,
            RdmPollService poll, RdmPollConfigStore pollConfigStore = null,
            Func<int> discoveryTimeoutMs = null, Func<int> discoveryMaxRetries = null,
            RdmControlService control = null,
            Action<string, string> onError = null, Action<string, string> onInfo = null)
        {
            // The check runs before any field is set or any event is subscribed, so a failed
            // construction leaves nothing attached.
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            m_poll = poll;
            m_control = control;
            m_registry = registry;
            m_onError = onError;
            m_onInfo = onInfo;
            // The inventory gets delegates rather than the poll service, so its refresh, discover
            // and stop actions go through the kick wrappers below, which do nothing without a poll
            // service and swallow exceptions.
            m_inventory = new DeviceInventoryViewModel(registry, allowSeeding: false,
                quietRefresh: kickQuietRefresh,
                forceDiscover: kickForceDiscover,
                pollConfig: pollConfigStore,
                stopPoll: kickStopPoll);
            m_sentry = new SentryViewModel(ruleStore, engine, secretStore, registry);
            // The detail view's identify and DMX actions go through the control service and report
            // through the workspace callbacks, not through the detail view.
            m_detail = new DeviceDetailViewModel(registry,
                refresh: refreshDevice,
                pollSensors: pollSensors,
                identify: identifyByUid,
                setDmxAddress: setDmxByUid);
            // RDM Queue lists the live communication-channel queue.
            if (m_poll != null && m_poll.MonitorQueue != null)
                m_queue = new TransactionQueueViewModel(m_poll.MonitorQueue, false);
            // This subscription is what carries a new selection to the detail view and the
            // debounced refresh; Dispose removes it.
            m_inventory.PropertyChanged += onInventoryPropertyChanged;
            if (m_poll != null)
            {
                m_poll.StatusChanged += onPollStatusChanged;
                // Reads the status once at construction so the banner is correct before the first
                // StatusChanged event arrives.
                updateMonitoringStatus();
                // Dispatcher timers need a running WPF application; without one, the activity
                // counts are never filled in.
                if (System.Windows.Application.Current != null)
                {
                    // Activity indicator: priority/background request counts, polled every 500 ms.
                    m_activityTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(500),
                    };
                    m_activityTimer.Tick += onActivityTick;
                    m_activityTimer.Start();
                    // One immediate tick fills the counts at once instead of leaving them empty
                    // for the first 500 ms.
                    onActivityTick(null, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Priority (in) and background (out) counts come from the poll service; the inventory
        /// counts as communicating when their sum is positive, e.g. 0 and 3 gives true. The
        /// disposed check covers a tick that is already queued.
        /// </summary>
        private void onActivityTick(object sender, EventArgs e)
        {
            if (m_disposed || m_poll == null) return;
            m_poll.GetPollActivity(out int inCount, out int outCount);
            m_inventory.PriorityRequestCount = inCount;
            m_inventory.BackgroundRequestCount = outCount;
            m_inventory.IsCommunicating = (inCount + outCount) > 0;
        }

        [ObservableProperty]
        private string _monitoringStatusText = "";

        [ObservableProperty]
        private string _monitoringStatusKind = "Gray";

        [ObservableProperty]
        private bool _isMonitoringHeld;

        [ObservableProperty]
        private bool _isMonitoringStatusVisible;

        /// <summary>
        /// False without a poll service, because ToggleMonitoringHold would then have nothing to
        /// change.
        /// </summary>
        public bool CanHoldMonitoring => m_poll != null;

        [RelayCommand]
        private void ToggleMonitoringHold()
        {
            if (m_poll == null) return;
            // The banner is refreshed at once instead of waiting for the poll service to raise
            // StatusChanged.
            m_poll.ManualHold = !m_poll.ManualHold;
            updateMonitoringStatus();
        }

        private void onPollStatusChanged(object sender, EventArgs e)
        {
            // StatusChanged can be raised away from the UI, so the update is routed through
            // UiDispatch rather than run directly on the raising thread.
            UiDispatch.CheckBeginInvokeOnUI(() => updateMonitoringStatus());
        }

        private void updateMonitoringStatus()
        {
            if (m_disposed || m_poll == null)
            {
                IsMonitoringStatusVisible = false;
                return;
            }
            IsMonitoringStatusVisible = true;
            IsMonitoringHeld = m_poll.ManualHold;
            // A manual hold masks every status except Disabled: Monitoring plus hold shows the
            // yellow hold text, while Disabled plus hold still shows gray "NOT running".
            MonitoringStatus s = (m_poll.ManualHold
                && m_poll.Status != MonitoringStatus.Disabled)
                ? MonitoringStatus.ManualHold : m_poll.Status;
            switch (s)
            {
                case MonitoringStatus.Disabled:
                    MonitoringStatusText = "Monitoring NOT running";
                    MonitoringStatusKind = "Gray";
                    break;
                case MonitoringStatus.OutsideWindow:
                    MonitoringStatusText = "Outside monitoring window";
                    MonitoringStatusKind = "Yellow";
                    break;
                case MonitoringStatus.ContentActive:
                    MonitoringStatusText = "Monitoring NOT running (content using the interface)";
                    MonitoringStatusKind = "Yellow";
                    break;
                case MonitoringStatus.ManualHold:
                    MonitoringStatusText = "Monitoring temporarily stopped (manual hold)";
                    MonitoringStatusKind = "Yellow";
                    break;
                // Idle shares its text with Disabled but is shown red rather than gray.
                case MonitoringStatus.Idle:
                    MonitoringStatusText = "Monitoring NOT running";
                    MonitoringStatusKind = "Red";
                    break;
                case MonitoringStatus.Monitoring:
                    MonitoringStatusText = "Monitoring running";
                    MonitoringStatusKind = "Green";
                    break;
                // An unlisted status leaves the previous text and kind unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Re-read the device rate cap when the workspace is displayed.
        /// </summary>
        public void RefreshCapacity() => m_inventory?.RefreshCapacity();

        public DeviceInventoryViewModel Inventory => m_inventory;

        public SentryViewModel Sentry => m_sentry;

        public DeviceDetailViewModel Detail => m_detail;

        public TransactionQueueViewModel Queue => m_queue;

        // ---- jump-to-rule ----

        [ObservableProperty] private int _selectedTab;

        /// <summary>
        /// A null argument falls back to the inventory selection. The rule is created disabled with
        /// threshold 0, so the user is expected to adjust it before turning it on.
        /// </summary>
        [RelayCommand]
        private void CreateThresholdRuleForDevice(Device device)
        {
            if (device == null) device = m_inventory.SelectedDevice;
            if (device == null || m_sentry == null) return;
            var rule = new SentryRule
            {
                Name = "Temperature warning — " + deviceLabel(device),
                Enabled = false,
                Kind = SentryRuleKind.SensorThreshold,
                ScopeKind = SentryScopeKind.Device,
                TargetUid = device.Uid.ToString(),
                Comparison = ThresholdComparison.Above,
                Threshold = 0,
                DebounceSeconds = 5,
            };
            m_sentry.AddRuleInstance(rule);
            // Tab index 1 is where each create command sends the user after adding the rule or
            // group.
            SelectedTab = 1;
        }

        [RelayCommand]
        private void CreateOfflineRuleForDevice(Device device)
        {
            if (device == null) device = m_inventory.SelectedDevice;
            if (device == null || m_sentry == null) return;
            var rule = new SentryRule
            {
                Name = "Device offline — " + deviceLabel(device),
                Enabled = false,
                Kind = SentryRuleKind.DeviceOffline,
                OfflineDetection = SentryOfflineDetection.MissingOrStale,
                ScopeKind = SentryScopeKind.Device,
                TargetUid = device.Uid.ToString(),
                DebounceSeconds = 5,
            };
            m_sentry.AddRuleInstance(rule);
            SelectedTab = 1;
        }

        [RelayCommand]
        private void CreateOfflineRuleForGateway(Gateway gateway)
        {
            // Unlike the device commands, there is no fallback to a selection. The rule uses a 30
            // s staleness timeout, a 30 s debounce and Error severity.
            if (gateway == null || m_sentry == null) return;
            var rule = new SentryRule
            {
                Name = "Gateway offline — " + gatewayLabel(gateway),
                Enabled = false,
                Subject = SentrySubject.Gateway,
                Kind = SentryRuleKind.DeviceOffline,
                OfflineDetection = SentryOfflineDetection.MissingOrStale,
                ScopeKind = SentryScopeKind.Gateway,
                GatewayKey = gateway.Key,
                StalenessTimeoutSeconds = 30,
                DebounceSeconds = 30,
                Severity = SentrySeverity.Error,
            };
            m_sentry.AddRuleInstance(rule);
            SelectedTab = 1;
        }

        [RelayCommand]
        private void CreateThresholdRuleForSensor(SensorRowViewModel sensor)
        {
            if (sensor == null || m_sentry == null) return;
            // The device comes from the detail view, which shows the sensor, not from the
            // inventory selection.
            Device device = m_detail.SelectedDevice;
            if (device == null) return;
            SensorReading reading = sensor.Reading;
            SentrySensorClass cls = SentrySensorClassifier.Classify(reading);
            // The threshold starts at the sensor's current value, so a new rule compares readings
            // above what the sensor reads now.
            short threshold = reading.Value;
            // An unnamed sensor is labelled by its number, e.g. sensor 3 gives "Sensor 3".
            var rule = new SentryRule
            {
                Name = "Sensor threshold — " + deviceLabel(device) + ", "
                    + (string.IsNullOrEmpty(reading.Name) ? "Sensor " + reading.SensorNumber : reading.Name),
                Enabled = false,
                Kind = SentryRuleKind.SensorThreshold,
                SensorClass = cls,
                ScopeKind = SentryScopeKind.Device,
                TargetUid = device.Uid.ToString(),
                Comparison = ThresholdComparison.Above,
                Threshold = threshold,
                DebounceSeconds = 5,
            };
            m_sentry.AddRuleInstance(rule);
            SelectedTab = 1;
        }

        /// <summary>
        /// Only Device items in the list are counted and other objects are skipped. If none are
        /// found, the inventory selection becomes the single member, and with no selection nothing
        /// is created. Three devices give "Device group — 3 devices".
        /// </summary>
        [RelayCommand]
        private void CreateGroupFromSelection(System.Collections.IList selected)
        {
            if (m_sentry == null) return;
            var group = new SentryDeviceGroup();
            int count = 0;
            if (selected != null)
            {
                foreach (object o in selected)
                {
                    if (o is Device d)
                    {
                        group.MemberUids.Add(d.Uid.ToString());
                        count++;
                    }
                }
            }
            if (count == 0)
            {
                Device selected2 = m_inventory.SelectedDevice;
                if (selected2 == null) return;
                group.MemberUids.Add(selected2.Uid.ToString());
                count = 1;
            }
            group.Name = "Device group — " + count + " devices";
            m_sentry.AddGroupInstance(group);
            SelectedTab = 1;
        }

        [RelayCommand]
        private Task IdentifyDevice(Device device)
        {
            if (device == null) device = m_inventory.SelectedDevice;
            if (device == null) return Task.CompletedTask;
            // Passes the opposite of the device's current identify state, so the command toggles
            // identify.
            return identifyByUid(device.Uid, !device.IsIdentifying);
        }

        // Stops identify on all devices.
        [RelayCommand]
        private async Task StopAllIdentify()
        {
            if (m_control == null) return;
            // Only an exception reaches the error callback here; the awaited result is not
            // examined.
            try { await m_control.StopAllIdentifyAsync(); }
            catch (Exception ex) { m_onError?.Invoke("Identify failed", ex.Message); }
        }

        private async Task identifyByUid(RdmUid uid, bool on)
        {
            if (m_control == null) return;
            try
            {
                RdmControlResult r = await m_control.SetIdentifyAsync(uid, on);
                // A failed result is titled by direction ("Identify failed" or "Stop Identify
                // failed"), but any exception is always reported as "Identify failed".
                if (!r.Ok) m_onError?.Invoke(on ? "Identify failed" : "Stop Identify failed", r.Message);
            }
            catch (Exception ex) { m_onError?.Invoke("Identify failed", ex.Message); }
        }

        private async Task setDmxByUid(RdmUid uid, short address)
        {
            if (m_control == null) return;
            try
            {
                RdmControlResult r = await m_control.SetDmxAddressAsync(uid, address);
                if (r.Ok)
                {
                    m_onInfo?.Invoke("DMX address", "DMX address set to " + address + " and saved to the device");
                    // The read-back is started but not awaited, so this method and its success
                    // message finish before the verification does.
                    verifyDmxAddressAsync(uid, address);
                }
                else m_onError?.Invoke("DMX address change failed", r.Message);
            }
            catch (Exception ex) { m_onError?.Invoke("DMX address change failed", ex.Message); }
        }

        // Give the device a moment to apply the new address, then read DMX_START_ADDRESS
        // back and compare the registry record with the requested value.
        private async Task verifyDmxAddressAsync(RdmUid uid, short expected)
        {
            // Verification needs the poll service, the registry and a running application; without
            // them the address is set but never checked.
            if (m_poll == null || m_registry == null || System.Windows.Application.Current == null) return;
            try
            {
                await Task.Delay(DmxVerifyDelayMs);
                const int paramGetDataBlock = 0x00F0;   // DMX_START_ADDRESS
                // The one-second timeout bounds the read-back. The reply is not compared directly:
                // the comparison uses the registry record that the poll service updates.
                var addrOut = await m_poll.SendInteractiveAsync(uid, (Acn.Rdm.RdmParameters)paramGetDataBlock,
                    () => new Acn.Rdm.Packets.DMX.DmxStartAddress.Get(),
                    "Verify DMX address " + uid, "DMX address verify",
                    TimeSpan.FromSeconds(1));
                // A failed read-back ends quietly, with no message to the user.
                if (!addrOut.Ok) return;

                await Task.Delay(200);   // let the poll's own completion handler settle the record
                // A device missing from the registry is skipped silently; only a stored address
                // that differs from the requested one is reported.
                if (m_registry.TryGetDevice(uid, out Device device)
                    && device != null && device.DmxAddress != expected)
                    m_onError?.Invoke("DMX address differs",
                        "Expected DMX address " + expected + ", device reports " + device.DmxAddress + " — it may have changed it.");
            }
            catch { }
        }

        /// <summary>
        /// Falls back to the UID text when the label is null or empty, so generated names always
        /// identify the device.
        /// </summary>
        private static string deviceLabel(Device device)
        {
            if (device == null) return "";
            if (!string.IsNullOrEmpty(device.Label)) return device.Label;
            return device.Uid.ToString();
        }

        /// <summary>
        /// An install name made only of whitespace counts as unset and falls back to DisplayLabel.
        /// </summary>
        private static string gatewayLabel(Gateway gateway)
        {
            if (gateway == null) return "";
            // The installation name, when set, is the chosen label.
            if (!string.IsNullOrWhiteSpace(gateway.InstallName)) return gateway.InstallName;
            return gateway.DisplayLabel;
        }

        // ---- lifecycle ----

        private static ELM.Model.Console RequireConsole(ELM.Model.Console console)
        {
            if (console == null)
                throw new ArgumentNullException(nameof(console));
            return console;
        }

        private void onInventoryPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of SelectedDevice matters. The detail view is updated at once,
            // including to null, while the RDM refresh is debounced.
            if (e.PropertyName != nameof(DeviceInventoryViewModel.SelectedDevice)) return;
            Device device = m_inventory.SelectedDevice;
            m_detail.SetDevice(device);
            if (device != null) scheduleRefresh(device.Uid);
        }

        /// <summary>
        /// Created on the first selection and reused; Dispose stops it and drops it.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_refreshDebounce;
        private System.Windows.Threading.DispatcherTimer m_activityTimer;
        /// <summary>
        /// Only the newest selection is kept, so the refresh goes to whichever device was chosen
        /// last.
        /// </summary>
        private RdmUid m_pendingRefresh;

        private void scheduleRefresh(RdmUid uid)
        {
            // Without a running application a selection change never triggers a refresh.
            if (System.Windows.Application.Current == null) return;
            m_pendingRefresh = uid;
            if (m_refreshDebounce == null)
            {
                m_refreshDebounce = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(350),
                };
                m_refreshDebounce.Tick += (o, e2) =>
                {
                    // Stopping inside the tick makes the timer fire once per burst of selections.
                    m_refreshDebounce.Stop();
                    refreshDevice(m_pendingRefresh);
                };
            }
            // Stop then Start restarts the 350 ms wait on every call: selecting A and then B
            // within 350 ms refreshes only B.
            m_refreshDebounce.Stop();
            m_refreshDebounce.Start();
        }

        private void refreshDevice(RdmUid uid)
        {
            // These wrappers run as UI callbacks, so they swallow exceptions and do nothing when
            // there is no poll service.
            try { m_poll?.RefreshDevice(uid); } catch { }
        }

        private void pollSensors(RdmUid uid, IReadOnlyList<byte> sensorNumbers)
        {
            try { m_poll?.RefreshSensors(uid, sensorNumbers); } catch { }
        }

        private void kickQuietRefresh()
        {
            try { m_poll?.RefreshKnownNow(); } catch { }
        }

        private void kickForceDiscover()
        {
            try { m_poll?.ForceDiscoverNow(); } catch { }
        }

        private void kickStopPoll()
        {
            try { m_poll?.AbortActivePoll(); } catch { }
        }

        /// <summary>
        /// Checked by the activity tick and the status update, so callbacks that are already queued
        /// do nothing after disposal.
        /// </summary>
        private bool m_disposed;

        public void Dispose()
        {
            // A second call returns early, so Dispose can be called more than once.
            if (m_disposed) return;
            m_disposed = true;
            m_inventory.PropertyChanged -= onInventoryPropertyChanged;
            if (m_poll != null) m_poll.StatusChanged -= onPollStatusChanged;
            // A refresh that is still waiting in the debounce timer is abandoned here.
            if (m_refreshDebounce != null) { m_refreshDebounce.Stop(); m_refreshDebounce = null; }
            if (m_activityTimer != null)
            {
                m_activityTimer.Stop();
                m_activityTimer.Tick -= onActivityTick;
                m_activityTimer = null;
            }
            // Detach only — the poll service, control service, registry, and stores are
            // console-owned.
            try { m_inventory.Dispose(); } catch { }
            // Each child is disposed in its own try, so one failure does not stop the others from
            // being disposed.
            try { m_sentry.Dispose(); } catch { }
            try { m_detail.Dispose(); } catch { }
            try { m_queue?.Dispose(); } catch { }
        }
    }
}
