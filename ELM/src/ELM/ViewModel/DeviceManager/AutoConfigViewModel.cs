using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.View;
using Console = ELM.Model.Console;

namespace ELM.ViewModel.DeviceManager;

/// <summary>The Auto-config tab: the VM-side preview/apply pipeline. Adapter + recipe-state ->
/// ResolveNetwork -> PlanBuilder.Build -> PlanValidator.ValidatePerDevice -> preview pane + Apply gate.
/// A read-only preview that never writes a transaction until Apply.</summary>
public partial class AutoConfigViewModel : ObservableObject {
    private readonly Console m_console;
    private readonly DeviceManagerWorkspaceViewModel m_workspace;

    [ObservableProperty] private string _nameTemplate = "Device {n}";
    [ObservableProperty] private AddressingMode _addressing;
    [ObservableProperty] private bool _allowOffSubnet;
    [ObservableProperty] private string _ipBase = "";
    [ObservableProperty] private int _ipStride = 1;
    [ObservableProperty] private string _netmask = "";
    [ObservableProperty] private string _ipGateway = "";
    [ObservableProperty] private int _protocol = 1;
    [ObservableProperty] private int _universeBase = 1;
    [ObservableProperty] private int _universeCount = 1;
    [ObservableProperty] private bool _continuousUniverses = true;
    [ObservableProperty] private int _merge = 1;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private int _changeCount;
    [ObservableProperty] private int _warningCount;
    [ObservableProperty] private int _blockedCount;
    [ObservableProperty] private bool _isPreviewStale;
    [ObservableProperty] private bool _isOverNodeCapacity;
    [ObservableProperty] private string _capacityNote = "";

    public AutoConfigViewModel(DeviceManagerWorkspaceViewModel workspace, Console console) {
        // Values come from AddressingMode (LeaveAlone, Static, Dhcp), which AddressingValue casts
        // to, so the shown order None, DHCP, Static does not follow the numbers.
        AddressingOptions = new[] {
            new EnumOption((int)AddressingMode.LeaveAlone, Localizer.T("addressing_none", "None")),
            new EnumOption((int)AddressingMode.Dhcp, Localizer.T("addressing_dhcp", "DHCP")),
            new EnumOption((int)AddressingMode.Static, Localizer.T("addressing_static", "Static"))
        };
        ProtocolOptions = new[] {
            new EnumOption(0, "Art-Net"),
            new EnumOption(1, "sACN"),
            new EnumOption(2, "Art-Net + sACN")
        };
        MergeOptions = new[] {
            new EnumOption(0, "Off"),
            new EnumOption(1, "HTP"),
            new EnumOption(2, "LTP")
        };
        m_workspace = workspace;
        m_console = console;
        PreviewView = new CollectionViewSource { Source = PreviewRows }.View;
        // Order matters. Seeding Netmask marks the preview stale, and the Regenerate that follows
        // clears that flag, so the tab opens with Apply judged on a fresh plan.
        SeedAddressingFromAdapter();
        Regenerate();
    }

    /// <summary>Seed the static-IP netmask from the attached local adapter when it has a usable mask;
    /// otherwise the field's initial value stands.</summary>
    private void SeedAddressingFromAdapter() {
        // Any link in the chain may be null. In that case Netmask keeps its initial value.
        var mask = LocalSubnets.UsableMaskOrNull(m_console?.RdmManager?.AttachedServer?.CurNetworkAdapter);
        if (!string.IsNullOrWhiteSpace(mask)) { Netmask = mask!; }
    }

    public IReadOnlyList<EnumOption> AddressingOptions { get; }
    /// <summary>
    /// The int from the combo is cast straight to the enum. The options list offers only 0 to 2.
    /// </summary>
    public int AddressingValue { get => (int)Addressing; set => Addressing = (AddressingMode)value; }
    public bool IsStaticAddressing => Addressing == AddressingMode.Static;

    public IReadOnlyList<EnumOption> ProtocolOptions { get; }
    public IReadOnlyList<EnumOption> MergeOptions { get; }

    /// <summary>The preview pane: one row per selected device.</summary>
    public ObservableCollection<PreviewRowViewModel> PreviewRows { get; } = new();
    public ICollectionView PreviewView { get; }

    public string CountsSummary => $"{ChangeCount} change(s) · {WarningCount} warning(s) · {BlockedCount} blocked (0% writes)";

    public bool CanApply => BlockedCount == 0 && ChangeCount > 0 && !IsPreviewStale;

    partial void OnAddressingChanged(AddressingMode value) {
        OnPropertyChanged(nameof(AddressingValue));
        OnPropertyChanged(nameof(IsStaticAddressing));
    }

