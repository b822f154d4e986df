using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.Transactions;

namespace ELM.ViewModel.DeviceManager
{
    /// <summary>Configuration form for one device: network settings plus one
    /// editable row per port, read from the device and staged back as a job.</summary>
    public partial class DeviceConfigFormViewModel : ObservableObject
    {
        private readonly DeviceManagerService? m_service;
        private readonly Gateway? m_gw;
        private readonly DeviceConfigSchema m_schema;
        private DeviceConfigState m_baseline;

        public DeviceConfigFormViewModel(DeviceManagerService service, Gateway gw)
        {
            m_service = service; m_gw = gw;
            Title = gw?.DisplayLabel ?? "";
            var res = ProfileResolver.Shared.Resolve(gw);
            // With no resolved profile the empty schema gives no ports and no writable fields, so
            // every diff comes out empty.
            m_schema = res?.Profile?.Config ?? new DeviceConfigSchema(); // fail open -> no editable fields
            PortFields = m_schema.PortFields.ToList();                   // shared schema order
            m_baseline = new DeviceConfigState(m_schema);
            // Port numbers shown to the user start at 1 while the state list index starts at 0.
            for (int i = 0; i < m_schema.PortCount; i++) Ports.Add(new PortRowViewModel(i + 1, PortFields));
            LoadFrom(m_baseline);
        }

        public string Title { get; }
        public string Host => m_gw?.Ip ?? "";
        public IReadOnlyList<ConfigField> PortFields { get; }    // render in schema order, never hardcode

        /// <summary>Per-device install name. Empty = unchanged (no write).</summary>
        public string InstallName { get; set; } = "";

        public ObservableCollection<PortRowViewModel> Ports { get; } = new();

        [ObservableProperty] private bool _dhcpEnable;
        [ObservableProperty] private string _staticIp = "";
        [ObservableProperty] private string _netmask = "";
        [ObservableProperty] private string _gatewayIp = "";
        public bool StaticEnabled => !DhcpEnable;

        partial void OnDhcpEnableChanged(bool value) => OnPropertyChanged(nameof(StaticEnabled));

        [ObservableProperty] private bool _isBusy;
        // Outcome of the last read or write, failures included.
        [ObservableProperty] private string _statusMessage = "";
        [ObservableProperty] private bool _hasWriteError;

        // Read tolerates transient failure: on exception keep the last-known
        // baseline and report in StatusMessage (no auto-retry). A failed read
        // leaves Ports untouched; the previous baseline still stands.
        [RelayCommand]
        private async Task Read()
        {
            if (m_service?.Driver == null || string.IsNullOrEmpty(Host))
            {
                StatusMessage = "Read needs a host-based gateway on a host-capable driver.";
                return;
            }

            IsBusy = true;
            StatusMessage = "Reading device...";
            try
            {
                var raw = await m_service.Driver.ReadConfigAsync(Host, CancellationToken.None).ConfigureAwait(true);
                // The parsed device state replaces the baseline only after a successful read, so
                // later diffs compare against what the device actually holds.
                m_baseline = DeviceConfigState.Parse(raw, m_schema);       // baseline = actual device state; diffs from here
                LoadFrom(m_baseline);
                StatusMessage = "Read complete.";
            }
            catch (Exception ex) { StatusMessage = "Read failed: " + ex.Message; }
            finally { IsBusy = false; }
        }

        private void LoadFrom(DeviceConfigState state)
        {
            DhcpEnable = Dev(state, FieldIds.IpDhcp) == DeviceConfigSchema.IopValues.DhopEnable;
            StaticIp = Dev(state, FieldIds.IpAddress);
            Netmask = Dev(state, FieldIds.SubnetMask);
            GatewayIp = Dev(state, FieldIds.Gateway);
            // Bounding by both counts tolerates a parsed state with more or fewer ports than the
            // schema rows.
            for (int i = 0; i < Ports.Count && i < state.Ports.Count; i++) Ports[i].LoadFrom(state.Ports[i]);
        }

        /// <summary>
        /// A missing device field shows as an empty string rather than failing the load.
        /// </summary>
        private static string Dev(DeviceConfigState s, string id) => s.Device.TryGetValue(id, out var v) ? v : "";

