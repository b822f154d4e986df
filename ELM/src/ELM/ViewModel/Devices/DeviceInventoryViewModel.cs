/*
 * Presents the device registry as a filterable, groupable table plus a list of gateway tiles, and
 * keeps the counts, the capacity banner and the first-run visibility flags in step with it. The
 * constructor subscribes to the registry's three change events. Each handler recounts through
 * UiDispatch and, while grouped by gateway, may reconcile the tiles against a registry snapshot.
 * FilterText drives both the view's filter predicate and the paged registry queries; view
 * refreshes are debounced when an Application exists. The optional collaborator actions are
 * invoked by commands that swallow their exceptions, and Dispose detaches the handlers and stops
 * the debounce timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model;
using ELM.Model.Devices;
using ELM.Model.Threading;
using ELM.View;

namespace ELM.ViewModel.Devices
{
    // The Devices tab. Backed by DeviceRegistry, which holds every device and gateway.
    // The DataGrid is bound to a CollectionViewSource view over the registry's collection
    // rather than to FastObservableCollection directly.
    //
    // Counts are marshalled to the dispatcher explicitly, as registry events can arrive
    // on worker threads.
    public partial class DeviceInventoryViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// The single source of devices and gateways; every count, snapshot and query reads from
        /// it.
        /// </summary>
        readonly DeviceRegistry m_registry;
        /// <summary>
        /// The optional delegates below are stored as given; null disables the matching feature
        /// through its Is...Available property.
        /// </summary>
        readonly Action m_quietRefresh;
        readonly Action m_forceDiscover;
        readonly Action m_stopPoll;
        readonly RdmPollConfigStore m_pollConfig;
        /// <summary>
        /// Limit delegates are read on every updateCapacity pass, so a changed limit only shows
        /// after the next recount or RefreshCapacity call.
        /// </summary>
        readonly Func<int> m_deviceLimit;
        readonly Func<int> m_nodeLimit;
        /// <summary>
        /// Makes Dispose idempotent.
        /// </summary>
        bool m_disposed;
        /// <summary>
        /// Created lazily on the first filter change that has an Application, and set back to null
        /// by Dispose.
        /// </summary>
        DispatcherTimer? m_filterDebounce;

        /// <summary>
        /// Filled only by rebuildGatewayNodes, so it holds the last reconciled state and goes stale
        /// while grouping is not Gateway.
        /// </summary>
        public ObservableCollection<GatewayNodeViewModel> GatewayNodes { get; } =
            new ObservableCollection<GatewayNodeViewModel>();
        // Index for the gateway-grouped tile list, so existing tiles are reused when
        // devices/gateways change.
        readonly System.Collections.Generic.Dictionary<string, GatewayNodeViewModel>
            m_gatewayNodeByKey = new System.Collections.Generic.Dictionary<string, GatewayNodeViewModel>(StringComparer.Ordinal);

        /// <summary>
        /// Read by filterDevice, QueryDevicePage and FilteredDeviceCount; setting it goes through
        /// OnFilterTextChanged.
        /// </summary>
        [ObservableProperty]
        private string _filterText = "";

        /// <summary>
        /// Changing it re-groups the view and, on entering Gateway, rebuilds the tiles.
        /// </summary>
        [ObservableProperty]
        private DeviceGrouping _grouping;

        /// <summary>
        /// Assigned only in recomputeCounts; its change handler re-evaluates the export command and
        /// the first-run flags.
        /// </summary>
        [ObservableProperty]
        private int _deviceCount;

        [ObservableProperty]
        private int _gatewayCount;

        [ObservableProperty]
        private Device? _selectedDevice;

        /// <summary>
        /// Written by updateCapacity together with CapacityBannerText.
        /// </summary>
        [ObservableProperty]
        private bool _isOverCapacity;

        // True while the table is grouped by gateway, which shows a tile per gateway.
        [ObservableProperty]
        private bool _isGatewayGrouping;

        /// <summary>
        /// A change re-raises IsInstructionVisible and IsFirstRunBlockVisible, because the CTA
        /// hides while communication is in progress.
        /// </summary>
        [ObservableProperty]
        private bool _isCommunicating;

        [ObservableProperty]
        private int _backgroundRequestCount;

        [ObservableProperty]
        private int _priorityRequestCount;

        /// <summary>
        /// Empty when within limits, otherwise one line per exceeded limit, joined by newlines.
        /// </summary>
        [ObservableProperty]
        private string _capacityBannerText = "";

        /// <summary>
        /// Only the registry is required; each omitted delegate or store turns its feature off
        /// rather than failing.
        /// </summary>
        public DeviceInventoryViewModel(DeviceRegistry registry, bool allowSeeding = true,
            Action? quietRefresh = null, Action? forceDiscover = null,
            RdmPollConfigStore? pollConfig = null, Func<int>? deviceLimit = null,
            Func<int>? nodeLimit = null, Action? stopPoll = null)
        {
            if (registry == null)
            {
                throw new ArgumentNullException(nameof(registry));
            }
            m_registry = registry;
            m_quietRefresh = quietRefresh;
            m_forceDiscover = forceDiscover;
            m_stopPoll = stopPoll;
            m_pollConfig = pollConfig;
            m_deviceLimit = deviceLimit;
            m_nodeLimit = nodeLimit;
            IsSeedingAllowed = allowSeeding;
            // Runs before the view is built over Devices and before the first recount reads the
            // registry counts.
            m_registry.EnsureMaterialized();

            // The filter is installed here, so every later Refresh re-runs filterDevice against
            // the current FilterText.
            DevicesView = new CollectionViewSource { Source = Devices }.View;
            DevicesView.Filter = filterDevice;

            // These subscriptions keep this instance reachable from the registry until Dispose
            // removes them.
            m_registry.DeviceChanged += onDeviceChanged;
            m_registry.GatewayChanged += onGatewayChanged;
            m_registry.BulkChanged += onBulkChanged;

            // Gives the counts, banner and first-run flags their initial values from whatever the
            // registry already holds.
            recomputeCounts();
        }

        public DeviceRegistry Registry
        {
            get
            {
                return m_registry;
            }
        }

        public bool IsSeedingAllowed
        {
            get;
        }

        public FastObservableCollection<Device> Devices
        {
            get
            {
                return m_registry.Devices;
            }
        }

        public ICollectionView DevicesView
        {
            get;
        }

        public Array GroupingOptions
        {
            get
            {
                // Returns a new array of every DeviceGrouping value on each get, for a picker to
                // bind to.
                return Enum.GetValues(typeof(DeviceGrouping));
            }
        }

        // Whether the first-time-experience CTA should be shown: nothing has been discovered
        // yet, nothing is poking the network right now, and there is a known way to start.
        public bool IsInstructionVisible
        {
            get
            {
                // Computed, so its change events come from the count and IsCommunicating handlers.
                // Example: with no devices or gateways, not communicating and a discover action
                // supplied, it is true; once one device is counted, DeviceCount becomes 1 and it
                // turns false.
                return DeviceCount == 0 && GatewayCount == 0 && !IsCommunicating && IsForceDiscoverAvailable;
            }
        }

        // The orientation block: shown until the user first requests discovery.
        public bool IsOrientationVisible
        {
            get
            {
                // Depends on HasUserRequestedDiscovery, so ForceDiscover raises its change event
                // by hand.
                return !HasUserRequestedDiscovery && IsForceDiscoverAvailable;
            }
        }

        // Set by ForceDiscover and never cleared.
        public bool HasUserRequestedDiscovery
        {
            get;
            private set;
        }

        // True while either the CTA block or the orientation block is on screen.
        public bool IsFirstRunBlockVisible
        {
            get
            {
                // Raised alongside each of its two inputs, since it has no backing field.
                return IsInstructionVisible || IsOrientationVisible;
            }
        }

        [RelayCommand]
        private void ClearFilter()
        {
            // Goes through the generated setter, so clearing is debounced like typing.
            FilterText = "";
        }

        [RelayCommand]
        private void CollapseAllGateways()
        {
            // Affects only tiles that currently exist; tiles created later keep their own default
            // state.
            foreach (GatewayNodeViewModel node in GatewayNodes)
            {
                node.IsExpanded = false;
            }
        }

        [RelayCommand]
        private void ExpandAllGateways()
        {
            foreach (GatewayNodeViewModel node in GatewayNodes)
            {
                node.IsExpanded = true;
            }
        }

        [RelayCommand]
        private void Refresh()
        {
            // Refreshes the view at once, bypassing the filter debounce, then recounts and asks
            // the collaborator for a quiet refresh.
            if (DevicesView != null)
            {
                DevicesView.Refresh();
            }
            recomputeCounts();
            try
            {
                // Exceptions from the collaborator are swallowed so the command never faults the
                // UI.
                m_quietRefresh?.Invoke();
            }
            catch
            {
            }
        }

        // The empty-state discovery trigger, available only when a force-discover action
        // was supplied.
        public bool IsForceDiscoverAvailable
        {
            get
            {
                return m_forceDiscover != null;
            }
        }

        public void ForceDiscover()
        {
            // Marks the user as having requested discovery, once, on the first call.
            if (!HasUserRequestedDiscovery)
            {
                // The flag is raised before the action runs, so the orientation block hides even
                // if the action throws.
                HasUserRequestedDiscovery = true;
                OnPropertyChanged(nameof(IsOrientationVisible));
                OnPropertyChanged(nameof(IsFirstRunBlockVisible));
            }
            try
            {
                // Exceptions are swallowed, as in Refresh and StopPoll.
                m_forceDiscover?.Invoke();
            }
            catch
            {
            }
        }

        public bool IsStopAvailable
        {
            get
            {
                return m_stopPoll != null;
            }
        }

        [RelayCommand]
        private void StopPoll()
        {
            try
            {
                // A null action makes this a no-op; IsStopAvailable lets the view hide the button
                // in that case.
                m_stopPoll?.Invoke();
            }
            catch
            {
            }
        }

        public bool IsPollSettingsAvailable
        {
            get
            {
                return m_pollConfig != null;
            }
        }

        public RdmPollConfigStore? PollConfigStore
        {
            get
            {
                return m_pollConfig;
            }
        }

        // Exports the full inventory (every known gateway and device, not the filtered
        // view) to CSV. The snapshot is taken once; the gateway lookup for each row's
        // IP is a local dictionary rather than a registry call per device.
        bool CanExportInventory()
        {
            // OnDeviceCountChanged re-queries this, so the export command enables when the first
            // device is counted.
            return DeviceCount > 0;
        }

        [RelayCommand(CanExecute = "CanExportInventory")]
        private void ExportInventory()
        {
            List<Gateway> gateways;
            List<Device> devices;
            // DeviceCount is set through UiDispatch and can lag the registry, so the snapshot
            // itself is checked for emptiness.
            m_registry.SnapshotForSerialization(out gateways, out devices);
            if (devices.Count == 0)
            {
                return;
            }
            // Keys are matched ignoring case here, unlike the ordinal index used for tiles;
            // gateways whose keys differ only in case collapse into one entry, the later one
            // winning.
            Dictionary<string, Gateway> gatewayByKey = new Dictionary<string, Gateway>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < gateways.Count; i++)
            {
                Gateway g = gateways[i];
                if (g != null && g.Key != null)
                {
                    gatewayByKey[g.Key] = g;
                }
            }
            // A null or empty path means the save dialog was cancelled, and nothing is written.
            string? path = ViewConstants.browseForFileSave("Inventory.SaveTitle",
                "csv", "Inventory.SaveFilter", "dmx-inventory");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // Rows are copied into plain objects on the calling thread, so the export work never
            // touches live Device objects.
            List<InventoryRow> rows = new List<InventoryRow>(devices.Count);
            for (int i = 0; i < devices.Count; i++)
            {
                Device d = devices[i];
                string ip = "";
                Gateway? g;
                // Devices with no gateway key, or a key missing from the snapshot, get an empty
                // IP.
                if (d.GatewayKey != null && gatewayByKey.TryGetValue(d.GatewayKey, out g) && g != null)
                {
                    ip = g.Ip ?? "";
                }
                rows.Add(new InventoryRow
                {
                    Uid = d.Uid.ToString(), Manufacturer = d.ManufacturerLabel, Model = d.ModelName, ModelId = d.ModelId,
                    Label = d.Label, GatewayKey = d.GatewayKey, Ip = ip, Universe = d.Universe,
                    DmxAddress = d.DmxAddress, Footprint = d.DmxFootprint, Personality = d.Personality,
                    Presence = d.Presence.ToString(), LastSeenUtc = d.LastSeenUtc
                });
            }
            // Writes one header record and then one record per row, checking for cancellation
            // before each row and returning without writing further rows once cancelled.
            void exportWork(WorkProgress progress)
            {
                ELM.Model.Export.CsvExport.Write(path, writer =>
                {
                    // Uid and Manufacturer headers are fixed text; the others are localized with
                    // English fallbacks, so the column order must stay aligned with the row fields
                    // below.
                    writer.WriteField("Uid");
                    writer.WriteField("Manufacturer");
                    writer.WriteField(Localizer.T("DeviceTable.Header.Model", "Model"));
                    writer.WriteField(Localizer.T("Inventory.Export.Header.ModelId", "Model ID"));
                    writer.WriteField(Localizer.T("DeviceTable.Header.Label", "Label"));
                    writer.WriteField(Localizer.T("DeviceTable.Header.Gateway", "Gateway"));
                    writer.WriteField(Localizer.T("Inventory.Export.Header.Ip", "IP"));
                    writer.WriteField(Localizer.T("Inventory.Export.Header.Universe", "Universe"));
                    writer.WriteField(Localizer.T("Inventory.Export.Header.Address", "Address"));
                    writer.WriteField(Localizer.T("Inventory.Export.Header.Footprint", "Footprint"));
                    writer.WriteField(Localizer.T("DeviceTable.Header.Personality", "Personality"));
                    writer.WriteField(Localizer.T("DeviceTable.Header.Presence", "Presence"));
                    writer.WriteField(Localizer.T("Inventory.Export.Header.LastSeen", "Last Seen"));
                    writer.NextRecord();
                    for (int i = 0; i < rows.Count; i++)
                    {
                        if (progress != null && progress.IsCancelled)
                        {
                            return;
                        }
                        InventoryRow row = rows[i];
                        writer.WriteField(row.Uid);
                        writer.WriteField(row.Manufacturer);
                        writer.WriteField(row.Model);
                        writer.WriteField(row.ModelId);
                        writer.WriteField(row.Label);
                        writer.WriteField(row.GatewayKey);
                        writer.WriteField(row.Ip);
                        writer.WriteField(row.Universe);
                        writer.WriteField(row.DmxAddress);
                        writer.WriteField(row.Footprint);
                        writer.WriteField(row.Personality);
                        writer.WriteField(row.Presence);
                        // Written in the round-trip format with the invariant culture, so the
                        // timestamp reads back the same under any locale.
                        writer.WriteField(row.LastSeenUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                        writer.NextRecord();
                    }
                });
            }
            // Passes true only above 500 rows: 501 rows gives true, 500 gives false.
            ViewConstants.executeNowOrInThread(rows.Count > 500, exportWork);
        }

        /// <summary>
        /// A detached copy of one device's exported fields, built before the export work starts.
        /// </summary>
        private sealed class InventoryRow
        {
            public string Uid = "";
            public string Manufacturer = "";
            public string Model = "";
            public ushort ModelId;
            public string Label = "";
            public string? GatewayKey;
            public string Ip = "";
            public int Universe;
            public int DmxAddress;
            public int Footprint;
            public int Personality;
            public string Presence = "";
            public DateTime LastSeenUtc;
        }

        [RelayCommand(CanExecute = "IsSeedingAllowed")]
        private void SeedSampleDevices()
        {
            // Repeats the CanExecute check, so an Execute call that skips CanExecute still seeds
            // nothing.
            if (!IsSeedingAllowed)
            {
                return;
            }
            FoundationDemoSeeder.SeedDevices(m_registry, 4, 50);
        }

        private bool filterDevice(object item)
        {
            // Anything that is not a Device reaches MatchesFilter as null.
            return DeviceRegistry.MatchesFilter(item as Device, FilterText);
        }

        // Paged read for the table: only the requested filtered rows are returned.
        public System.Collections.Generic.IReadOnlyList<Device> QueryDevicePage(
            int offset, int limit, out int total)
        {
            // Filtering and paging run in the registry with the current FilterText, independent of
            // DevicesView, its grouping and the debounce timer.
            return m_registry.QueryDevices(FilterText, offset, limit, out total);
        }

        public int FilteredDeviceCount
        {
            get
            {
                // Recounted on every get; nothing is cached.
                return m_registry.CountDevices(FilterText);
            }
        }

        private void applyGrouping()
        {
            if (DevicesView == null)
            {
                return;
            }
            // Existing descriptions are cleared first, so at most one grouping is ever applied.
            DevicesView.GroupDescriptions.Clear();
            string? property = null;
            switch (Grouping)
            {
                case DeviceGrouping.Gateway:
                    property = nameof(Device.GatewayKey);
                    break;
                case DeviceGrouping.Manufacturer:
                    property = nameof(Device.ManufacturerLabel);
                    break;
                case DeviceGrouping.Model:
                    property = nameof(Device.ModelDisplay);
                    break;
                case DeviceGrouping.Port:
                    property = nameof(Device.PortText);
                    break;
                case DeviceGrouping.None:
                default:
                    // None and unknown values both leave the view ungrouped.
                    property = null;
                    break;
            }
            if (property != null)
            {
                DevicesView.GroupDescriptions.Add(new PropertyGroupDescription(property));
            }
            // Refreshes even when the view is left ungrouped, so a switch to None removes the old
            // groups.
            DevicesView.Refresh();
        }

        private void refreshView()
        {
            if (DevicesView != null)
            {
                DevicesView.Refresh();
            }
        }

        // Coalesces keystrokes into one filter pass rather than re-filtering thousands
        // of rows per character. Without an Application the refresh stays synchronous.
        void scheduleDebouncedRefresh()
        {
            if (m_filterDebounce == null)
            {
                // The 150 ms interval is the quiet time required after the last filter change
                // before the view refreshes.
                m_filterDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
                m_filterDebounce.Tick += (a, b) =>
                {
                    // Stopping inside Tick makes each burst of changes produce exactly one
                    // refresh.
                    m_filterDebounce!.Stop();
                    refreshView();
                };
            }
            // Restarting pushes the deadline back: changes 100 ms apart keep postponing the
            // refresh until 150 ms after the last one.
            m_filterDebounce.Stop();
            m_filterDebounce.Start();
        }

        partial void OnFilterTextChanged(string value)
        {
            // Without an Application there is no dispatcher loop to drive the timer, so the view
            // refreshes synchronously.
            if (Application.Current == null)
            {
                refreshView();
                return;
            }
            scheduleDebouncedRefresh();
        }

        partial void OnGroupingChanged(DeviceGrouping value)
        {
            // The grid grouping is applied first; tiles are rebuilt only when switching into
            // Gateway, and leaving it keeps the last tiles untouched.
            applyGrouping();
            IsGatewayGrouping = value == DeviceGrouping.Gateway;
            if (IsGatewayGrouping)
            {
                rebuildGatewayNodes();
            }
        }

        partial void OnDeviceCountChanged(int value)
        {
            // Re-queries CanExportInventory, which depends on DeviceCount.
            ExportInventoryCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(IsInstructionVisible));
            OnPropertyChanged(nameof(IsFirstRunBlockVisible));
        }

        partial void OnGatewayCountChanged(int value)
        {
            OnPropertyChanged(nameof(IsInstructionVisible));
            OnPropertyChanged(nameof(IsFirstRunBlockVisible));
        }

        partial void OnIsCommunicatingChanged(bool value)
        {
            OnPropertyChanged(nameof(IsInstructionVisible));
            OnPropertyChanged(nameof(IsFirstRunBlockVisible));
        }

        private void onDeviceChanged(object? sender, DeviceChangedEventArgs a)
        {
            recomputeCounts();
            // Updated changes only recount; other change kinds also reconcile the tiles.
            if (IsGatewayGrouping && a.Change != RegistryChange.Updated)
            {
                rebuildGatewayNodes();
            }
        }

        private void onGatewayChanged(object? sender, GatewayChangedEventArgs a)
        {
            recomputeCounts();
            // Every gateway change reconciles the tiles while grouped by gateway.
            if (IsGatewayGrouping)
            {
                rebuildGatewayNodes();
            }
        }

        private void onBulkChanged(object? sender, EventArgs a)
        {
            // A bulk change recounts and, when grouped by gateway, rebuilds the tiles just like a
            // single change.
            recomputeCounts();
            if (IsGatewayGrouping)
            {
                rebuildGatewayNodes();
            }
        }

        // Reconciles GatewayNodes against a snapshot of the registry's gateways and
        // devices. Existing nodes are kept (so an expanded state is not toggled), new
        // ones are added, and ones whose gateway is no longer known are removed.
        private void rebuildGatewayNodes()
        {
            // Snapshot, grouping and collection edits all run inside the dispatched callback, so
            // GatewayNodes is changed only from there.
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                m_registry.SnapshotForSerialization(out List<Gateway> gateways, out List<Device> devices);
                // Devices without a gateway key are left out of every tile.
                Dictionary<string, List<Device>> byGateway = new Dictionary<string, List<Device>>(StringComparer.Ordinal);
                foreach (Device device in devices)
                {
                    if (device != null && device.GatewayKey != null)
                    {
                        List<Device>? list;
                        if (!byGateway.TryGetValue(device.GatewayKey, out list))
                        {
                            list = new List<Device>();
                            byGateway[device.GatewayKey] = list;
                        }
                        list.Add(device);
                    }
                }
                HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
                foreach (Gateway gateway in gateways)
                {
                    if (gateway == null || gateway.Key == null)
                    {
                        continue;
                    }
                    known.Add(gateway.Key);
                    GatewayNodeViewModel? node;
                    // Found nodes are reused, so only new gateway keys create and append a node.
                    if (!m_gatewayNodeByKey.TryGetValue(gateway.Key, out node))
                    {
                        node = new GatewayNodeViewModel(gateway);
                        m_gatewayNodeByKey[gateway.Key] = node;
                        GatewayNodes.Add(node);
                    }
                    List<Device>? devs;
                    // A gateway with no devices gets an empty list, which clears any devices its
                    // node showed before.
                    IReadOnlyList<Device> set = byGateway.TryGetValue(gateway.Key, out devs)
                        ? (IReadOnlyList<Device>)devs
                        : Array.Empty<Device>();
                    node.SetDevices(set);
                }
                // Every key in known was also added to the index above, so equal counts mean
                // nothing is stale. Example: 3 indexed nodes and 2 known keys leave one node to
                // remove.
                if (m_gatewayNodeByKey.Count != known.Count)
                {
                    // Stale keys are collected first because the dictionary cannot be modified
                    // while it is enumerated.
                    List<string> stale = new List<string>();
                    foreach (KeyValuePair<string, GatewayNodeViewModel> pair in m_gatewayNodeByKey)
                    {
                        if (!known.Contains(pair.Key))
                        {
                            stale.Add(pair.Key);
                        }
                    }
                    foreach (string key in stale)
                    {
                        GatewayNodes.Remove(m_gatewayNodeByKey[key]);
                        m_gatewayNodeByKey.Remove(key);
                    }
                }
            });
        }

        private void recomputeCounts()
        {
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                // Both counts are read from the registry before updateCapacity, which compares
                // them against the limits.
                DeviceCount = m_registry.DeviceCount;
                GatewayCount = m_registry.GatewayCount;
                updateCapacity();
            });
        }

        private void updateCapacity()
        {
            string? banner = null;
            bool over = false;

            // A missing delegate yields 0, which isActiveCap treats as no limit.
            int deviceLimit = m_deviceLimit != null ? m_deviceLimit() : 0;
            // Example: a limit of 100 with 120 devices adds one banner line and sets the over
            // flag; 100 devices with the same limit adds nothing.
            if (isActiveCap(deviceLimit) && DeviceCount > deviceLimit)
            {
                over = true;
                banner = appendLine(banner, Localizer.T("Inventory.Capacity.Devices",
                    "Device limit of {0} exceeded ({1} devices).", deviceLimit, DeviceCount));
            }

            int nodeLimit = m_nodeLimit != null ? m_nodeLimit() : 0;
            if (isActiveCap(nodeLimit) && GatewayCount > nodeLimit)
            {
                over = true;
                banner = appendLine(banner, Localizer.T("Inventory.Capacity.Nodes",
                    "Node limit of {0} exceeded ({1} nodes).", nodeLimit, GatewayCount));
            }

            IsOverCapacity = over;
            // With both limits exceeded the banner holds two lines, device first then node.
            CapacityBannerText = banner ?? "";
        }

        public void RefreshCapacity()
        {
            // Lets callers reapply limits after they change, without waiting for a registry event
            // to trigger a recount.
            UiDispatch.CheckBeginInvokeOnUI(updateCapacity);
        }

        private static bool isActiveCap(int limit)
        {
            // Zero and int.MaxValue both mean "no limit".
            return limit > 0 && limit < int.MaxValue;
        }

        private static string appendLine(string? existing, string line)
        {
            // The first line is returned as is; later lines are joined with Environment.NewLine.
            if (!string.IsNullOrEmpty(existing))
            {
                return existing + Environment.NewLine + line;
            }
            return line;
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            // Detaching the handlers stops registry events from recounting or rebuilding tiles on
            // this instance.
            m_registry.DeviceChanged -= onDeviceChanged;
            m_registry.GatewayChanged -= onGatewayChanged;
            m_registry.BulkChanged -= onBulkChanged;
            if (DevicesView != null)
            {
                // Clearing the filter stops the view from calling back into this instance.
                DevicesView.Filter = null;
            }
            if (m_filterDebounce != null)
            {
                // Stopping the timer drops any pending debounced refresh.
                m_filterDebounce.Stop();
                m_filterDebounce = null;
            }
        }
    }
}
