/*
 * Binds the sACN output settings panel to the output manager. init wires the network selector,
 * universe list view model, status monitor and the priority, optimize and sync controls to the ACN
 * output server, then subscribes to changes in both directions. User edits write to the model and
 * mark the main view as modified. Model change events are marshalled to the UI thread and written
 * back with m_isRefreshing set, so the control handlers skip them instead of echoing the value
 * back. Visibility starts and stops a one-second refresh of universe activity and status, and the
 * first show populates universes and the NIC binding using what init set.
 */
using ELM.Model;
using ELM.Model.Output;
using ELM.Model.Threading;
using ELM.ViewModel.Config;
using CommunityToolkit.Mvvm.Input;
using MahApps.Metro.Controls;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Timer=System.Windows.Forms.Timer;

namespace ELM.View.Config
{
    public partial class ACNConfigControl : UserControl
    {
        /// <summary>
        /// Windows Forms timer that runs only while the control is visible;
        /// Control_IsVisibleChanged starts and stops it.
        /// </summary>
        Timer m_refreshTimer=new Timer();
        /// <summary>
        /// At most one locate window is kept; null means none is open, and its Closed handler
        /// resets it.
        /// </summary>
        LocateUniverseWindow m_locateWindow=null;
        DMXChannelViewWindow m_channelViewWindow=null;
        /// <summary>
        /// True while a model event writes into a control, so the matching change handler returns
        /// early instead of writing the same value back and marking the document modified.
        /// </summary>
        bool m_isRefreshing=false;
        /// <summary>
        /// Guards the one-time population done on first show, and makes
        /// NbUniversesComboBox_SelectionChanged ignore selections made before then.
        /// </summary>
        bool m_hasBeenPopulated=false;
        OutputManager m_outputManager;
        IMainView m_mainView;

        public ACNConfigControl()
        {
            InitializeComponent();

            m_refreshTimer.Interval=1000;
            m_refreshTimer.Tick+=new EventHandler(m_refreshTimer_Tick);

            monitorBtn.Click+=ChannelsMonitorBtn_Click;
            locateBtn.Click+=LocateBtn_Click;
            IsVisibleChanged+=Control_IsVisibleChanged;
        }

        public void init(OutputManager outputManager,IMainView mainView)
        {
            m_outputManager=outputManager;
            m_mainView=mainView;

            initNetworkSelector(networkControl,m_outputManager.ACNOutputServer);
            // The view model wraps the sACN universe configs and starts from the server's current
            // output universe offset.
            DataContext=new UniversesConfigViewModel(m_outputManager.universesConfigFor(Model.StripFixture.EDMXUniverseType.sACN),
                                             awe.jlw(48415),
                                             m_outputManager.ACNOutputServer.OutputUniverseOffset,
                                             1,
                                             false);
            // The first universe is shown one-based, so offset 0 displays as 1, and
            // firstOutUniverse_ValueChanged subtracts the 1 again.
            firstOutUniverse.Value=m_outputManager.ACNOutputServer.OutputUniverseOffset+1;
            // The last delegate lets the status monitor read whether output is currently active.
            statusControl.DataContext=new StatusMonitorViewModel(m_outputManager.ACNOutputServer.Status,() => true,() => m_outputManager.ACNOutputServer.IsOutputActive);

            optimizeFrames.IsOn=m_outputManager.OptimizeACNFrames;
            sendSync.IsOn=m_outputManager.SendACNSync;
            // The initial selection is set before SelectionChanged is subscribed, so loading does
            // not reach PriorityBox_SelectionChanged.
            updateSelectedPriority();

            // Handlers are attached only after initial values are set, so init neither writes back
            // to the model nor flags the document as modified.
            priorityBox.SelectionChanged+=PriorityBox_SelectionChanged;
            networkControl.AdapterChange+=networkControl_AdapterChange;
            firstOutUniverse.ValueChanged+=firstOutUniverse_ValueChanged;
            optimizeFrames.Toggled+=OptimizeFrames_Click;
            sendSync.Toggled+=SendSync_Click;

            // Model-to-view subscriptions; each handler runs its update through UiDispatch so
            // controls are touched on the UI thread.
            outputManager.ACNOutputServer.OutputUniverseOffsetChange+=ACNServer_OutputUniverseOffsetChange;
            outputManager.ACNOutputServer.PriorityChanged+=ACNServer_PriorityChanged;
            outputManager.OptimizeACNPacketsChanged+=OutputManager_OptimizeACNPacketsChanged;
            outputManager.SendACNSyncChanged+=OutputManager_SendACNSyncChanged;
        }

        private void LocateBtn_Click(object sender,RoutedEventArgs e)
        {
            // A second click focuses the existing window rather than opening another.
            if(m_locateWindow!=null)
            {
                ViewConstants.makeSureWindowIsFocused(m_locateWindow);
                return;
            }

            m_locateWindow=new LocateUniverseWindow(m_outputManager,ViewModel.UniverseOutputConfig,m_mainView);
            m_locateWindow.Closed+=M_locateWindow_Closed;
            m_locateWindow.Show();
        }

