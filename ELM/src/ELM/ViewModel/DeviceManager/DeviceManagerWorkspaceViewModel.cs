/*
 * Presents the console's device registry, assignment table, configuration queue and RDM manager to
 * the Device Manager dialog. The constructor subscribes to the gateway collection so the first-run
 * hints hide once a device appears. Naming, pasting, row imports and adding to Auto Configure all
 * write to the console's shared assignment table, then rebuild AssignmentRows and regenerate the
 * auto-configure table. Imports, additions and polls also reconcile against the MACs now in the
 * registry. Import summaries are built from the text Reconcile has just written to
 * ReconcileSummary, so Reconcile has to run before that text is composed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model.Devices.DeviceManager;

namespace ELM.ViewModel.DeviceManager
{
    // View model for the Device Manager dialog: discovery, assignment management
    // (paste/reconcile), naming, identify and the transaction queue.
    public partial class DeviceManagerWorkspaceViewModel : ObservableObject
    {
        /// <summary>
        /// May be null; every access goes through null-conditional chains, so the view model still
        /// builds without a console and its sections fall back to empty or default values.
        /// </summary>
        readonly Model.Console m_console;

        public DeviceManagerWorkspaceViewModel(Model.Console console)
        {
            m_console = console;
            // With no console or registry, GatewaysView and m_gateways stay null, and
            // IsInstructionVisible then reports true.
            var gateways = console?.DeviceRegistry?.Gateways;
            if (gateways != null)
            {
                GatewaysView = new System.Windows.Data.CollectionViewSource { Source = gateways }.View;
                // The instruction block (and the table orientation header) hides as soon
                // as the first device shows up.
                m_gateways = gateways;
                // The hints only update live if the collection raises change notifications; on any
                // add, remove or reset, both flags are re-queried.
                if (gateways is System.Collections.Specialized.INotifyCollectionChanged notifying)
                    notifying.CollectionChanged += (_, _) =>
                    {
                        OnPropertyChanged(nameof(IsInstructionVisible));
                        OnPropertyChanged(nameof(IsOrientationVisible));
                    };
            }
            // Queue stays null when there is no configuration queue.
            if (console?.DeviceManager?.ConfigQueue != null)
                Queue = new ViewModel.Devices.TransactionQueueViewModel(console.DeviceManager.ConfigQueue, false);
            // Order matters: Project has to exist before the SelectedTab line below reads
            // Project.HasControllers.
            AutoConfig = new AutoConfigViewModel(this, console);
            Project = new ProjectControllersViewModel(this, console);
            RebuildAssignmentRows();
            // Open on Project when the show has controllers to manage; otherwise the
            // inventory tab.
            SelectedTab = Project.HasControllers ? ProjectTab : InventoryTab;
        }

        public ProjectControllersViewModel Project { get; }

        // Set by the hosting dialog.
        public System.Action MarkShowModified { get; set; }
        public System.Action OpenSentry { get; set; }

        public AutoConfigViewModel AutoConfig { get; }

        // Progressive disclosure: instruction block until the first device shows up,
        // orientation header until the first scan.
        System.Collections.IEnumerable m_gateways;
        public bool IsInstructionVisible
        {
            get
            {
                // Enumerates at most one element: any item means a device has appeared, so the
                // loop returns false without counting.
                if (m_gateways == null) return true;
                foreach (object _ in m_gateways) return false;
                return true;
            }
        }
        // Names the adapters discovery listens on; empty when there is nothing to say.
        public string ListeningOnSummary
        {
            get
            {
                // Any exception while reading servers or adapters yields an empty string, which
                // also hides the line through IsListeningOnVisible.
                try
                {
                    var headMacs = new System.Collections.Generic.List<string>();
                    var servers = m_console?.OutputManager?.ArtnetOutputServer;
                    if (servers != null) headMacs.AddRange(servers.DiscoveryListeningMacs);
                    // The input server's current adapter MAC is added only if the output server's
                    // discovery list doesn't already hold it, compared case-insensitively; "AA-01"
                    // and "aa-01" count as one.
                    var current = m_console?.OutputManager?.ArtnetInputServer?.CurNetworkAdapter?.mac;
                    if (!string.IsNullOrEmpty(current)
                        && !headMacs.Contains(current, System.StringComparer.OrdinalIgnoreCase))
                        headMacs.Add(current);
                    if (headMacs.Count == 0) return "";
                    var adapters = m_console?.OutputManager?.NetworkManager?.NetworkAdapters;
                    var names = new System.Collections.Generic.List<string>();
                    foreach (var mac in headMacs)
                    {
                        // Each MAC is mapped to the name of the adapter with a case-insensitive
                        // matching MAC, falling back to the raw MAC when there is no match.
                        string name = null;
                        if (adapters != null)
                            for (int i = 0; i < adapters.Count; i++)
                                if (string.Equals(adapters[i]?.mac, mac, System.StringComparison.OrdinalIgnoreCase))
                                { name = adapters[i].name; break; }
                        // Display names are deduplicated, so two MACs resolving to the same
                        // adapter name are listed once.
                        if (!names.Contains(name ?? mac)) names.Add(name ?? mac);
                    }
                    return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        ELM.View.Localizer.T("DeviceManager.ListeningOn", "Listening on {0}"), string.Join(", ", names));
                }
                catch { return ""; }
            }
        }
        /// <summary>
        /// Rebuilds the whole summary on every read; Poll raises change notifications for both
        /// properties so the binding refreshes.
        /// </summary>
        public bool IsListeningOnVisible => !string.IsNullOrEmpty(ListeningOnSummary);

        public bool IsOrientationVisible => !HasUserScanned;

        // True once the operator clicked Scan.
        public bool HasUserScanned { get; private set; }

        [RelayCommand]
        void UserScan()
        {
            if (!HasUserScanned)
            {
                HasUserScanned = true;
                OnPropertyChanged(nameof(IsOrientationVisible));
                OnPropertyChanged(nameof(IsFirstRunBlockVisible));
            }
            Poll();
        }

        /// <summary>
        /// The combined block stays visible while either the no-devices instruction or the pre-scan
        /// orientation applies.
        /// </summary>
        public bool IsFirstRunBlockVisible => IsInstructionVisible || IsOrientationVisible;

        // Supported Devices tab: every profile in the catalog (User excluded). Built once.
        public IReadOnlyList<SupportedDeviceRow> SupportedDevices { get; } = BuildSupportedDevices();

        /// <summary>
        /// Runs when each instance is constructed. If loading or enumerating the catalog throws,
        /// the rows added before the failure are returned, possibly none.
        /// </summary>
        static IReadOnlyList<SupportedDeviceRow> BuildSupportedDevices()
        {
            var rows = new List<SupportedDeviceRow>();
            try
            {
                var catalog = Model.Devices.DeviceManager.DeviceProfileCatalog.LoadEmbedded();
                foreach (var p in catalog.Profiles)
                {
                    // The user device profile is skipped by an ordinal, case-insensitive ID match.
                    if (string.Equals(p.ProfileId, "com.elm.user.device", System.StringComparison.OrdinalIgnoreCase))
                        continue;
                    rows.Add(new SupportedDeviceRow
                    {
                        Model = string.IsNullOrEmpty(p.DisplayName) ? p.ModelName : p.DisplayName,
                        Vendor = p.Vendor,
                        MinFirmware = FirmwareText(p),
                        Config = p.ConfigReady ? ELM.View.Localizer.T("DeviceManager.ConfigReady")
                                               : ELM.View.Localizer.T("DeviceManager.ConfigProtocol")
                    });
                }
            }
            catch
            {
            }
            return rows;
        }

        /// <summary>
        /// Examples: Min "1.2" with no Max gives "1.2 or newer"; Min and Max both "2.0" give "2.0";
        /// Min "1.0" with Max "2.0" gives "1.0 – 2.0"; neither set gives the localized "any" text.
        /// </summary>
        static string FirmwareText(Model.Devices.DeviceManager.DeviceProfile p)
        {
            var lo = p.Firmware?.Min;
            var hi = p.Firmware?.Max;
            if (string.IsNullOrEmpty(lo) && string.IsNullOrEmpty(hi))
                return ELM.View.Localizer.T("Controller.FirmwareAny");
            if (string.IsNullOrEmpty(hi)) return lo + " or newer";
            return string.Equals(lo, hi, System.StringComparison.Ordinal) ? lo : lo + " – " + hi;
        }

        public string SelectedDeviceName
        {
            // The name is the assignment label stored under the gateway's MAC, or empty when there
            // is no gateway, MAC, table or assignment.
            get => NameFor(SelectedGateway);
            set
            {
                var gateway = SelectedGateway;
                var mac = gateway?.MacAddress;
                var table = m_console?.DeviceManager?.Assignments;
                // Writes are silently dropped without a MAC or assignment table. Otherwise the
                // value (null stored as "") goes to the table, the gateway's InstallName and any
                // open config form.
                if (string.IsNullOrEmpty(mac) || table == null) return;
                table.SetLabel(mac, value ?? "");
                if (gateway != null) gateway.InstallName = value ?? "";
                if (ConfigForm != null) ConfigForm.InstallName = value ?? "";
                RebuildAssignmentRows();
                // Rebuild the auto-configure table live.
                AutoConfig?.RegenerateCommand.Execute(null);

                OnPropertyChanged(nameof(SelectedDeviceName));
            }
        }

        string NameFor(Model.Devices.Gateway a)
        {
            var mac = a?.MacAddress;
            var table = m_console?.DeviceManager?.Assignments;
            return !string.IsNullOrEmpty(mac) && table != null && table.TryGet(mac, out var assignment)
                    ? assignment.Label
                    : "";
        }

        /// <summary>
        /// Mirrors the setter's MAC guard; the setter also needs an assignment table, which this
        /// flag doesn't check.
        /// </summary>
        public bool CanNameSelected => !string.IsNullOrEmpty(SelectedGateway?.MacAddress);

        /// <summary>
        /// Requires a driver, a selected gateway and its IP. Send failures are swallowed, so a
        /// failed identify shows nothing to the user, and the call can't be cancelled.
        /// </summary>
        public async void IdentifySelected()
        {
            var driver = m_console?.DeviceManager?.Driver;
            var gateway = SelectedGateway;
            if (driver == null || gateway == null || string.IsNullOrEmpty(gateway.Ip)) return;
            try { await driver.SendCommandAsync(gateway.Ip, "identify", System.Threading.CancellationToken.None); }
            catch { }
        }

        public System.ComponentModel.ICollectionView GatewaysView { get; }

        public ELM.ViewModel.Devices.TransactionQueueViewModel Queue { get; }

        // Reconciliation readout, e.g. "3 matched · 1 missing · 2 unlisted".
        [ObservableProperty]
        string _reconcileSummary = "";

        // The five setup tabs, bound by TabControl.SelectedIndex.
        public const int ProjectTab = 0;
        public const int InventoryTab = 1;
        public const int AutoConfigTab = 2;
        public const int QueueTab = 3;
        public const int SupportedTab = 4;

        /// <summary>
        /// Starts on InventoryTab (1); the constructor replaces it.
        /// </summary>
        [ObservableProperty]
        int _selectedTab = 1;

        // Rows for the assignment tables (scanned table + paste editor).
        public ObservableCollection<DeviceAssignment> AssignmentRows { get; } = new ObservableCollection<DeviceAssignment>();

        // Registry gateway chosen in the scanned list for per-device configuration.
        [ObservableProperty]
        Model.Devices.Gateway _selectedGateway;
        partial void OnSelectedGatewayChanged(Model.Devices.Gateway value)
        {
            // Despite the variable name, this is the console's DeviceManager, which is passed to
            // the config form.
            var driver = m_console?.DeviceManager;
            var profile = value != null
                ? Model.Devices.DeviceManager.ProfileResolver.Shared.Resolve(value) : null;
            // A config form is built only when the resolved profile is Supported and ConfigReady.
            // Otherwise it is set to null so the per-device panel goes away.
            if (driver != null && profile != null
                && profile.Level == Model.Devices.DeviceManager.DeviceSupportLevel.Supported
                && profile.ConfigReady)
            {
                // The form starts with the current assignment label as its install name and
                // immediately reads the device's configuration.
                ConfigForm = new DeviceConfigFormViewModel(driver, value) { InstallName = NameFor(value) };
                ConfigForm.ReadCommand.Execute(null);
            }
            else
            {
                ConfigForm = null;
            }
            // Both properties derive from the selected gateway, so they are refreshed on every
            // change.
            OnPropertyChanged(nameof(SelectedDeviceName));
            OnPropertyChanged(nameof(CanNameSelected));
        }

        [ObservableProperty]
        DeviceConfigFormViewModel _configForm;

        [ObservableProperty]
        string _pasteText = "";

        // Imports the pasted assignment table, then reconciles it against the
        // registry's devices.
        [RelayCommand]
        void ImportAssignments()
        {
            var table = m_console?.DeviceManager?.Assignments;
            if (table == null) return;
            // The table parses the pasted text itself; result reports the assigned count and the
            // lines it rejected.
            var result = table.ImportFromText(PasteText);
            RebuildAssignmentRows();
            // Must run before the summary below, because importedSummary embeds the
            // ReconcileSummary this call writes.
            Reconcile();
            // The import can relabel the selected device.
            OnPropertyChanged(nameof(SelectedDeviceName));
            AutoConfig?.RegenerateCommand.Execute(null);
            var rejected = result.InvalidLines.Count > 0 ? $", {result.InvalidLines.Count} unmatched" : "";
            // Example: 2 assigned, 1 rejected, reconcile "3 matched · 0 missing · 1 unlisted"
            // gives "Imported 2 assignment(s), 1 unmatched (3 matched · 0 missing · 1 unlisted;
            // table updated)." With nothing assigned, the reconcile text is replaced by, e.g.,
            // "Nothing imported, 1 unmatched."
            ReconcileSummary = result.Assigned > 0
                ? importedSummary(result.Assigned, rejected)
                : "Nothing imported" + rejected + ".";
        }

        string importedSummary(int assigned, string rejected)
        {
            // ReconcileSummary is empty when the registry had no gateways collection; the result
            // is then "Imported 2 assignment(s) (table updated)."
            var reconciled = string.IsNullOrEmpty(ReconcileSummary) ? "" : ReconcileSummary + "; ";
            return $"Imported {assigned} assignment(s){rejected} ({reconciled}table updated).";
        }

        // Same as ImportAssignments, from already-split rows.
        public void ImportAssignmentRows(System.Collections.Generic.IEnumerable<(string ManufacturerId, string DeviceId, string Label)> rows)
        {
            var table = m_console?.DeviceManager?.Assignments;
            if (table == null) return;
            // Runs the same sequence as ImportAssignments, so the summary ordering rule applies
            // here too.
            var result = table.ImportFromRows(rows);
            RebuildAssignmentRows();
            Reconcile();
            OnPropertyChanged(nameof(SelectedDeviceName));
            AutoConfig?.RegenerateCommand.Execute(null);
            var rejected = result.InvalidLines.Count > 0 ? $", {result.InvalidLines.Count} unmatched" : "";
            ReconcileSummary = result.Assigned > 0
                ? importedSummary(result.Assigned, rejected)
                : "Nothing imported" + rejected + ".";
        }

        // Appends the selected, not yet positioned devices to the auto-configure list
        // (their names become labels) and switches to Auto Configure.
        public void AddSelectedToAutoConfigure(System.Collections.Generic.IEnumerable<Model.Devices.Gateway> gateways)
        {
            var table = m_console?.DeviceManager?.Assignments;
            if (table == null) return;
            // Null gateways and gateways without a MAC are dropped; nothing happens if none
            // remain.
            var selected = gateways?.Where(a => a != null && !string.IsNullOrEmpty(a.MacAddress)).ToList();
            if (selected == null || selected.Count == 0) return;
            // Start after the largest assigned position so previously configured
            // devices keep theirs.
            int next = 1;
            // Example: existing positions 1, 2 and 5 give next = 6. When the table is empty or
            // every position is 0, numbering starts at 1.
            var existing = table.Ordered;
            if (existing.Count > 0)
            {
                int max = existing.Max(a => a.Position);
                if (max > 0) next = max + 1;
            }
            int added = 0;
            foreach (var gateway in selected)
            {
                // Devices already holding a positive position keep it and don't use up a number.
                if (table.TryGet(gateway.MacAddress, out var assignment) && assignment.Position > 0) continue;
                table.SetPosition(gateway.MacAddress, next);
                // The label comes from InstallName, or LongName when that is blank; an empty name
                // leaves any existing label untouched.
                var name = !string.IsNullOrWhiteSpace(gateway.InstallName) ? gateway.InstallName : gateway.LongName;
                if (!string.IsNullOrEmpty(name)) table.SetLabel(gateway.MacAddress, name);
                next++;
                added++;
            }
            RebuildAssignmentRows();
            Reconcile();
            AutoConfig?.RegenerateCommand.Execute(null);
            // The tab switches even when nothing was added, but the count is only prefixed to the
            // reconcile text when at least one device was.
            SelectedTab = AutoConfigTab;
            if (added > 0) ReconcileSummary = $"Added {added} to Auto Configure. {ReconcileSummary}";
        }

        [RelayCommand]
        void Reconcile()
        {
            // With no table or gateway collection, the summary is cleared rather than left stale.
            var table = m_console?.DeviceManager?.Assignments;
            var gateways = m_console?.DeviceRegistry?.Gateways;
            if (table == null || gateways == null)
            {
                ReconcileSummary = "";
                return;
            }
            // Only non-empty MACs are offered to the table for matching.
            var present = gateways.Select(a => a.MacAddress).Where(a => !string.IsNullOrEmpty(a));
            var result = table.Reconcile(present);
            // Mirror assignment labels down to the registry gateways for display.
            foreach (var gateway in gateways)
            {
                if (string.IsNullOrEmpty(gateway.MacAddress)) continue;
                // Gateways without an assignment keep their current InstallName; only matched ones
                // are overwritten with the label.
                if (table.TryGet(gateway.MacAddress, out var assignment))
                    gateway.InstallName = assignment.Label;
            }
            ReconcileSummary = $"{result.Matched.Count} matched · {result.MissingFromNetwork.Count} missing · {result.Unlisted.Count} unlisted";
        }

        [RelayCommand]
        public void Poll()
        {
            // Enable live reception and refresh the attached server's nodes before
            // reconciling.
            var rdm = m_console?.RdmManager;
            if (rdm != null)
            {
                try
                {
                    rdm.EnableLiveReception();
                    rdm.AttachedServer?.refreshServerNodes();
                }
                catch { }
            }
            // Adapters may have changed since the last read, so both listening properties are
            // re-notified.
            OnPropertyChanged(nameof(ListeningOnSummary));
            OnPropertyChanged(nameof(IsListeningOnVisible));
            Reconcile();
            AutoConfig?.RegenerateCommand.Execute(null);
        }

        void RebuildAssignmentRows()
        {
            // Cleared and refilled in the table's Ordered sequence, so bound tables always match
            // the table's order; the rows stay empty without a table.
            AssignmentRows.Clear();
            var table = m_console?.DeviceManager?.Assignments;
            if (table == null) return;
            foreach (var row in table.Ordered)
                AssignmentRows.Add(row);
        }
    }

    /// <summary>
    /// One display row of the Supported Devices tab; every field defaults to "" and Config holds
    /// localized text.
    /// </summary>
    public sealed class SupportedDeviceRow
    {
        public string Model { get; set; } = "";
        public string Vendor { get; set; } = "";
        public string MinFirmware { get; set; } = "";
        public string Config { get; set; } = "";
    }

    /// <summary>
    /// Pairs an integer value with display text; ToString returns Display, so a control showing the
    /// object without a template shows the text.
    /// </summary>
    public sealed class EnumOption
    {
        public EnumOption(int value, string display) { Value = value; Display = display; }
        public int Value { get; }
        public string Display { get; }
        public override string ToString() => Display;
    }
}
