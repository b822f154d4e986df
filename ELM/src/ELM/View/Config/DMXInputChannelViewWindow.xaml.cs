/*
 * Shows live DMX input levels for one universe at a time in a tool window whose position is
 * remembered across instances. The universe box holds absolute universe numbers, and its range
 * tracks the remote-control view model's first universe and the input manager's universe count. A
 * render-priority timer copies every channel of the selected universe from the manager's DMX
 * buffer into per-channel view models bound to the channel grid. The timer runs only while the
 * window is visible and not minimized. The subscription to the remote view model is removed when
 * the window closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;


using static ELM.View.ViewConstants;
using ELM.Model.Input;
using ELM.ViewModel.Config;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ELM.View.Config {

    public partial class DMXInputChannelViewWindow : MahApps.Metro.Controls.MetroWindow {
        /// <summary>
        /// Static, so every instance of this window shares one saved position and a reopened window
        /// comes back where the last one was closed.
        /// </summary>
        private static WindowPosition m_position = new WindowPosition();

        private class UniverseChannelViewModel : ObservableObject {

            public UniverseChannelViewModel(string name) {
                Name = name;
            }

            public string Name { get; private set; }

            private byte m_value = 0;

            public byte Value {
                get => m_value;

                set {
                    // Notifies only on a real change, so each 250 ms refresh redraws just the
                    // channels whose level moved.
                    if (m_value == value) return;
                    m_value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        private class UniverseChannelsViewModel : ObservableObject {

            public UniverseChannelsViewModel() {
                Channels = new UniverseChannelViewModel[Model.Constants.NB_CHANNELS_PER_UNIVERSE];

                for (int c = 0; c < Channels.Length; c++) {
                    // Channel labels are 1-based DMX addresses, while the array index stays
                    // 0-based.
                    Channels[c] = new UniverseChannelViewModel(formatDMXAddress(c + 1));
                }
            }

            public UniverseChannelViewModel[] Channels { get; private set; }
        }

        private UniverseChannelsViewModel m_channelsViewModel = new UniverseChannelsViewModel();
        private ToolWindowHelper m_toolWindow;

        private InputManager m_manager;
        private RemoteControlConfigViewModel m_remoteViewModel;
        private DispatcherTimer m_refreshTimer;

        public DMXInputChannelViewWindow(InputManager manager, RemoteControlConfigViewModel remoteViewModel, IMainView mainView) {
            InitializeComponent();
            Owner = System.Windows.Application.Current.MainWindow;

            m_toolWindow = new ToolWindowHelper(mainView, this);
            m_position.restore(this);

            m_manager = manager;
            m_remoteViewModel = remoteViewModel;

            m_remoteViewModel.PropertyChanged += M_remoteViewModel_PropertyChanged;

            IsVisibleChanged += Window_IsVisibleChanged;
            StateChanged += Window_StateChanged;
            Closing += Window_Closing;

            channelsControl.ItemsSource = m_channelsViewModel.Channels;

            updateUniverseInfo();
            universeBox.setFocus();

            universeBox.ValueChanged += UniverseBox_ValueChanged;

            // Not started here; updateActivateState starts it once the window becomes visible.
            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
            m_refreshTimer.Tick += m_refreshTimer_Tick;
        }

        private void M_remoteViewModel_PropertyChanged(object sender, PropertyChangedEventArgs a) {

            switch (a.PropertyName) {

                case "NbUniversesValue":
                case "Universe":
                case "UniverseHexDisplay":
                case "SelectedNif":
                case "NbSupportedUniverses":
                case "NbUniversesPerSubnet":

                    updateUniverseInfo();
                    break;
            }
        }

        private void updateUniverseInfo() {
            // Keeps the selection's offset from the first universe across range changes. Example:
            // min 0 and value 2, then Universe becomes 10: min 10, max 10 + count - 1, value 12.
            decimal oldVal = universeBox.Value;
            // A negative minimum counts as 0, so an unset range doesn't skew the offset.
            decimal oldMinimum = universeBox.MinValue >= 0 ? universeBox.MinValue : 0;

            universeBox.MinValue = m_remoteViewModel.Universe;
            universeBox.MaxValue = (universeBox.MinValue + m_manager.NbInputUniverses) - 1;
            universeBox.HexDisplay = m_remoteViewModel.UniverseHexDisplay;

            universeBox.Value = universeBox.MinValue - oldMinimum + oldVal;
        }

        private void UniverseBox_ValueChanged(NumericEntryControl control) {
            // Refreshes right away so a new universe doesn't show stale levels for up to 250 ms.
            m_refreshTimer_Tick(this, null);
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a) {
            updateActivateState();
        }

        private void Window_StateChanged(object sender, System.EventArgs a) {
            updateActivateState();
        }

        private void Window_Closing(object sender, CancelEventArgs a) {

            // If another handler cancelled the close, the window stays open with its subscription
            // and position untouched.
            if (a.Cancel) return;

            m_toolWindow.Dispose();
            m_position.save(this);

            // Stops the remote view model from calling into the closed window.
            m_remoteViewModel.PropertyChanged -= M_remoteViewModel_PropertyChanged;

            if (IsActive) {
                System.Windows.Application.Current.MainWindow.Focus();
            }
        }

        private void updateActivateState() {
            if (IsVisible && WindowState != WindowState.Minimized) {
                m_refreshTimer.Start();
            } else {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, System.EventArgs a) {
            // An offset from the first configured universe, not an absolute number. It is what
            // peekValue takes.
            var firstUniverse = (int)universeBox.Value - m_remoteViewModel.Universe;

            // Skips the read when the box points past the available input universes, for instance
            // after the count shrank.
            if (firstUniverse < m_manager.NbInputUniverses) {

                var frame = m_manager.DMXUniverseBuffer;

                var channels = m_channelsViewModel.Channels;

                for (int c = 0; c < channels.Length; c++) {
                    channels[c].Value = frame.peekValue(firstUniverse, c);
                }
            }
        }
    }
}
