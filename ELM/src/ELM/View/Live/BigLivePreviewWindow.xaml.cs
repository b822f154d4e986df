/*
 * A borderless window that shows a stage either as the pixel monitor or as the live preview,
 * picked by the Tag of the item selected in previewTypeToBox. updateView swaps the hosted control,
 * and updateTimers starts the matching driver. The preview uses a DispatcherTimer that calls the
 * view model's refresh. The monitor uses CompositionTarget.Rendering, which calls evaluate and
 * shows the FPS. The window also offers drag moving, maximize, always-on-top and moving to another
 * screen. It cleans up its subscriptions when closed and closes itself with the main window when
 * it is topmost.
 */
using ELM.Model;
using ELM.ViewModel;
using ELM.ViewModel.Stage;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace ELM.View.Live
{
    /// <summary>
    /// Interaction logic for BigLivePreviewWindow.xaml
    /// </summary>
    public partial class BigLivePreviewWindow
    {
        TimeSpan m_lastRenderingTime = TimeSpan.Zero;
        DispatcherTimer m_refreshTimer;
        StageViewModel m_viewModel;
        BigLivePreviewControl? m_previewControl;
        BigLiveMonitorControl? m_monitorControl;

        public BigLivePreviewWindow(StageViewModel viewModel, string view)
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            m_viewModel = viewModel;
            m_viewModel.Model.NameChanged += Model_NameChanged;
            Model_NameChanged(m_viewModel.Model);
            DataContext = viewModel;

            updateFullscreenText();

            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            Activated += BigLivePreviewWindow_Activated;
            Deactivated += BigLivePreviewWindow_Deactivated;

            IsVisibleChanged += BigLivePreviewWindow_IsVisibleChanged;

            configPanel.DataContext = this;
            // These handlers are attached before ViewTag is set, so choosing the initial item
            // raises SelectionChanged and builds the first hosted control through updateView.
            sentToBox.SelectionChanged += SentToBox_SelectionChanged;
            topMostBtn.Click += TopMostBtn_Click;
            previewTypeToBox.SelectionChanged += PreviewTypeToBox_SelectionChanged;
            ViewTag = view;

            BorderThickness = new Thickness(0);
            ShowMinButton = ShowCloseButton = ShowMaxRestoreButton = ShowTitleBar = false;
            MouseLeftButtonDown += BigLivePreviewWindow_MouseLeftButtonDown;
            maximizeBtn.Click += MaximizeBtn_Click;
            closeBtn.Click += CloseBtn_Click;
            Closed += MonitorWindow_Closed;
            StateChanged += BigLivePreviewWindow_StateChanged;

            // An owned window closes with its owner, but setTopMost clears Owner, so this handler
            // closes the window itself in that case.
            Application.Current.MainWindow.Closing += MainWindow_Closing;
        }

        public void SetIsVisibleTemporarily(bool visible)
        {
            if (visible)
            {
                if (Visibility != Visibility.Visible)
                {
                    Visibility = Visibility.Visible;
                }
            }
            else
            {
                if (Visibility == Visibility.Visible)
                {
                    Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// WPF can raise Rendering more than once for the same frame. Calls whose RenderingTime
        /// matches the last one are ignored, so evaluate runs and counts once per frame.
        /// </summary>
        private void CompositionTarget_Rendering(object? sender, EventArgs a)
        {
            var e = (RenderingEventArgs)a;
            if (e.RenderingTime == m_lastRenderingTime)
                return;
            m_lastRenderingTime = e.RenderingTime;

            bool fpsUpdated = false;
            m_monitorControl?.evaluate(out fpsUpdated);
            if (fpsUpdated)
            {
                fpsBox.Text = Math.Round(m_monitorControl!.FPS).ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// An unknown tag keeps the current selection, or selects the first item if nothing is
        /// selected yet.
        /// </summary>
        public string ViewTag
        {
            get => getSelectedViewTag();
            set
            {
                var newValue = previewTypeToBox.Items.Cast<ComboBoxItem>().FirstOrDefault(a => (a.Tag as string) == value);
                if (newValue != null)
                    previewTypeToBox.SelectedItem = newValue;
                else if (previewTypeToBox.SelectedIndex == -1)
                    previewTypeToBox.SelectedIndex = 0;
            }
        }

        void PreviewTypeToBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            updateView(getSelectedViewTag());
        }

        string getSelectedViewTag()
        {
            // Assumes an item is selected and that it is a ComboBoxItem with a string Tag.
            return (((previewTypeToBox.SelectedItem as ComboBoxItem)!).Tag as string)!;
        }

        /// <summary>
        /// Any tag other than "Monitor" builds the preview control. The old control is disposed
        /// first so it detaches from the view model and merger events before its replacement
        /// subscribes.
        /// </summary>
        void updateView(string tag)
        {
            m_monitorControl?.Dispose();
            m_monitorControl = null;
            m_previewControl?.Dispose();
            m_previewControl = null;

            UserControl c;
            if (tag == "Monitor")
            {
                m_monitorControl = new BigLiveMonitorControl(m_viewModel);
                c = m_monitorControl;
            }
            else
            {
                m_previewControl = new BigLivePreviewControl(m_viewModel);
                c = m_previewControl;
            }

            container.Child = c;
            updateTimers();
        }

        void BigLivePreviewWindow_StateChanged(object? sender, EventArgs e)
        {
            updateFullscreenText();
            updateRefreshTimerInterval();
        }

        void updateRefreshTimerInterval()
        {
            // Maximized ticks every 16 ms, about 62 per second; otherwise every 40 ms, 25 per
            // second.
            var durationMS = WindowState == WindowState.Maximized ? 16 : 40;
            m_refreshTimer.Interval = TimeSpan.FromMilliseconds(durationMS);
        }

        void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (!e.Cancel)
            {
                if (Topmost)
                    Close();
            }
        }

        void MonitorWindow_Closed(object? sender, EventArgs e)
        {
            m_previewControl?.Dispose();
            m_monitorControl?.Dispose();
            Application.Current.MainWindow.Closing -= MainWindow_Closing;
        }

        void MaximizeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState != WindowState.Maximized)
                WindowState = WindowState.Maximized;
            else
                WindowState = WindowState.Normal;
        }

        void updateFullscreenText()
        {
            maximizeBtn.Content = WindowState != WindowState.Maximized ? Localizer.T("MonitorNew_Maximize") : Localizer.T("MonitorNew_Unmaximize");
        }

        void BigLivePreviewWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                return;
            }
            // The title bar is hidden, so the window is dragged by its body; DragMove is not used
            // while maximized.
            DragMove();
        }

        void TopMostBtn_Click(object sender, RoutedEventArgs e)
        {
            setTopMost(topMostBtn.IsChecked!.Value);
        }

        public void setTopMost(bool topMost)
        {
            topMostBtn.IsChecked = topMost;
            // A topmost window is unowned so it is not tied to the main window; turning it off
            // makes the main window the owner again.
            Owner = topMost ? null : Application.Current.MainWindow;
            Topmost = topMost;
        }

        void BigLivePreviewWindow_Deactivated(object? sender, EventArgs e)
        {
            configPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The list is rebuilt on each activation so it matches the screens connected now. Index 0
        /// is a placeholder, and screen n of Screen.AllScreens is item n + 1, labelled with its
        /// number from 1 and its size.
        /// </summary>
        void BigLivePreviewWindow_Activated(object? sender, EventArgs e)
        {
            configPanel.Visibility = Visibility.Visible;
            sentToBox.Items.Clear();
            sentToBox.Items.Add(Localizer.T("MonitorNew_SendTo_NoSecondScreen"));
            int i = 1;
            foreach (var h in System.Windows.Forms.Screen.AllScreens)
            {
                string s = string.Format(System.Globalization.CultureInfo.CurrentCulture, Localizer.T("MonitorNew_SendTo_Monitor"), i, h.Bounds.Width, h.Bounds.Height);
                sentToBox.Items.Add(s);
                i++;
            }
            sentToBox.SelectedIndex = 0;
        }

        void SentToBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Subtracting one maps list items to screens, so the placeholder and an empty
            // selection give an index outside the range and are ignored.
            var idx = sentToBox.SelectedIndex - 1;
            System.Windows.Forms.Screen[] allScreens = System.Windows.Forms.Screen.AllScreens;
            if (idx < 0 || idx >= allScreens.Length)
                return;
            var targetScreen = allScreens[idx];

            if (WindowState == WindowState.Maximized)
            {
                // A maximized window is restored first so moving Left and Top takes effect before
                // it is maximized again on the target screen.
                WindowState = WindowState.Normal;
            }

            // Get location of target screen in DPI-Independent units
            var point = new Point(targetScreen.Bounds.Left, targetScreen.Bounds.Top);
            // Screen bounds are in device pixels, while Left and Top are in device-independent
            // units, so the corner is converted with the window's current DPI transform.
            var dpiTransform = PresentationSource.FromVisual(this)!.CompositionTarget!.TransformFromDevice;
            var dpiindependantPoint = dpiTransform.Transform(point);

            // Move the Window to the target screen
            this.Left = dpiindependantPoint.X;
            this.Top = dpiindependantPoint.Y;

            // Maximize the Window on the target screen
            WindowState = WindowState.Maximized;
            // Going back to the placeholder raises SelectionChanged again with index -1, which
            // returns at once.
            sentToBox.SelectedIndex = 0;
        }

        public StageViewModel ViewModel { get { return m_viewModel; } }

        protected override void OnClosing(CancelEventArgs e)
        {
            m_viewModel.Model.NameChanged -= Model_NameChanged;
            // If this window had focus, focus is handed back to the main window so closing does
            // not leave it with another application.
            if (IsActive)
                Application.Current.MainWindow.Focus();
            base.OnClosing(e);
        }

        void Model_NameChanged(Model.Stage stage)
        {
            Title = stage.Name + " " + Localizer.T("Monitor_SimpleTitleAdd", "");
        }

        void BigLivePreviewWindow_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            updateTimers();
        }

        /// <summary>
        /// Both drivers are stopped first, so switching views or hiding the window never leaves a
        /// stale one running. Only the driver for the hosted control is started, and only while the
        /// window is visible; the FPS display is shown only for the monitor.
        /// </summary>
        void updateTimers()
        {
            m_refreshTimer.Stop();
            CompositionTarget.Rendering -= CompositionTarget_Rendering;
            fpsContainer.Visibility = Visibility.Collapsed;
            if (IsVisible)
            {
                if (m_previewControl is not null)
                {
                    updateRefreshTimerInterval();
                    m_refreshTimer.Start();
                }
                if (m_monitorControl is not null)
                {
                    CompositionTarget.Rendering += CompositionTarget_Rendering;
                    fpsContainer.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// The timer only runs while a preview control is hosted, and the check guards a tick that
        /// arrives after the view has been switched.
        /// </summary>
        void m_refreshTimer_Tick(object? sender, EventArgs e)
        {
            if (m_previewControl is not null)
                m_viewModel.refresh();
        }

        void Save_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            m_viewModel.MainView.save();
        }
    }
}
