/*
 * Code-behind for the live panel that forwards button clicks and slider double-clicks to the
 * LiveViewModel held in DataContext. A 60 ms render-priority timer calls the view model's refresh
 * only while the control is visible and the main window is not minimised. Both conditions are
 * re-checked whenever either of them changes. The sliders' height is also derived from the
 * control's rendered height each time the size or the data context changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalmeZa.Model.Media;
using TalmeZa.ViewModel.Live;
using System.Windows.Threading;
using System.Windows.Input;
using MahApps.Metro.Controls;


namespace TalmeZa.View.Live
{
    /// <summary>
    /// Interaction logic for LiveControl.xaml
    /// </summary>
    public partial class LiveControl : UserControl
    {
        private DispatcherTimer m_refreshTimer;

        public LiveControl()
        {
            InitializeComponent();
            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Interval = new TimeSpan(0, 0, 0, 0, 60);
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            crossfadeBtn.Click += crossfadeBtn_Click;
            openBigPreviewBtn.Click += openBigPreviewBtn_Click;
            IsVisibleChanged += LiveControl_IsVisibleChanged;

            SizeChanged += LiveControl_SizeChanged;
            DataContextChanged += LiveControl_DataContextChanged;

            // Listening to the main window lets minimising pause refreshing even though the
            // control's own visibility does not change.
            Application.Current.MainWindow.StateChanged += MainWindow_StateChanged;
        }

        private void LiveControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            updateSlidersHeight();
        }

        private void LiveControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            updateSlidersHeight();
        }

        void updateSlidersHeight()
        {
            // Skipped until there is a view model to write to and layout has given the control a
            // real height.
            if (ViewModel == null || RenderSize.Height == 0)
            {
                return;
            }

            // Height beyond 561 pixels goes to the sliders, clamped to the range 50 to 120: a
            // height of 650 gives 89, 600 gives 50, and 700 gives 120.
            ViewModel.SlidersHeight = Math.Min(120, Math.Max(50, RenderSize.Height - 561));
        }

        void openBigPreviewBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.OpenBigLivePreview();
        }

        void crossfadeBtn_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.executeCrossfade();
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            updateVisibility();
        }

        private void LiveControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            updateVisibility();
        }

        void updateVisibility()
        {
            if (IsVisible && Application.Current.MainWindow.WindowState != WindowState.Minimized)
            {
                m_refreshTimer.Start();
                // Refreshes at once rather than waiting 60 ms for the first tick after the control
                // is shown or the window is restored.
                m_refreshTimer_Tick(null, null);

            }
            else
            {
                m_refreshTimer.Stop();
            }

        }

        LiveViewModel ViewModel { get { return DataContext as LiveViewModel; } }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.refresh();
            }
        }

        private void changeMedia1Btn_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked element's Tag carries its media button view model, which is marked
            // selected before the live view model switches media 1 to its model.
            LiveViewModel.MediaButtonViewModel vm = (sender as FrameworkElement).Tag as LiveViewModel.MediaButtonViewModel;

            vm.IsSelected = true;
            ViewModel.selectMedia1(vm.Model);
        }

        private void changeMedia2Btn_Click(object sender, MouseButtonEventArgs e)
        {
            LiveViewModel.MediaButtonViewModel vm = (sender as FrameworkElement).Tag as LiveViewModel.MediaButtonViewModel;

            vm.IsSelected = true;
            ViewModel.selectMedia2(vm.Model);
        }

        /// <summary>
        /// Double-clicking a slider restores its neutral value: intensity 1, each colour filter
        /// 255, and speed 1.
        /// </summary>
        private void IntensitySlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewModel.Intensity = 1d;
        }

        private void RedSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewModel.RedFilter = 255;
        }

        private void GreenSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewModel.GreenFilter = 255;
        }

        private void BlueSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewModel.BlueFilter = 255;
        }

        private void SpeedSlider_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewModel.Stage.Model.Speed = 1d;
        }
    }
}
