using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ELM.Model.Devices;
using ELM.Model.Export;
using ELM.View;

namespace ELM.ViewModel.Sentry;

public sealed partial class DeviceDetailViewModel : ObservableObject, IDisposable
{
    private readonly DeviceRegistry m_registry;
    private readonly Action<RdmUid>? m_refresh;
    private readonly Action<RdmUid, IReadOnlyList<byte>>? m_pollSensors;
    private readonly Func<RdmUid, bool, Task>? m_identify;
    private readonly Func<RdmUid, short, Task>? m_setDmxAddress;
    private readonly HashSet<byte> m_chartedSensors = new();
    private readonly HashSet<byte> m_liveSensors = new();
    private Device? m_subscribed;
    private bool m_disposed;

    // Periodic re-read of the ticked sensors. Null under a headless/console
    // host with no WPF dispatcher, where live polling silently does nothing.
    private readonly DispatcherTimer? m_liveTimer;

    /// <summary>The device whose detail is shown, or null.</summary>
    [ObservableProperty]
    private Device? _selectedDevice;

    /// <summary>Whether a device is selected.</summary>
    [ObservableProperty]
    private bool _hasDevice;

    public DeviceDetailViewModel(
            DeviceRegistry registry,
            Action<RdmUid>? refresh,
            Action<RdmUid, IReadOnlyList<byte>>? pollSensors = null,
            Func<RdmUid, bool, Task>? identify = null,
            Func<RdmUid, short, Task>? setDmxAddress = null)
    {
        // The registry is required because rebuildGateway calls it on every selection. The
        // callbacks may be null, in which case the matching command does nothing.
        if(registry == null) {
            throw new ArgumentNullException(nameof(registry));
        }

        m_registry = registry;
        m_refresh = refresh;
        m_pollSensors = pollSensors;
        m_identify = identify;
        m_setDmxAddress = setDmxAddress;
        Chart = new SensorChartViewModel(refresh);

        if(Application.Current != null) {
            m_liveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.0) };
            m_liveTimer.Tick += onLiveTimerTick;
        }
    }

    /// <summary>The sensors chart for the device. Always present.</summary>
    public SensorChartViewModel Chart { get; }

    /// <summary>Current sensor rows, driven off <see cref="Device.Sensors"/>.</summary>
    public ObservableCollection<SensorRowViewModel> SensorRows { get; } = new();

    /// <summary>Gateway IP, synced from the registry. Empty when no selection
    /// or the device has no known gateway.</summary>
    [ObservableProperty]
    private string _gatewayIp = "";

    /// <summary>Gateway display name (prefers long, falls back short). Empty
    /// when no selection or the device has no known gateway.</summary>
    [ObservableProperty]
    private string _gatewayName = "";

    /// <summary>Gateway MAC address, synced from the registry. Empty when no
    /// selection or the device has no known gateway.</summary>
    [ObservableProperty]
    private string _gatewayMac = "";

    /// <summary>Gateway firmware version, synced from the registry. Empty
    /// when no selection or the device has no known gateway.</summary>
    [ObservableProperty]
    private string _gatewayFirmware = "";

    /// <summary>The DMX start address as typed in the editor.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyDmxAddressCommand))]
    private string _dmxAddressEdit = "";

    /// <summary>Whether <see cref="DmxAddressEdit"/> may be applied.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyDmxAddressCommand))]
    private bool _isDmxAddressValid;

    /// <summary>Validation note for the DMX Address row; empty when none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDmxAddressNote))]
    private string _dmxAddressNote = "";

    /// <summary>Whether the current note is a warning rather than an error.</summary>
    [ObservableProperty]
    private bool _dmxAddressNoteIsWarning;

    /// <summary>
    /// Requests fresh sensor readings for the selected device. Enabled
    /// whenever a device is selected.
    /// </summary>
    [RelayCommand]
    private void Refresh()
    {
        Device? d = SelectedDevice;
        if(d == null || m_refresh == null) {
            return;
        }
        try {
            // An exception from the owner's callback is swallowed, so a failing refresh never
            // escapes the command.
            m_refresh(d.Uid);
        }
        catch {
            // Fail-silently.
        }
    }

    /// <summary>
    /// Toggles identify on the selected device: asks the owner to set the
    /// fixture's identify state to the opposite of its current one.
    /// </summary>
    [RelayCommand]
    private Task ToggleIdentify()
    {
        Device? d = SelectedDevice;
        if(d == null || m_identify == null) {
            return Task.CompletedTask;
        }
        // The requested state is the inverse of the device's current IsIdentifying flag, read at
        // the moment of the click.
        return m_identify(d.Uid, !d.IsIdentifying);
    }

    /// <summary>
    /// Whether the DMX Address row's validation note should be shown — i.e.
    /// there is a note to display.
    /// </summary>
    public bool HasDmxAddressNote => !string.IsNullOrEmpty(DmxAddressNote);

    /// <summary>
    /// Loads the committed DMX start address into the editor, or clears it when
    /// nothing is selected. Called on selection change.
    /// </summary>
    private void initDmxAddressEdit()
    {
        Device? d = SelectedDevice;
        // Zero or a negative address is shown as an empty editor rather than as a number.
        // Assigning DmxAddressEdit runs validateDmxAddress, so an empty editor leaves Apply
        // disabled with no note.
        DmxAddressEdit = (d != null) && (d.DmxAddress > 0)
                         ? d.DmxAddress.ToString(CultureInfo.InvariantCulture)
                         : "";
    }

    /// <summary>
    /// Validates the edited DMX Address: it must be an integer in [1..4096] and
    /// leave room for the device footprint up to 4096, else Apply is disabled.
    /// Addresses above 512 are accepted but show a warning note.
    /// </summary>
    private void validateDmxAddress()
    {
        Device? d = SelectedDevice;
        // Blank text clears the note entirely instead of reporting an error. This lets a cleared
        // editor, or an empty selection, sit quietly with Apply disabled.
        if(d == null || string.IsNullOrWhiteSpace(DmxAddressEdit)) {
            IsDmxAddressValid = false;
            DmxAddressNoteIsWarning = false;
            DmxAddressNote = "";
            return;
        }
        int value;
        if(!int.TryParse(DmxAddressEdit.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) {
            IsDmxAddressValid = false;
            DmxAddressNoteIsWarning = false;
            DmxAddressNote = Lang.Strings.DMX_ADDRESS_RANGE_NOTE_1;
            return;
        }
        // The first address must leave room for the whole footprint: the fixture
        // occupies first..first + DmxFootprint - 1, and that last channel must not
        // go past 4096.
        int footprint = Math.Max(1, d.DmxFootprint);
        if(value < 1 || value > 4096) {
            IsDmxAddressValid = false;
            DmxAddressNoteIsWarning = false;
            DmxAddressNote = $"{Lang.Strings.DMX_ADDRESS_RANGE_NOTE_1}4096{Lang.Strings.DMX_ADDRESS_RANGE_NOTE_2}";
            return;
        }
        // Worked example: footprint 24 at address 4073 ends on 4096 and passes, while 4074 would
        // end on 4097 and is rejected. A footprint of zero or less is treated as 1, so only the
        // start address itself has to fit.
        if(value + footprint - 1 > 4096) {
            IsDmxAddressValid = false;
            DmxAddressNoteIsWarning = false;
            DmxAddressNote = $"{Lang.Strings.DMX_ADDRESS_FOOTPRINT_NOTE_1}{footprint}{Lang.Strings.DMX_ADDRESS_FOOTPRINT_NOTE_2}{value}{Lang.Strings.DMX_ADDRESS_FOOTPRINT_NOTE_3}4096{Lang.Strings.DMX_ADDRESS_FOOTPRINT_NOTE_4}";
            return;
        }
        IsDmxAddressValid = true;
        // Anything from 513 to 4096 is still valid and Apply stays enabled. The note is only a
        // warning, so it is shown without blocking the change.
        if(value > 512) {
            DmxAddressNoteIsWarning = true;
            DmxAddressNote = $"{Lang.Strings.DMX_ADDRESS_2ND_UNIVERSE_NOTE_1}512{Lang.Strings.DMX_ADDRESS_2ND_UNIVERSE_NOTE_2}";
        } else {
            DmxAddressNoteIsWarning = false;
            DmxAddressNote = "";
        }
    }

    partial void OnDmxAddressEditChanged(string value)
    {
        validateDmxAddress();
    }

    private bool CanApplyDmxAddress()
    {
        return IsDmxAddressValid && HasDevice && m_setDmxAddress != null;
    }

    [RelayCommand(CanExecute = nameof(CanApplyDmxAddress))]
    private Task ApplyDmxAddress()
    {
        Device? d = SelectedDevice;
        if(d == null || m_setDmxAddress == null) {
            return Task.CompletedTask;
        }
        int value;
        // The address is parsed and range-checked again here instead of trusting
        // IsDmxAddressValid. Only the 1..4096 range is rechecked, so the value always fits in the
        // short cast below.
        if(!int.TryParse(DmxAddressEdit.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
        || value < 1 || value > 4096) {
            return Task.CompletedTask;
        }
        return m_setDmxAddress(d.Uid, (short)value);
    }

    private bool CanExportSensorHistory()
    {
        return (Chart != null) && (Chart.Series.Count > 0);
    }

    [RelayCommand(CanExecute = nameof(CanExportSensorHistory))]
    private void ExportSensorHistory()
    {
        // The series list is copied to an array so that the Length check and the loop below all
        // work on one fixed set.
        SensorSeriesViewModel[] series = Chart.Series.ToArray();
        if(series.Length == 0) {
            return;
        }

        Device? d = SelectedDevice;
        // A missing device still produces rows, with empty UID and label columns.
        string uid = d != null ? d.Uid.ToString() : "";
        string label = d != null ? (d.Label ?? "") : "";

        string? path = ViewConstants.browseForFileSave(Lang.Strings.DMX_CHART_EXPORT_TITLE, "csv", "Export Files (.csv)|*.csv", "");
        if(string.IsNullOrEmpty(path)) {
            return;
        }

        // Snapshot every series' buffered points up front, on the UI thread: the
        // export callback then reads these immutable copies and never touches the
        // live ObservableCollection series (the chart keeps receiving points and
        // appending to them on this same UI thread while the callback runs, so
        // reading a series' live Points list there would be an unsynchronized race).
        var snaps = new List<KeyValuePair<SensorSeriesViewModel, SensorPoint[]>>(series.Length);
        for(int i = 0; i < series.Length; i++) {
            snaps.Add(new KeyValuePair<SensorSeriesViewModel, SensorPoint[]>(series[i], series[i].Points()));
        }

        // The callback below reads only the snapshots, uid and label captured above, and never the
        // live series.
        ViewConstants.executeNowOrInThread(false,
            _ => CsvExport.Write(path, csv => {
                csv.WriteField("Timestamp");
                csv.WriteField("Device RDM UID");
                csv.WriteField("Device Label");
                csv.WriteField("Sensor Number");
                csv.WriteField("Sensor Name");
                csv.WriteField("Sensor Unit");
                csv.WriteField("Reading");
                csv.NextRecord();
                for(int i = 0; i < snaps.Count; i++) {
                    SensorSeriesViewModel s = snaps[i].Key;
                    SensorPoint[] pts = snaps[i].Value;
                    for(int j = 0; j < pts.Length; j++) {
                        // Timestamps use the round-trip "o" format with the invariant culture, so
                        // the file reads the same on any machine locale.
                        csv.WriteField(pts[j].TimestampUtc.ToString("o", CultureInfo.InvariantCulture));
                        csv.WriteField(uid);
                        csv.WriteField(label);
                        csv.WriteField(s.Number);
                        csv.WriteField(s.Name);
                        csv.WriteField(s.Unit);
                        csv.WriteField(pts[j].Value);
                        csv.NextRecord();
                    }
                }
            }), null);
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so the timer and event are detached only once and the
        // chart is disposed only once.
        if(m_disposed) {
            return;
        }
        m_disposed = true;
        if(m_liveTimer != null) {
            m_liveTimer.Stop();
            // The Tick handler is removed so the timer no longer references this view model.
            m_liveTimer.Tick -= onLiveTimerTick;
        }
        if(m_subscribed != null) {
            m_subscribed.PropertyChanged -= onDevicePropertyChanged;
            m_subscribed = null;
        }
        Chart.Dispose();
    }

    /// <summary>
    /// Selects the device whose detail should appear, syncing the embedded
    /// sensors chart. Passing null clears the panel.
    ///
    /// Subscribes to <see cref="Device.PropertyChanged"/> so the sensor table
    /// tracks the selected device's reading batches. The subscription is rotated
    /// on every selection change and detached on <see cref="Dispose"/>. Also
    /// keeps <see cref="SensorRows"/> synced.
    /// </summary>
    public void SetDevice(Device device)
    {
        // The old device is unsubscribed before anything else changes. Otherwise its later reading
        // batches would still rebuild the rows and feed the chart for the newly selected device.
        if(m_subscribed != null) {
            m_subscribed.PropertyChanged -= onDevicePropertyChanged;
            m_subscribed = null;
        }

        SelectedDevice = device;
        HasDevice = (device != null);
        // Charted and live choices are keyed only by sensor number, which belongs to one device.
        // They are dropped on every selection, so another device starts with nothing charted and
        // live polling stopped.
        Chart.Clear();
        m_chartedSensors.Clear();
        m_liveSensors.Clear();
        Chart.SetDevice(device?.Uid ?? default);

        if(device != null) {
            m_subscribed = device;
            device.PropertyChanged += onDevicePropertyChanged;
        }

        // The steps run in this order on purpose. rebuildSensors relies on the sets cleared above,
        // and updateLiveTimer then sees an empty live set and stops the timer.
        rebuildGateway();
        initDmxAddressEdit();
        rebuildSensors();
        updateLiveTimer();
        ExportSensorHistoryCommand.NotifyCanExecuteChanged();
    }

    private void onDevicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs a)
    {
        // Rows are rebuilt from scratch on every batch. rebuildSensors restores each row's charted
        // and live flags from the two sets, so the toggles survive the rebuild.
        if(a.PropertyName == nameof(Device.Sensors)) {
            rebuildSensors();
            // Capture every charted sensor of that snapshot under one timestamp.
            Device? d = SelectedDevice;
            if(d != null) {
                // Each batch is passed to the chart, so history builds up only while this device
                // stays selected.
                Chart.Capture(d.Sensors);
            }
            ExportSensorHistoryCommand.NotifyCanExecuteChanged();
        } else if(a.PropertyName == nameof(Device.GatewayKey)) {
            rebuildGateway();
        }
    }

    private void rebuildGateway()
    {
        Device? d = SelectedDevice;
        // Gateway details are taken from the registry each time, not from the device. They are
        // refreshed only on selection or when GatewayKey changes.
        if(d != null && m_registry.TryGetGateway(d.GatewayKey, out Gateway? gw) && gw != null) {
            GatewayIp = gw.Ip ?? "";
            // An empty long name falls back to the short name, and a missing short name becomes an
            // empty string.
            GatewayName = !string.IsNullOrEmpty(gw.LongName) ? gw.LongName : (gw.ShortName ?? "");
            GatewayMac = gw.MacAddress ?? "";
            GatewayFirmware = gw.FirmwareVersion ?? "";
        } else {
            GatewayIp = "";
            GatewayName = "";
            GatewayMac = "";
            GatewayFirmware = "";
        }
    }

    private void rebuildSensors()
    {
        SensorRows.Clear();
        Device? d = SelectedDevice;
        if(d == null || d.Sensors == null) {
            return;
        }
        for(int i = 0; i < d.Sensors.Count; i++) {
            SensorReading reading = d.Sensors[i];
            var row = new SensorRowViewModel(reading);
            if(m_chartedSensors.Contains(reading.SensorNumber)) {
                row.IsCharted = true;
            }
            row.ChartedToggled = onRowChartedToggled;
            if(m_liveSensors.Contains(reading.SensorNumber)) {
                row.IsLive = true;
            }
            row.LiveToggled = onRowLiveToggled;
            SensorRows.Add(row);
        }
    }

    private void onRowChartedToggled(SensorRowViewModel row, bool charted)
    {
        if(row == null) {
            return;
        }
        byte number = row.Number;
        if(charted) {
            // The row stays charted only if the chart accepts the series;
            // otherwise its toggle is turned back off.
            if(Chart.AddSeries(row.Reading)) {
                // The sensor is remembered as charted only once the chart has accepted it. This
                // keeps the set consistent with the chart's actual series across row rebuilds.
                m_chartedSensors.Add(number);
            } else {
                row.IsCharted = false;
            }
        } else {
            m_chartedSensors.Remove(number);
            Chart.RemoveSeries(number);
        }
        // Adding or removing a series changes whether there is anything to export.
        ExportSensorHistoryCommand.NotifyCanExecuteChanged();
    }

    // --- Live polling ------------------------------------------------------

    private void onRowLiveToggled(SensorRowViewModel row, bool live)
    {
        if(row == null) {
            return;
        }
        if(live) {
            m_liveSensors.Add(row.Number);
        } else {
            m_liveSensors.Remove(row.Number);
        }
        updateLiveTimer();
    }

    /// <summary>Runs the live-polling interval timer only while a device is
    /// selected and at least one sensor toggle is ON — no per-row timers and no
    /// polling when none are on.</summary>
    private void updateLiveTimer()
    {
        if(m_liveTimer == null) {
            return;
        }
        // The timer runs only while a device is selected and at least one sensor has its live
        // toggle on.
        bool active = HasDevice && (m_liveSensors.Count > 0);
        if(active && !m_liveTimer.IsEnabled) {
            m_liveTimer.Start();
        } else if(!active && m_liveTimer.IsEnabled) {
            m_liveTimer.Stop();
        }
    }

    private void onLiveTimerTick(object? sender, EventArgs a)
    {
        Device? d = SelectedDevice;
        // If the tick fires with nothing to poll, the timer is re-evaluated instead of polling.
        // That stops a timer left running when no device, callback or live sensor remains.
        if(m_pollSensors == null || d == null || m_liveSensors.Count == 0) {
            updateLiveTimer();
            return;
        }
        // The numbers are copied into a new array so the callback never holds the live HashSet.
        // Toggles made later do not change a request that is already in flight.
        var numbers = new byte[m_liveSensors.Count];
        m_liveSensors.CopyTo(numbers);
        try {
            // Narrow re-read of only the ticked sensors, fire-and-forget
            // through the owner; the completion lands on the Device and the
            // PropertyChanged handler rebuilds the rows from it.
            m_pollSensors(d.Uid, numbers);
        }
        catch {
            // Fail-silently.
        }
    }
}
