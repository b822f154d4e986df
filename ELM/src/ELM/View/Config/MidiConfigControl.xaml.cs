/*
 * Lists the console's MIDI input devices with an enable switch, activity, error and tempo columns,
 * plus a master tempo readout. setModel binds the console and subscribes to device changes; the
 * list is rebuilt when the control becomes visible and whenever the MIDI manager reports a change.
 * While visible, a 500 ms timer raises property-change notifications on each device view model and
 * the tempo view model, so the bound columns re-read live device state. The refresh button asks
 * the manager to rescan, and a failure is reported through the console's event handler.
 */
using ELM.Model;
using ELM.Model.Media;
using ELM.Model.Midi;
using ELM.Model.Sequences;
using ELM.Model.Threading;
using MahApps.Metro.Controls;
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for MidiConfigControl.xaml
    /// </summary>
    public partial class MidiConfigControl : UserControl
    {
        /// <summary>
        /// Null until setModel is called; doLateInit checks it before populating.
        /// </summary>
        private ELM.Model.Console m_console = null;
        private MasterTempoConfigViewModel m_masterTempoVm;

        /// <summary>
        /// Bound as deviceList's ItemsSource in setModel.
        /// </summary>
        ObservableCollection<DeviceViewModel> Devices = new ObservableCollection<DeviceViewModel>();

        /// <summary>
        /// Runs only while the control is visible.
        /// </summary>
        System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        public MidiConfigControl()
        {
            InitializeComponent();

            m_refreshTimer.Interval = 500;
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            refreshBtn.Click += refreshBtn_Click;

            IsVisibleChanged += Control_IsVisibleChanged;
        }

        private void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (IsVisible)
            {
                // The list is rebuilt each time the control becomes visible, not only on device
                // change events.
                doLateInit();
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        /// <summary>
        /// Wraps a MidiDevice; getters read the device each time, so changes appear in the UI only
        /// after refresh raises notifications.
        /// </summary>
        private class DeviceViewModel : ObservableObject
        {
            public DeviceViewModel(MidiDevice device)
            {
                Device = device;
            }

            public bool IsEnabled
            {
                get
                {
                    return Device.Enabled;
                }
                set
                {
                    // Writes straight into the device and raises no notification of its own.
                    Device.Enabled = value;
                }
            }

            public String Name
            {
                get { return Device.Name; }
            }

            public bool IsActive
            {
                get { return Device.IsActive; }
            }

            public bool HasErrors
            {
                get { return Device.Status.HasErrors; }
            }

            public String ErrorStr
            {
                // Empty when the device status reports no errors.
                get { return HasErrors ? Device.Status.ToString("; ") : ""; }
            }

            public String BPM
            {
                get
                {
                    // A ClockId of -1 shows "--" instead of a tempo value.
                    if (Device.ClockId == -1)
                    {
                        return "--";
                    }
                    return Device.BPM.ToString();
                }
            }

            /// <summary>
            /// Renotifies only the fields that change at run time; IsEnabled and Name are left out.
            /// </summary>
            public void refresh()
            {
                OnPropertyChanged("IsActive");
                OnPropertyChanged("HasErrors");
                OnPropertyChanged("ErrorStr");
                OnPropertyChanged("BPM");
            }

            public MidiDevice Device
            {
                get;
            }
        }

        /// <summary>
        /// Exposes the console's master tempo for masterTempoPanel, read through on each get.
        /// </summary>
        private class MasterTempoConfigViewModel : ObservableObject
        {
            private readonly MasterTempo m_tempo;

            public MasterTempoConfigViewModel(MasterTempo tempo)
            {
                m_tempo = tempo;
            }

            public double Bpm
            {
                // Falls back to 120 BPM when no tempo object was given.
                get { return m_tempo?.BPM ?? 120.0; }
            }

            public String BpmStr
            {
                get { return $"{Bpm}Î² "; }
            }

            public void refresh()
            {
                OnPropertyChanged("Bpm");
                OnPropertyChanged("BpmStr");
            }
        }

        
        /// <summary>
        /// Must run before the refresh button is used, since the click handler reads m_console
        /// without a null check.
        /// </summary>
        public void setModel(ELM.Model.Console console)
        {
            m_console = console;
            
            deviceList.ItemsSource = Devices;

            m_masterTempoVm = new MasterTempoConfigViewModel(m_console.MasterTempo);
            masterTempoPanel.DataContext = m_masterTempoVm;

            m_console.MidiManager.DevicesChange += MidiManager_DevicesChange;
        }

        private void MidiManager_DevicesChange()
        {
            // populate edits the bound Devices collection, so it is routed through UiDispatch
            // rather than run on the caller's thread.
            UiDispatch.CheckBeginInvokeOnUI(delegate
                {
                    populate();
                });
        }

        private void populate()
        {
            // New view models are created for every device each time, so none from the previous
            // list are reused.
            Devices.Clear();
            foreach (MidiDevice device in m_console.MidiManager.InputDevices)
            {
                Devices.Add(new DeviceViewModel(device));
            }
        }

        private void doLateInit()
        {
            if (m_console != null)
            {
                populate();
            }
        }
        
        private void refreshBtn_Click(object sender, RoutedEventArgs a)
        {
            try
            {
                m_console.MidiManager.scanForDevices();
            }
            catch (Exception e)
            {
                // Scan failures are reported rather than rethrown, so the click handler never
                // raises.
                m_console.EventHandler.onError(Localizer.errorTitle("ELMConsole", "Scanning for MIDI devices"), e);
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs a)
        {
            // Ignores a tick that arrives after the control has been hidden.
            if (!IsVisible)
            {
                return;
            }

            foreach (DeviceViewModel device in Devices)
            {
                device.refresh();
            }

            // The tempo view model is null until setModel has run.
            m_masterTempoVm?.refresh();
        }
    }
}
