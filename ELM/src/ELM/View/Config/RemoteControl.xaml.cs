/*
 * A WPF settings panel for the remote-control inputs: Art-Net, sACN and CITP network adapters,
 * plus live indicators and monitor windows for DMX, OSC, HTTP and OS2L. `init` must run first,
 * because it supplies the input manager and sets the DataContext that the `ViewModel` property
 * reads. Showing the panel starts two polling timers and hiding it stops them. The 1-second timer
 * updates the receiving indicators and status panels, and the 100 ms timer refreshes live DMX
 * channel values. Each monitor window opens once at a time; its field holds it until its Closed
 * handler sets the field back to null.
 */
using System.Windows;
using System.Windows.Controls;
using ELM.ViewModel.Config;
using ELM.Model;
using System;
using System.Linq;
using NAudio.Midi;
using Microsoft.Win32;
using System.Collections.Generic;
using ELM.View.Stage;
using ELM.Model.Input;
using System.Windows.Threading;
using ELM.Model.OS2L;
using ELM.Model.Midi;
using ELM.Model.Artnet;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for RemoteControl.xaml
    /// </summary>
    public partial class RemoteControl : UserControl
    {
        /// <summary>
        /// Null means no OSC monitor is open. The window's Closed handler resets this, so the next
        /// click opens a fresh window.
        /// </summary>
        private MessageWindow m_oscMonitorWindow = null;
        private MessageWindow m_oslcMonitorWindow = null;
        private DMXInputChannelViewWindow m_channelViewWindow = null;
        /// <summary>
        /// Polls the manager once a second for receiving state and status. It runs only while the
        /// control is visible.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer;
        /// <summary>
        /// Render priority at 100 ms, so live channel levels update faster than the status
        /// indicators.
        /// </summary>
        private DispatcherTimer m_levelTimer;
        /// <summary>
        /// Set by `init`. Most handlers use it without a null check, so `init` must run before the
        /// panel is shown or any button is clicked.
        /// </summary>
        private InputManager m_manager;
        private IMainView m_mainView;
        private NetworkAdapterManager m_networkManager;

        public RemoteControl()
        {
            InitializeComponent();

            // The timers are only configured here; the visibility handler starts and stops them.
            m_refreshTimer = new System.Windows.Forms.Timer();
            m_refreshTimer.Tick += this.m_refreshTimer_Tick;
            m_refreshTimer.Interval = 1000;

            IsVisibleChanged += RemoteControl_IsVisibleChanged;

            m_levelTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_levelTimer.Interval = TimeSpan.FromMilliseconds(100);
            m_levelTimer.Tick += m_levelTimer_Tick;

            monitorBtn.Click += ChannelsMonitorBtn_Click;
            oscMonitorBtn.Click += OscMonitorBtn_Click;
            os2lMonitorBtn.Click += Os2lMonitorBtn_Click;
        }

        /// <summary>
        /// If `init` has not yet set a DataContext, nothing happens. On show, the adapter and
        /// view-model data are reloaded, then each tick runs once at once so the display is current
        /// before the first interval passes. On hide, both timers stop so no polling goes on in the
        /// background.
        /// </summary>
        private void RemoteControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (ViewModel == null)
            {
                return;
            }

            if (IsVisible)
            {
                // The adapter is read again from the Art-Net server each time the panel is shown,
                // so the selector matches the server's current adapter.
                artnetNetworkControl.Adapter = m_manager.ArtnetServer.CurNetworkAdapter;
                ViewModel.populate();
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
                m_levelTimer_Tick(null, null);
                m_levelTimer.Start();
            } 
            else
            {
                m_refreshTimer.Stop();
                m_levelTimer.Stop();
            }
        }

        private void m_levelTimer_Tick(object sender, EventArgs a)
        {
            if (ViewModel == null)
            {
                return;
            }

            // If the list has no source, or a source of another type, this tick does nothing.
            var channelSource = dmxChannelsList.ItemsSource as IEnumerable<RemoteControlConfigViewModel.DMXChannelViewModel>;
            if (channelSource != null)
            {
                ViewModel.refreshLiveChannelValues(channelSource);
            }
        }

        /// <summary>
        /// Also called directly with null arguments from the visibility handler. The timer that
        /// calls it is started only after the ViewModel null check there.
        /// </summary>
        private void m_refreshTimer_Tick(object sender, EventArgs a)
        {
            receivingStatus.IsActive = m_manager.IsReceivingDMX;
            oscReceivingStatus.IsActive = m_manager.IsReceivingOSC;
            httpReceivingStatus.IsActive = m_manager.IsReceivingHTTP;
            os2lReceivingStatus.IsActive = m_manager.IsReceivingOS2L;

            // When the OSC input manager is gone, its open monitor is closed. That raises the
            // window's Closed handler, which unsubscribes the log handler and clears the field.
            if (m_manager.OSCInputManager == null && m_oscMonitorWindow != null)
            {
                m_oscMonitorWindow.Close();
            }

            // The status panel shows only when there are errors or warnings. Its refresh depends
            // on the StatusMonitorViewModel assigned as DataContext in `init`.
            if (this.ViewModel.Model.Status.HasErrors || this.ViewModel.Model.Status.HasWarnings)
            {
                this.inputStatusControl.Visibility = Visibility.Visible;
                ((this.inputStatusControl.DataContext) as StatusMonitorViewModel).refresh();
            }
            else
            {
                this.inputStatusControl.Visibility = Visibility.Collapsed;
            }

            // Same rule as above for the CITP server's own status.
            if (this.ViewModel.Model.CITPServer.Status.HasErrors || this.ViewModel.Model.CITPServer.Status.HasWarnings)
            {
                this.citpStatusControl.Visibility = Visibility.Visible;
                ((this.citpStatusControl.DataContext) as StatusMonitorViewModel).refresh();
            }
            else
            {
                this.citpStatusControl.Visibility = Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// The DataContext must be set before the `ViewModel` reads that follow. Each selector is
        /// initialised from its server before its AdapterChange handler is attached. In both status
        /// monitors, the first delegate always returns true and the second reports whether that
        /// component is active.
        /// </summary>
        public void init(InputManager manager, NetworkAdapterManager networkManager, IMainView mainView)
        {
            m_mainView = mainView;
            m_manager = manager;
            m_networkManager = networkManager;
            DataContext = mainView.RemoteControlConfigViewModel;
            httpSpecs.Text = ViewModel.HTTPAPIDescription;
            this.oscSpecs.Text = ViewModel.OSCAPIDescription;
            this.initNetworkSelector(artnetNetworkControl, manager.ArtnetServer);
            artnetNetworkControl.AdapterChange += ArtnetNetworkControl_AdapterChange;
            this.initNetworkSelector(acnNetworkControl, manager.ACNServer);
            acnNetworkControl.AdapterChange += AcnNetworkControl_AdapterChange;
            this.initNetworkSelector(citpNetworkControl, manager.CITPServer);
            citpNetworkControl.AdapterChange += CitpNetworkControl_AdapterChange;
            this.inputStatusControl.DataContext = new StatusMonitorViewModel(m_manager.Status, () => true, () => m_manager.IsActive);
            this.citpStatusControl.DataContext = new StatusMonitorViewModel(m_manager.CITPServer.Status, () => true, () => m_manager.CITPServer.IsActive);
        }

        /// <summary>
        /// CITP sets the adapter directly on its server, while Art-Net and sACN go through methods
        /// on the manager.
        /// </summary>
        private void CitpNetworkControl_AdapterChange(NetworkAdapter adapter)
        {
            m_manager.CITPServer.CurNetworkAdapter = adapter;
        }

        private void ArtnetNetworkControl_AdapterChange(NetworkAdapter adapter)
        {
            m_manager.setNetworkAdapter(adapter);
        }

        private void AcnNetworkControl_AdapterChange(NetworkAdapter adapter)
        {
            m_manager.setAcnNetworkAdapter(adapter);
        }

        /// <summary>
        /// The three overloads differ only in port handling. Art-Net sets both the default and
        /// current port, sACN leaves port settings untouched, and CITP hides the port field. In
        /// each, all properties are assigned before `control.init` is called last.
        /// </summary>
        private void initNetworkSelector(NetworkSelectorControl control, ArtnetServer server)
        {
            control.BroadcastAddressVisible = false;
            control.AdapterLabelVisible = false;
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.DefaultPort = ArtnetServer.DEFAULT_ARTNET_PORT;
            control.Port = server.Port;
            control.Adapter = server.CurNetworkAdapter;
            control.init(m_networkManager);
        }

        private void initNetworkSelector(NetworkSelectorControl control, ELM.Model.ACN.ACNServer server)
        {
            control.BroadcastAddressVisible = false;
            control.AdapterLabelVisible = false;
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.Adapter = server.CurNetworkAdapter;
            control.init(m_networkManager);
        }
        private void initNetworkSelector(NetworkSelectorControl control, CITPServer server)
        {
            control.BroadcastAddressVisible = false;
            control.AdapterLabelVisible = false;
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.PortVisible = false;
            control.Adapter = server.CurNetworkAdapter;
            control.init(m_networkManager);
        }


        /// <summary>
        /// Returns null until `init` sets the DataContext, or if the DataContext is of another
        /// type.
        /// </summary>
        private RemoteControlConfigViewModel ViewModel
        {
            get
            {
                return this.DataContext as RemoteControlConfigViewModel;
            }
        }

        /// <summary>
        /// The path is the static content folder plus a backslash and "index.html". For example,
        /// "C:\web" becomes "C:\web\index.html". Any exception from building the path or opening
        /// Explorer is reported as an error.
        /// </summary>
        private void staticContent_Click(object sender,RoutedEventArgs a)
        {
            try
            {
                ViewConstants.showFileInExplorer(m_manager.HttpInputManager.StaticContentPath + "\\" + "index.html");
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError(Localizer.errorTitle("OPEN_EXPLORER_FAILED_TITLE", "OPEN_EXPLORER_FAILED_MSG"), ex);

            }
            
        }

        private void MediaRemoteButton_Click(object sender, RoutedEventArgs a)
        {
            this.ViewModel.showMediaDMXRemote();
        }
        /// <summary>
        /// If a monitor is already open, it is only focused. If no OSC input manager exists, the
        /// method returns without showing the new window. The log handler captures this specific
        /// window. Closing the window removes the handler from MessageLog and clears the field, so
        /// later messages no longer reach a closed window.
        /// </summary>
        private void OscMonitorBtn_Click(object sender, RoutedEventArgs a)
        {
            if (m_oscMonitorWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_oscMonitorWindow);
                return;
            }

            var messageWindow = new MessageWindow(m_mainView);
            var osc = m_manager.OSCInputManager;
            if (osc == null)
            {
                return;
            }

            var handler = new EventHandler<string>((object s, string message) =>
            {
                messageWindow.addMessage(message);
            });

            osc.MessageLog += handler;

            EventHandler oscWindowClosed = null;
            oscWindowClosed = (object closedSender, EventArgs args) =>
            {
                osc.MessageLog -= handler;
                m_oscMonitorWindow = null;
            };

            messageWindow.Closed += oscWindowClosed;
            messageWindow.Owner = m_mainView.MainWindow;
            messageWindow.Title = "OSC" + Localizer.T("MONITOR", "Monitor");
            messageWindow.Show();
            m_oscMonitorWindow = messageWindow;
        }

        /// <summary>
        /// The same single-window pattern as the OSC monitor, driven by the OS2L manager's
        /// MessageLog and tracked in `m_oslcMonitorWindow`.
        /// </summary>
        private void Os2lMonitorBtn_Click(object sender, RoutedEventArgs a)
        {
            if (m_oslcMonitorWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_oslcMonitorWindow);
                return;
            }

            var messageWindow = new MessageWindow(m_mainView);
            var os2l = m_manager.OS2LManager;
            if (os2l == null)
            {
                return;
            }

            var handler = new EventHandler<string>((object s, string message) =>
            {
                messageWindow.addMessage(message);
            });

            os2l.MessageLog += handler;

            EventHandler oscWindowClosed = null;
            oscWindowClosed = (object closedSender, EventArgs args) =>
            {
                os2l.MessageLog -= handler;
                m_oslcMonitorWindow = null;
            };

            messageWindow.Closed += oscWindowClosed;
            messageWindow.Owner = m_mainView.MainWindow;
            messageWindow.Title = "OS2L" + Localizer.T("MONITOR", "Monitor");
            messageWindow.Show();
            m_oslcMonitorWindow = messageWindow;
        }

        /// <summary>
        /// The field is set before Show, so a second click only focuses the open window.
        /// `m_channelViewWindow_Closed` clears it again.
        /// </summary>
        private void ChannelsMonitorBtn_Click(object sender, RoutedEventArgs a)
        {
            if (m_channelViewWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_channelViewWindow);
                return;
            }
            m_channelViewWindow = new DMXInputChannelViewWindow(m_manager, this.ViewModel, m_mainView);
            m_channelViewWindow.Title = "DMX" + Localizer.T("MONITOR", "Monitor");
            m_channelViewWindow.Closed += m_channelViewWindow_Closed;
            m_channelViewWindow.Show();
        }  

        /// <summary>
        /// One entry is built per remote-controllable stage, preselected if DMX already controls
        /// that stage. With no stages, an info message is shown instead. A dialog result other than
        /// true leaves the current selection unchanged. Otherwise the manager is switched off "all
        /// stages" and given the chosen stages. Any exception is reported as an error.
        /// </summary>
        private void selectStagesForDMX_Click(object sender,RoutedEventArgs a)
        {
            try
            {
                var stages = this.m_manager.RemoteControllableStages;
                var vms = stages.Select(j => new ImportStagesWindow.StageImportViewModel()
                {
                    Id = j.ID,
                    Name = j.Name,
                    IsSelected = m_manager.DMXRemotelyControlledStages.Contains(j)
                }).ToList();
                if (vms.Count == 0)
                {
                    m_mainView.EventHandler.onInfo(Localizer.T("NO_STAGES_APPLICABLE_TITLE","No stages configured"),"");
                    return;
                }
                var window = new ImportStagesWindow(vms);
                window.Owner = m_mainView.MainWindow;
                // ShowDialog returns a nullable bool; only a true result applies the selection.
                if (!window.ShowDialog().Value)
                {
                    return;
                }

                var selectedIds = window.SelectedIds;
                // Stages keep their original order, not the selection order. For example, stages
                // with IDs 1, 2, 3 and selected IDs {3, 1} give stages 1 and 3, in that order.
                var selection = stages.Where(j => selectedIds.Contains(j.ID)).ToList();
                // Clearing the all-stages flag before assigning makes the explicit list take
                // effect.
                m_manager.DMXIsUsingAllStages = false;
                m_manager.DMXSelectedStages = selection;
            }
            catch(Exception ex)
            {
                m_mainView.EventHandler.onError(Localizer.errorTitle("Failed to select playlists","Unable to restore your stage selection. The playlists could not be found."), ex);
            }
        }

        /// <summary>
        /// Detaching the handler and clearing the field lets the next click create a new window
        /// instead of focusing a closed one.
        /// </summary>
        private void m_channelViewWindow_Closed(object sender, EventArgs a)
        {
            m_channelViewWindow.Closed -= m_channelViewWindow_Closed;
            m_channelViewWindow = null;
        }
    }
}