    /// <summary>
    /// Staleness is part of CanApply, so the button must be re-evaluated whenever it flips.
    /// </summary>
    partial void OnIsPreviewStaleChanged(bool value) {
        OnPropertyChanged(nameof(CanApply));
        ApplyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Generated property setters all route through here, so this is where recipe edits are seen.
    /// Setting IsPreviewStale raises this method again, but that name is not in s_recipeFields, so
    /// there is no loop.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e) {
        base.OnPropertyChanged(e);
        // Any recipe-input change makes the shown preview stale: Apply stays disabled until the
        // operator presses Regenerate.
        if (e != null && e.PropertyName != null && s_recipeFields.Contains(e.PropertyName)) IsPreviewStale = true;
    }

    /// <summary>Fields that alter the plan: sequencing inputs, the address-policy fields, and the
    /// port fields that become recipe PortFieldDefaults.</summary>
    private static readonly HashSet<string> s_recipeFields = new(StringComparer.Ordinal) {
        nameof(NameTemplate), nameof(Addressing), nameof(AllowOffSubnet), nameof(IpBase),
        nameof(IpStride), nameof(Netmask), nameof(IpGateway), nameof(Protocol), nameof(UniverseBase),
        nameof(UniverseCount), nameof(ContinuousUniverses), nameof(Merge)
    };

    [RelayCommand]
    private void Regenerate() {
        var dmService = m_console?.DeviceManager;
        var registry = m_console?.DeviceRegistry;
        // With no service or registry, the preview empties and all counts become zero. ChangeCount
        // 0 then keeps Apply disabled.
        if (dmService == null || registry == null) { PreviewRows.Clear(); SetCounts(0, 0, 0); return; }

        // Rows the operator deselected keep their deselection across a regenerate.
        var deselectedMacs = PreviewRows.Where(r => !r.IsSelected).Select(r => r.Mac)
            .ToHashSet(StringComparer.Ordinal);
        var plan = BuildValidatedPlan(dmService, registry);
        PreviewRows.Clear();
        foreach (var dev in plan.Devices) {
            var row = PreviewRowViewModel.From(dev);
            if (deselectedMacs.Contains(row.Mac)) row.IsSelected = false;
            PreviewRows.Add(row);
        }
        SetCounts(plan.Changes, plan.Warnings, plan.Blocked);
        UpdateCapacityNote(plan);
        // Cleared last, after rows and counts reflect the new plan.
        IsPreviewStale = false;
    }