        private void M_locateWindow_Closed(object sender,EventArgs e)
        {
            // Unsubscribing and clearing the field lets the next click create a fresh window.
            m_locateWindow.Closed-=M_locateWindow_Closed;
            m_locateWindow=null;
        }

        private void ChannelsMonitorBtn_Click(object sender,RoutedEventArgs e)
        {
            if(m_channelViewWindow!=null)
            {
                ViewConstants.makeSureWindowIsFocused(m_channelViewWindow);
                return;
            }

            m_channelViewWindow=new DMXChannelViewWindow(m_outputManager,ViewModel.UniverseOutputConfig,m_mainView);
            m_channelViewWindow.Title=awe.jlw(48243)+Localizer.T(awe.jlw(48128),awe.jlw(48367));
            m_channelViewWindow.Closed+=m_channelViewWindow_Closed;
            m_channelViewWindow.Show();
        }

        private void m_channelViewWindow_Closed(object sender,EventArgs e)
        {
            m_channelViewWindow.Closed-=m_channelViewWindow_Closed;
            m_channelViewWindow=null;
        }

        private void SendSync_Click(object sender, RoutedEventArgs e)
        {
            // Skips changes made by OutputManager_SendACNSyncChanged.
            if(m_isRefreshing)
                return;

            m_outputManager.SendACNSync=sendSync.IsOn;
            m_mainView.HasBeenModified=true;
            // Turning sync off shows an informational message; turning it on shows none.
            if(!m_outputManager.SendACNSync)
                m_mainView.EventHandler.onInfo(Localizer.T(awe.jlw(48335),awe.jlw(47911)),Localizer.T(awe.jlw(48092),awe.jlw(48025)));
        }

        private void NbUniversesComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes that occur before the first population.
            if(!m_hasBeenPopulated)
                return;
            // Deferred to a later dispatcher pass so ViewModel.NbUniversesPerGroup is read after
            // the current selection change finishes; the page list returns to its first page.
            Dispatcher.BeginInvoke(new Action(() => {
                universesPages.SelectedIndex=0;
                m_outputManager.ACNOutputServer.NbUniversesPerGroup=ViewModel.NbUniversesPerGroup;
            }));
        }

