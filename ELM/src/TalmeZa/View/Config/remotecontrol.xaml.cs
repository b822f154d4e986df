/*
 * Remote input page: shows fixed OSC and HTTP reference texts, a network selector bound to the
 * ArtNet server's adapter, and indicators of whether input is being received. init creates the
 * RemoteControlConfigViewModel as DataContext and wires the selector; until then the visibility
 * handler does nothing. While visible, a one-second WinForms timer copies the input manager's
 * IsReceiving into the indicators, and becoming visible first resyncs the selector and repopulates
 * the view model.
 */
using TalmeZa.ViewModel.Config;
using System;
using System.Windows.Controls;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Logique d'interaction pour RemoteControl.xaml
    /// </summary>
    public partial class RemoteControl : UserControl
    {
        private System.Windows.Forms.Timer m_refreshTimer;
        private Model.Input.InputManager m_manager;
        private IMainView m_mainView;
        private Model.NetworkAdapterManager m_networkManager;

        public RemoteControl()
        {
            InitializeComponent();

            m_refreshTimer = new System.Windows.Forms.Timer();
            m_refreshTimer.Tick += m_refreshTimer_Tick;
            m_refreshTimer.Interval = 1000;
            this.IsVisibleChanged += RemoteControl_IsVisibleChanged;

            // Display-only reference of the OSC address tree, value ranges and wildcard rules.
            oscSpecs.Text = 
@"/elm/stages/{stage name}/
  live/
    intensity           0..1
    rgb                 0..1, 0..1, 0..1        
    media               0..99
    speed               0..10
    transitonFx         0..43
    transitionDuration  0..9999 seconds
    mix/
      position          0..1                 
      A/
        media           0..99
        speed           0..10
      B/
        media           0..99
        speed           0..10
  
  scheduler/
    running             {0: no, 1: yes}     
    playlists/{playlist name}
      running           {0: no, 1: yes}     

Addresses and names are case-insensitive.

Media index 0 is an empty slot.

Use * (wildcard character) in the stage name to target multiple stages at once. For example, /elm/stages/*/XYZ targets all stages. /elm/stages/background*/XYZ targets all stages with a name starting with background.
";

            // Display-only reference of the HTTP endpoints and their parameters.
            httpSpecs.Text =
@"GET  /elm/stages -> list of stage names      

GET  /elm/stages/{stage name}/live -> state of a stage
POST /elm/stages/{stage name}/live 
  parameters: intensity 0..1, media 0..99, speed 0..10, 
              transitionFx {name}, transitionDuration 0..9999,
              red 0..255, green 0..255, blue 0..255

GET  /elm/stages/{stage name}/scheduler -> state of the scheduler
POST /elm/stages/{stage name}/scheduler
  parameters: running 0 (no) or 1 (yes)
              intensityRemotelyControlled 0 (no) or 1 (yes)
              RGBRemotelyControlled 0 (no) or 1 (yes)

GET  /elm/stages/{stage name}/scheduler/playlists -> list of playlist names
GET  /elm/stages/{stage name}/scheduler/playlists/{playlist name} -> state of a playlist
POST /elm/stages/{stage name}/scheduler/playlists/{playlist name}
  parameters: running 0 (no) or 1 (yes)

GET  /elm/media/slots -> list of filled media slot ids
GET  /elm/media/slots/{id} -> state of a media slot
GET  /elm/media/slots/{id}/thumbnail -> thumbnail (PNG)

Addresses and names are case-insensitive. 
Parameters can be provided in the query string or form data.
Media id 0 is an empty slot.

";
        }



        private void RemoteControl_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // ViewModel stays null until init has set DataContext.
            if(ViewModel == null)
            {
                return;
            }
            if(this.IsVisible)
            {
                // Resyncs the selector with the server's current adapter each time the page is
                // shown.
                networkControl.Adapter = m_manager.ArtnetServer.CurNetworkAdapter;
                ViewModel.populate();
                // One immediate refresh so the indicators are current before the first tick.
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();

            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            // receivingStatus gets the same IsReceiving value as both the OSC and HTTP indicators.
            oscReceivingStatus.IsActive = receivingStatus.IsActive = m_manager.IsReceiving;
            httpReceivingStatus.IsActive = receivingStatus.IsActive = m_manager.IsReceiving;
        }

        public void init(Model.Input.InputManager manager, Model.NetworkAdapterManager networkManager, IMainView mainView)
        {
            m_mainView = mainView;

            m_manager = manager;
            m_networkManager = networkManager;
            // Setting DataContext here makes ViewModel non-null and so enables the visibility
            // handler.
            DataContext = new RemoteControlConfigViewModel(manager, mainView.Console, mainView);

            // The selector is fully configured before AdapterChange is subscribed.
            initNetworkSelector(networkControl, manager.ArtnetServer);
            networkControl.AdapterChange += NetworkControl_AdapterChange;
        }

        private void NetworkControl_AdapterChange(Model.NetworkAdapter adapter)
        {
            // The adapter picked in the selector becomes the ArtNet server's current adapter.
            m_manager.ArtnetServer.CurNetworkAdapter = adapter;
        }

        private void initNetworkSelector(NetworkSelectorControl control, Model.Artnet.ArtnetServer server)
        {
            // Preferences are set before control.init, which picks an adapter from them
            // immediately; 6454 is only shown as the default-port label.
            control.BroadcastAddressVisible = false;
            control.AdapterLabelVisible = false;
            control.PreferredMAC = server.PreferredNetworkAdapterMAC;
            control.PreferredIP = server.PreferredNetworkAdapterIP;
            control.DefaultPort = 6454;
            control.Port = server.Port;
            control.Adapter = server.CurNetworkAdapter;
            control.init(m_networkManager);
        }

        private RemoteControlConfigViewModel ViewModel
        {
            get
            {
                return DataContext as RemoteControlConfigViewModel;
            }
        }

        private void staticContent_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Opens the static content folder in the file explorer; failures are reported, not
                // thrown.
                ViewConstants.showFileInExplorer(m_manager.HttpInputManager.StaticContentPath + "/");
            }
            catch(Exception ex)
            {
                m_mainView.EventHandler.onError("Error opening file explorer", ex);
            }
        }
    }
}