    /// <summary>Preview-side wording of the node cap: affected rows themselves already show
    /// Over capacity; the note counts the rows that won't land out of all active rows.</summary>
    private void UpdateCapacityNote(ValidatedPlan vp) {
        var over = vp.Devices.Count(e => e.Verdict == RowVerdict.OverCapacity);
        if (over > 0) {
            // Active rows are those that would change, warn or hit the cap. For example, 12 active
            // rows with 3 over capacity reads "3 device(s) won't land ... 12".
            var active = vp.Devices.Count(e => e.Verdict is RowVerdict.ChangedOk or RowVerdict.Warning or RowVerdict.OverCapacity);
            IsOverNodeCapacity = true;
            CapacityNote = string.Format(CultureInfo.CurrentCulture, "{0} device(s) won't land under this mapping (over node capacity: {1}, max final Art-Net device count)", over, active);
        } else { IsOverNodeCapacity = false; CapacityNote = ""; }
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply() {
        var dmService = m_console?.DeviceManager;
        var registry = m_console?.DeviceRegistry;
        if (dmService == null || registry == null) return;
        // The plan is rebuilt from live assignments and gateways instead of reusing the preview
        // rows. Only the operator's deselections carry over, matched by MAC.
        var plan = BuildValidatedPlan(dmService, registry);
        var deselected = PreviewRows.Where(a => !a.IsSelected).Select(a => a.Mac)
            .ToHashSet(StringComparer.Ordinal);
        // Entries with no Device are dropped, as are deselected MACs. Everything else in the plan
        // is handed to the applier, including entries a row shows as blocked or warned.
        var writable = plan.Devices.Where(a => a.Device != null && !deselected.Contains(a.Device.Mac)).ToList();
        // The counts are copied from the full plan, not recomputed for the filtered device list.
        var records = PlanApplier.Apply(new ValidatedPlan {
            Devices = writable, Changes = plan.Changes, Warnings = plan.Warnings, Blocked = plan.Blocked
        }, dmService, true);
        // A single null record means nothing was written. The status says so and the tab stays
        // put.
        if (records.Any(r => r == null)) {
            StatusMessage = "The preview changed while the address policy was being prepared; no device settings were changed.";
            return;
        }
        StatusMessage = $"Write in progress: {records.Count} addressing + settings transaction(s) applying to devices.";
        m_workspace.SelectedTab = 3;
    }

    private ValidatedPlan BuildValidatedPlan(DeviceManagerService dm, DeviceRegistry reg) {
        var selected = SelectionResolver.Resolve(new SelectionSpec { SupportedOnly = true, AssignedOnly = true },
            dm.Assignments, reg.Gateways);
        // Only devices whose profile has a config schema get a state. The other selected devices
        // reach PlanBuilder without one.
        var states = new Dictionary<string, DeviceConfigState>(StringComparer.Ordinal);
        foreach (var sd in selected) {
            var schema = ProfileResolver.Shared.Resolve(sd.Device)?.Profile?.Config;
            if (schema != null) states[sd.Mac] = new DeviceConfigState(schema);
        }
        var plan = PlanBuilder.Build(BuildRecipe(), selected, states);
        // Subnet membership is judged per device against its own resolved NIC/subnets.
        var vp = PlanValidator.ValidatePerDevice(plan, reg.Gateways,
            d => SubnetsForDevice(d), AllowOffSubnet, d => NicNameForDevice(d));
        // Runs after per-device validation and acts on the validated plan, so the capacity cap is
        // judged on verdicts that are already set.
        NodeCapacityGate.Apply(vp, dm.NodeCapValue());
        return vp;
    }

    /// <summary>The device's resolved local subnets (ResolveNetwork seam).</summary>
    private IReadOnlyList<IpSubnet> SubnetsForDevice(DevicePlan d) => ResolveNetwork(d).Subnets;
    /// <summary>The device's resolved NIC name (its gateway's Source NIC, else the console default).</summary>
    private string NicNameForDevice(DevicePlan d) => ResolveNetwork(d).NicName;

    /// <summary>ResolveNetwork seam: the device's gateway bridge NIC (gateway.SourceNicMac if it names
    /// an adapter with usable subnets), else the console's attached adapter, else all local subnets.</summary>
    private ResolvedNetwork ResolveNetwork(DevicePlan d) {
        var (subnets, nicName) = ResolveNetworkFor(m_console, d?.Device?.Device);
        return new ResolvedNetwork(subnets, nicName);
    }

    /// <summary>Static resolution for one device: bridge NIC first, then attached adapter, then all local subnets.</summary>
    internal static (IReadOnlyList<IpSubnet> Subnets, string NicName) ResolveNetworkFor(Console console, Gateway gateway) {
        var adapters = console?.OutputManager?.NetworkManager?.NetworkAdapters;
        var nic = gateway?.SourceNicMac;
        if (!string.IsNullOrEmpty(nic) && adapters != null) {
            for (var i = 0; i < adapters.Count; i++) {
                // Adapter MACs are compared case-insensitively. The first match ends the search
                // even when it has no usable subnets, and the lookup then falls back to the
                // attached adapter.
                if (!string.Equals(adapters[i]?.mac, nic, StringComparison.OrdinalIgnoreCase)) continue;
                var subnets = LocalSubnets.ForAdapter(adapters[i]);
                if (subnets.Count > 0) return (subnets, adapters[i].name ?? "");
                break;
            }
        }
        var attached = console?.RdmManager?.AttachedServer?.CurNetworkAdapter;
        var attachedSubnets = LocalSubnets.ForAdapter(attached);
        if (attachedSubnets.Count > 0) return (attachedSubnets, attached?.name ?? "");
        // The last resort is every local subnet with an empty NIC name.
        return (LocalSubnets.Enumerate(), "");
    }

    private readonly struct ResolvedNetwork(IReadOnlyList<IpSubnet> subnets, string nicName) {
        public IReadOnlyList<IpSubnet> Subnets { get; } = subnets;
        public string NicName { get; } = nicName;
    }

    /// <summary>The apply-stage recipe built from the Auto-config inputs.</summary>
    private Recipe BuildRecipe() {
        var recipe = new Recipe {
            NameTemplate = string.IsNullOrWhiteSpace(NameTemplate) ? null : NameTemplate,
            Ip = Addressing == AddressingMode.LeaveAlone ? null : new IpRecipe {
                Static = Addressing == AddressingMode.Static,
                BaseIp = IpBase,
                Stride = IpStride,
                Netmask = Netmask,
                Gateway = IpGateway
            }
        };
        recipe.Universe = new UniverseRecipe {
            BaseUniverse = UniverseBase,
            UniverseCount = UniverseCount,
            Mode = ContinuousUniverses ? UniverseMode.Continuous : UniverseMode.PerDeviceBlock
        };
        // Invariant culture keeps the option values as plain digits, whatever the UI culture is.
        recipe.PortFieldDefaults["protocol"] = Protocol.ToString(CultureInfo.InvariantCulture);
        recipe.PortFieldDefaults["merge"] = Merge.ToString(CultureInfo.InvariantCulture);
        return recipe;
    }

    private void SetCounts(int changes, int warnings, int blocked) {
        ChangeCount = changes;
        WarningCount = warnings;
        BlockedCount = blocked;
        // CountsSummary and CanApply are computed properties, so their change must be raised by
        // hand whenever the counts move.
        OnPropertyChanged(nameof(CountsSummary));
        OnPropertyChanged(nameof(CanApply));
        // The command's CanExecute is only re-queried when told to. Without this call, the Apply
        // button would keep a stale enabled state.
        ApplyCommand.NotifyCanExecuteChanged();
    }
}