        /// <summary>Snapshot the form into an edited copy of the baseline, so
        /// DiffTo against the baseline yields exactly the fields the user
        /// touched.</summary>
        private DeviceConfigState BuildEdited()
        {
            // Cloning the baseline keeps values the form does not show, so they diff as unchanged
            // and are never written.
            var edited = m_baseline.Clone();
            // The name is written only when the schema defines it and the baseline already holds
            // it; an empty InstallName keeps the baseline value.
            if (m_schema.Field("name") != null && edited.Device.ContainsKey("name"))
                // empty = unchanged: never emit an empty name write
                edited.Device["name"] = string.IsNullOrEmpty(InstallName)
                    ? edited.Device["name"] : InstallName;

            // DHCP is stored as one of two schema values, and any other value read from the device
            // loads as disabled.
            SetDev(edited, FieldIds.IpDhcp,
                DhcpEnable ? DeviceConfigSchema.IopValues.DhopEnable : DeviceConfigSchema.IopValues.DhopDisable);
            SetDev(edited, FieldIds.IpAddress, StaticIp ?? "");
            SetDev(edited, FieldIds.SubnetMask, Netmask ?? "");
            SetDev(edited, FieldIds.Gateway, GatewayIp ?? "");
            for (int i = 0; i < Ports.Count && i < edited.Ports.Count; i++)
                Ports[i].WriteTo(edited.Ports[i]);
            return edited;
        }

        private void SetDev(DeviceConfigState s, string id, string value)
        {
            // Fields missing from the schema are skipped, so a profile without network fields
            // never gains them through the diff.
            if (m_schema.Field(id) != null) s.Device[id] = value;
        }

        [RelayCommand]
        private async Task StageWrite()
        {
            // Enqueue the CHANGED fields as a job, then wait for the job's
            // terminal status and report it.
            var edited = BuildEdited();
            // Only fields that differ from the baseline are written; touchesTransport decides
            // whether the success message warns that the device will drop off the network and
            // reappear.
            var fields = m_baseline.DiffTo(edited, out bool touchesTransport);
            // Nothing is queued when nothing differs, and any earlier write error is cleared
            // because there is nothing left to fail.
            if (fields.Count == 0) { HasWriteError = false; StatusMessage = "No changes."; return; }

            // A null record means the job was never queued, so the form stays idle and reports
            // that nothing reached the device.
            var record = m_service?.EnqueueConfig(m_gw!.Key, Host, fields, touchesTransport);
            if (record == null)
            {
                HasWriteError = true;
                StatusMessage = "Couldn't save the change locally -- not written to device.";
                return;
            }

            IsBusy = true;
            HasWriteError = false;
            StatusMessage = $"Writing {fields.Count} field(s) to the device...";

            try
            {
                var terminal = await AwaitTerminalAsync(record).ConfigureAwait(true);
                if (terminal == TransactionStatus.Succeeded)
                {
                    // The edited snapshot becomes the new baseline only on success, so a failed or
                    // cancelled write is diffed again on the next attempt.
                    m_baseline = edited;   // baseline = saved; unchanged-port detection works
                    HasWriteError = false;  // clears a prior write failure only on success
                    StatusMessage = touchesTransport
                        ? $"Written {fields.Count} field(s) and rebooted. The device will reappear shortly -- refresh to confirm."
                        : $"Written {fields.Count} field(s) and rebooted.";
                }
                else
                {
                    HasWriteError = true;
                    // The record's own error text is preferred; without it the terminal status
                    // name is shown.
                    var detail = string.IsNullOrWhiteSpace(record.Error) ? terminal.ToString() : record.Error;
                    StatusMessage = terminal == TransactionStatus.Cancelled
                        ? "Write cancelled -- not written to device."
                        : "Write failed: " + detail + ".";
                }
            }
            finally { IsBusy = false; }
        }

        // Resolve on the first subscribed terminal change. Subscribe FIRST, then
        // check Status, so a terminal change landing between subscription and
        // the check is not missed. RunContinuationsAsynchronously keeps
        // resumption off the publisher's notification thread.
        private static Task<TransactionStatus> AwaitTerminalAsync(TransactionRecord record)
        {
            // Subscribe before checking Status: a terminal change landing between the check and
            // the subscription would otherwise never complete the task.
            var tcs = new TaskCompletionSource<TransactionStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            void Handler(object? sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName != nameof(TransactionRecord.Status)) return;
                if (!record.Status.IsTerminal()) return;
                // Unsubscribe on the first terminal status so later changes to the record neither
                // hold this form alive nor complete the task again.
                record.PropertyChanged -= Handler;
                tcs.TrySetResult(record.Status);
            }
            record.PropertyChanged += Handler;
            // Covers a record that is already terminal when subscribed; TrySetResult makes a race
            // with the handler harmless, since only the first result sticks.
            if (record.Status.IsTerminal())
            {
                record.PropertyChanged -= Handler;
                tcs.TrySetResult(record.Status);
            }
            return tcs.Task;
        }

        [RelayCommand]
        private async Task Identify()
        {
            // Identify is skipped silently when there is no driver or host, unlike Read, which
            // reports why.
            if (m_service?.Driver == null || string.IsNullOrEmpty(Host)) return;
            try
            {
                await m_service.Driver.SendCommandAsync(Host, "IDENTIFY", CancellationToken.None).ConfigureAwait(true);
                StatusMessage = "Identify sent.";
            }
            catch (Exception ex) { StatusMessage = "Identify command failed: " + ex.Message; }
        }
    }
}
