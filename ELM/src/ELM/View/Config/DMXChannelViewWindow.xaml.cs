/*
 * Shows the live values of the 512 DMX channels of one universe in a tool window. The constructor
 * binds a fixed array of 512 channel view models to channelsControl and ties the universe box's
 * range to the first and last configured universes. It also sets up a 250 ms render-priority
 * timer, which runs only while the window is visible and not minimized. Each tick, and each change
 * of the universe box, copies the selected universe's buffer into the channel view models.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Output;
using static ELM.Model.StripFixture;
using ELM.ViewModel.Config;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ELM.View.Config
{
    public partial class DMXChannelViewWindow : MetroWindow
    {
        /// <summary>
        /// Static, so the saved window position is shared by every instance and is kept between
        /// closing and reopening the window.
        /// </summary>
        private static ViewConstants.WindowPosition m_position = new ViewConstants.WindowPosition();
        private ViewConstants.ToolWindowHelper m_toolWindow;
        private OutputManager m_manager;
        private UniverseChannelsViewModel m_channelsViewModel = new UniverseChannelsViewModel();
        private DispatcherTimer m_refreshTimer;
        /// <summary>
        /// Only the first and last entries are read. The first gives the offsets, universe type,
        /// hex display and change events, and the last gives the upper bound of the universe box.
        /// </summary>
        private List<UniversesConfigViewModel.UniverseConfigViewModel> m_universes;

        private class UniverseChannelViewModel : ObservableObject
        {
            private byte m_value;

            public UniverseChannelViewModel(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }
            public byte Value
            {
                get => m_value;
                set
                {
                    // Skipping equal values stops the 250 ms refresh from raising PropertyChanged
                    // for all 512 channels on every tick when little has changed.
                    if (m_value == value)
                    {
                        return;
                    }

                    m_value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        private class UniverseChannelsViewModel : ObservableObject
        {
            public UniverseChannelsViewModel()
            {
                // 512 is the channel count of a DMX universe. The names are 1-based addresses, so
                // element 0 is named from address 1.
                Channels = new UniverseChannelViewModel[512];
                for (int i = 0; i < Channels.Length; i++)
                {
                    Channels[i] = new UniverseChannelViewModel(ViewConstants.formatDMXAddress(i + 1));
                }
            }

            public DMXChannelViewWindow.UniverseChannelViewModel[] Channels { get; private set; }
        }

        public DMXChannelViewWindow(ELM.Model.Output.OutputManager manager, List<UniversesConfigViewModel.UniverseConfigViewModel> universes, IMainView mainView)
        {
            this.InitializeComponent();
            Owner = Application.Current.MainWindow;
            m_position.restore(this);
            m_toolWindow = new ViewConstants.ToolWindowHelper(mainView, this);
            m_universes = universes;
            m_manager = manager;
            this.IsVisibleChanged += Window_IsVisibleChanged;
            StateChanged += Window_StateChanged;
            Closing += Window_Closing;
            channelsControl.ItemsSource = m_channelsViewModel.Channels;
            // Listening to the first universe keeps the box range in step when its offsets or
            // display format change, and the handler is detached again in Window_Closing. The
            // direct call with null arguments sets the initial range.
            m_universes.First().PropertyChanged += FirstUniverse_PropertyChanged;
            FirstUniverse_PropertyChanged(null, null);
            universeBox.setFocus();
            // Attached only after the initial range has been set, so the values set during setup
            // do not trigger a refresh.
            universeBox.ValueChanged += UniverseBox_ValueChanged;
            // The timer is not started here. updateActivateState starts and stops it as visibility
            // and window state change.
            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Interval = TimeSpan.FromMilliseconds(250);
            m_refreshTimer.Tick += m_refreshTimer_Tick;
        }

        private void FirstUniverse_PropertyChanged(object sender, PropertyChangedEventArgs a)
        {
            var prev = universeBox.Value;
            // A null argument marks the initial call. In that case prevMin is 0 and the box is
            // placed at the new minimum plus its prior value.
            var prevMin = a == null ? 0 : universeBox.MinValue;
            // The offset turns a stored universe number into the number shown in the box.
            // m_refreshTimer_Tick subtracts the same two offsets to get back to an index.
            var offset = m_universes.First().UniverseOffset + m_universes.First().DisplayOffset;
            universeBox.MinValue = m_universes.First().Universe + offset;
            universeBox.MaxValue = m_universes.Last().Universe + offset;
            universeBox.HexDisplay = m_universes.First().DisplayHexadecimal;
            universeBox.Value = universeBox.MinValue;
            // Keeps the value at the same distance from the range start. For example, an old
            // minimum of 10 and value 12 with a new minimum of 20 gives 20 - 10 + 12 = 22.
            universeBox.Value = universeBox.MinValue - prevMin + prev;
        }

        private void UniverseBox_ValueChanged(NumericEntryControl control)
        {
            // Refreshes at once, so a universe change shows without waiting up to 250 ms for the
            // next tick.
            m_refreshTimer_Tick(this, null);
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            updateActivateState();
        }

        private void Window_StateChanged(object sender, EventArgs a)
        {
            updateActivateState();
        }

        private void Window_Closing(object sender, CancelEventArgs a)
        {
            // If another Closing handler has already cancelled, the window stays open and nothing
            // is torn down.
            if (a.Cancel)
            {
                return;
            }

            m_toolWindow.Dispose();
            m_position.save(this);
            m_universes.First().PropertyChanged -= FirstUniverse_PropertyChanged;

            // Focus goes back to the main window only if this window held it, so closing does not
            // take focus from another window.
            if (IsActive)
            {
                Application.Current.MainWindow.Focus();
            }
        }

        private void updateActivateState()
        {
            // A hidden or minimized window does no refresh work. It resumes as soon as it is shown
            // or restored.
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs a)
        {
            var universeType = m_universes.First().Model.UniverseType;

            // 0 based
            var universe = (int)universeBox.Value - m_universes.First().UniverseOffset - m_universes.First().DisplayOffset;
            // For example, box value 5 with UniverseOffset 1 and DisplayOffset 0 gives index 4. An
            // index past the end of this type's buffers returns early and leaves the previous
            // values on screen.
            if (universe >= m_manager.universeBuffersFor(universeType).Length)
            {
                return;
            }

            var ubuff = m_manager.universeBuffersFor(universeType)[universe];
            var channels = m_channelsViewModel.Channels;
            for (int i = 0; i < channels.Length; i++)
            {
                // DataOffset is where channel 1 sits in Buffer. With DataOffset 1, for example,
                // channel 1 reads Buffer[1] and channel 512 reads Buffer[512].
                channels[i].Value = ubuff.Buffer[i + ubuff.DataOffset];
            }
        }

        private void Universes_SelectionChanged(object sender, SelectionChangedEventArgs a)
        {
        }
    }
}
