/*
 * Separate output window that draws a stage view model at the stage's aspect ratio and refreshes
 * it about 25 times per second while visible. The title follows the stage name through
 * NameChanged, which is detached on closing. Double-clicking toggles maximised state, and a
 * maximised window hides its title bar and buttons.
 */
#region

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using TalmeZa.Model;
using TalmeZa.ViewModel.Stage;
using MahApps.Metro.Controls;

#endregion

namespace TalmeZa.View.Live
{
    public partial class BigLivePreviewWindow : MetroWindow
    {
        private readonly DispatcherTimer m_refreshTimer;

        private readonly StageViewModel m_viewModel;

        public BigLivePreviewWindow (StageViewModel viewModel)
        {
            InitializeComponent();

            Owner = Application.Current.MainWindow;

            m_viewModel = viewModel;

            m_viewModel.Model.NameChanged += Model_NameChanged;
            // Called once directly so the title is set before the first rename event arrives.
            Model_NameChanged(m_viewModel.Model);
            DataContext = viewModel;

            // 1000/25 gives a 40 ms interval, about 25 refreshes per second; the timer starts only
            // once the window becomes visible.
            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Render);
            m_refreshTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000/25);
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            IsVisibleChanged += BigLivePreviewWindow_IsVisibleChanged;
        }

        public StageViewModel ViewModel
        {
            get { return m_viewModel; }
        }

        protected override void OnClosing (CancelEventArgs e)
        {
            // Detaching here stops the stage model from holding a reference to the closed window
            // through its event.
            m_viewModel.Model.NameChanged -= Model_NameChanged;

            base.OnClosing(e);
        }

        private void Model_NameChanged (Stage stage)
        {
            Title = stage.Name + " Video Output";
        }

        protected override void OnPreviewMouseDoubleClick (System.Windows.Input.MouseButtonEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            e.Handled = true;
        }


        protected override void OnRenderSizeChanged (SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            var newSize = sizeInfo.NewSize;

            // Fits the stage aspect ratio inside the window by trying full width first, then
            // falling back to full height. For a 1920x1080 stage in a 1000x400 area, full width
            // gives a height of 562.5, which is too tall, so the height becomes 400 and the width
            // about 711.1.
            double aspectRatio = (double) m_viewModel.Width/(double) m_viewModel.Height;
            double targetWidth = newSize.Width;
            double targetHeight = targetWidth/aspectRatio;

            if (targetHeight > newSize.Height)
            {
                targetHeight = newSize.Height;
                targetWidth = targetHeight*aspectRatio;
            }

            canvas.Width = targetWidth;
            canvas.Height = targetHeight;

            media1.Width = targetWidth;
            media1.Height = targetHeight;
            media2.Width = targetWidth;
            media2.Height = targetHeight;

            // Re-evaluated here because maximising or restoring changes the render size; when
            // maximised, the title bar and the minimise, maximise and close buttons are all
            // hidden.
            ShowMinButton = ShowCloseButton = WindowState != WindowState.Maximized;
            ShowMaxRestoreButton = ShowCloseButton;
            ShowTitleBar = ShowCloseButton;
        }

        private void BigLivePreviewWindow_IsVisibleChanged (object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick (object sender, EventArgs e)
        {
            m_viewModel.refresh();
        }
    }
}