        private void IPTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The sender's DataContext is the universe row whose focus flag is set.
            var c=(sender as FrameworkElement)?.DataContext as UniversesConfigViewModel.UniverseConfigViewModel;
            if(c!=null)
                c.setHasFocus(true);
        }

        private void IPTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var c=(sender as FrameworkElement)?.DataContext as UniversesConfigViewModel.UniverseConfigViewModel;
            if(c!=null)
                c.setHasFocus(false);
            else
            {
                // Without a row context, focus is cleared on every universe.
                foreach(var u in ViewModel.UniverseOutputConfig)
                    u.setHasFocus(false);
            }
        }

        #region ACNServer
        private void ACNServer_PriorityChanged(object sender,byte e)
        {
            // The flag keeps PriorityBox_SelectionChanged from writing the priority back while
            // updateSelectedPriority changes the selection.
            UiDispatch.CheckBeginInvokeOnUI(new Action(() => {
                m_isRefreshing=true;
                updateSelectedPriority();
                m_isRefreshing=false;
            }));
        }

        private void updateSelectedPriority()
        {
            // Picks the item whose Tag converts to the server priority, e.g. priority 100 selects
            // the item tagged 100; if none matches, the selection is cleared to null.
            priorityBox.SelectedItem=priorityBox.Items.Cast<ComboBoxItem>().FirstOrDefault(_ => Convert.ToUInt32(_.Tag,CultureInfo.InvariantCulture)==m_outputManager.ACNOutputServer.Priority);
        }

        private void PriorityBox_SelectionChanged(object sender,SelectionChangedEventArgs e)
        {
            if(m_isRefreshing)
                return;

            // A cleared selection changes nothing.
            if(priorityBox.SelectedItem is ComboBoxItem item)
            {
                // Convert.ToByte throws OverflowException for a tag above 255.
                m_outputManager.ACNOutputServer.Priority=Convert.ToByte(item.Tag,CultureInfo.InvariantCulture);
                m_mainView.HasBeenModified=true;
            }
        }

        private void OptimizeFrames_Click(object sender,RoutedEventArgs e)
        {
            if(m_isRefreshing)
                return;

            m_outputManager.OptimizeACNFrames=optimizeFrames.IsOn;
            m_mainView.HasBeenModified=true;
        }

        private void OutputManager_SendACNSyncChanged(object sender,bool e)
        {
            UiDispatch.CheckBeginInvokeOnUI(new Action(() => {
                m_isRefreshing=true;
                sendSync.IsOn=m_outputManager.SendACNSync;
                m_isRefreshing=false;
            }));
        }

        private void OutputManager_OptimizeACNPacketsChanged(object sender,bool e)
        {
            UiDispatch.CheckBeginInvokeOnUI(new Action(() => {
                m_isRefreshing=true;
                optimizeFrames.IsOn=m_outputManager.OptimizeACNFrames;
                m_isRefreshing=false;
            }));
        }

        private void ACNServer_OutputUniverseOffsetChange(Model.ACN.ACNServer server,int offset)
        {
            UiDispatch.CheckBeginInvokeOnUI(new Action(() => {
                m_isRefreshing=true;
                // The displayed value is the offset plus the server's FirstUniverseDisplayOffset.
                firstOutUniverse.Value=offset+m_outputManager.ACNOutputServer.FirstUniverseDisplayOffset;
                m_isRefreshing=false;
            }));
        }
        #endregion

        private void Control_IsVisibleChanged(object sender,DependencyPropertyChangedEventArgs e)
        {
            if(IsVisible)
            {
                // Refreshes at once so shown values are not a second stale.
                m_refreshTimer_Tick(null,null);
                m_refreshTimer.Start();

                if(!m_hasBeenPopulated)
                {
                    m_hasBeenPopulated=true;
                    
                    ViewModel.populateUniverses();
                    ViewModel.setAvailableNics(m_outputManager.NetworkManager.NetworkAdapters);
                    ViewModel.attachBinding(m_outputManager.ACNOutputServer.NetBinding);
                    ViewModel.NicSelectionChanged+=onNicSelectionChanged;
                    // Called once directly so the server starts on the current adapters without
                    // waiting for a NIC change.
                    onNicSelectionChanged();
                    m_outputManager.NetworkManager.AdaptersChange+= onAdaptersChanged;
                    // Assignment confirmations are delegated to the main view's confirm dialog.
                    ViewModel.ConfirmAssign=(title,message) => m_mainView.showConfirmMessage(awe.jlw(47126),title,message,awe.jlw(47303));
                    ViewModel.NbUniversesPerGroup=m_outputManager.ACNOutputServer.NbUniversesPerGroup;
                }
            }
            else
            {
                // When hidden, the timer stops and the locate window is closed; the channel view
                // window stays open.
                m_refreshTimer.Stop();

                if(m_locateWindow!=null)
                {
                    m_locateWindow.Close();
                    m_locateWindow=null;
                }
            }
        }

        private void m_refreshTimer_Tick(object a,EventArgs e)
        {
            // Returns until init has set the DataContext.
            if(ViewModel==null)
                return;

            var config=ViewModel.UniverseOutputConfig;
            var server=m_outputManager.ACNOutputServer;

            foreach(var c in config)
            {
                // Each row's Universe is used as the index into the sACN universe buffers, so it
                // must be a valid entry there.
                c.IsActive=m_outputManager.universeBuffersFor(Model.StripFixture.EDMXUniverseType.sACN)[c.Universe].IsInUse;
            }

            ViewModel.refreshStatus();

            // The status panel is shown and refreshed only while the server reports errors or
            // warnings.
            if(server.Status.HasErrors || server.Status.HasWarnings)
            {
                statusControl.Visibility=Visibility.Visible;
                (statusControl.DataContext as StatusMonitorViewModel).refresh();
            }
            else
                statusControl.Visibility=Visibility.Collapsed;
        }

        UniversesConfigViewModel ViewModel => DataContext as UniversesConfigViewModel;

        private void firstOutUniverse_ValueChanged(NumericEntryControl control)
        {
            if(m_isRefreshing)
                return;
            // Converts the one-based display back to a zero-based offset: 5 gives offset 4, stored
            // on both the server and the view model.
            int offset=(int)control.Value-1;
            m_outputManager.ACNOutputServer.OutputUniverseOffset=offset;
            ViewModel.UniverseOffset=offset;
                
            m_mainView.HasBeenModified=true;
        }

        private void networkControl_AdapterChange(Model.NetworkAdapter adapter)
        {
            // The adapter choice goes to the ACN manager; this path does not mark the document
            // modified.
            m_outputManager.ACNManager.setOutputServerNetworkAdapter(adapter);
        }

        private void initNetworkSelector(NetworkSelectorControl control,Model.ACN.ACNServer server)
        {
            // The selector is seeded with the server's preferred and current adapter before init
            // hands it the network manager.
            control.PreferredMAC=server.PreferredNetworkAdapterMAC;
            control.PreferredIP=server.PreferredNetworkAdapterIP;
            control.Adapter=server.CurNetworkAdapter;
            control.init(m_outputManager.NetworkManager);
        }

        private void onAdaptersChanged(System.Collections.Generic.List<NetworkAdapter>adapters)
        {
            // Marshalled to the UI thread; any exception while updating the NIC list is discarded.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { ViewModel?.setAvailableNics(adapters); } catch { }
            }));
        }

        private void onNicSelectionChanged()
        {
            try
            {
                // Restarts the output server on the full adapter list, then refreshes discovery; a
                // failure is logged as a warning and not rethrown.
                m_outputManager?.ACNOutputServer?.start(m_outputManager.NetworkManager.NetworkAdapters);
                m_outputManager?.refreshDiscovery();
            }
            catch(Exception ex)
            {
                ELM.Model.Diagnostics.Log.Warn("ACN NIC reconfigure failed: "+ex.GetType().Name+": "+ex.Message);
            }
        }
    }
}
