/*
 * Shows a modal dialog that checks for an application update and reports the outcome. show()
 * subscribes to the updater's CheckForUpdateResult event, starts the asynchronous check and blocks
 * in ShowDialog. The result is marshalled back to the UI thread and applied once by
 * onCheckForUpdateResult, which also starts the auto-close timer. showWhenUpdateIsAvailable skips
 * the check and shows the "update available" state directly. The dialog returns OK for the update
 * button, Cancel for the cancel button, and No for any other close.
 */
using TalmeZa.Model;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View
{
    /// <summary>
    /// Interaction logic for CheckForUpdateWindow.xaml
    /// </summary>
    public partial class CheckForUpdateWindow : Window
    {
        private AppUpdater m_updater;
        /// <summary>
        /// Set once a result has been displayed or the user cancels; it blocks a second result from
        /// being applied and lets OnClosing allow the window to close.
        /// </summary>
        private volatile bool m_ended = false;
        /// <summary>
        /// Stays No when the window closes without either button, for example through the
        /// auto-close timer or the title bar.
        /// </summary>
        private System.Windows.Forms.DialogResult m_result = System.Windows.Forms.DialogResult.No;
        private IMainView m_view;
        /// <summary>
        /// Interval is set to 15000 ms in the constructor, and the timer is started only after a
        /// result is displayed.
        /// </summary>
        private System.Windows.Forms.Timer m_autoCloseTimer = new System.Windows.Forms.Timer();
      
        public CheckForUpdateWindow(AppUpdater updater, IMainView view )
        {
            InitializeComponent();

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            Owner = System.Windows.Application.Current.MainWindow;

            m_updater = updater;
            m_view = view;

            autoCheckForUpdateBox.IsChecked = view.AutoCheckForUpdate;
            updateBtn.Click += updateBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
            historyLink.Click += historyLink_Click;
            // The update button stays hidden until a result reports that an update is available.
            updateBtn.Visibility = Visibility.Hidden;
           
            m_autoCloseTimer.Interval = 15000;
            m_autoCloseTimer.Tick += m_autoCloseTimer_Tick;
        }

        private void historyLink_Click(object sender, RoutedEventArgs e)
        {
            m_view.openWebLink("http://www.product-site.example/elm-history.html");
        }

        /// <summary>
        /// Subscribes before starting the check so an early result is not missed; m_result is read
        /// only after ShowDialog returns.
        /// </summary>
        public System.Windows.Forms.DialogResult show()
        {
            m_updater.CheckForUpdateResult += m_updater_CheckForUpdateResult;
            m_updater.checkForUpdateAsync();
            ShowDialog();
            return m_result;
        }

        /// <summary>
        /// Used when the caller already knows an update exists, so the updater is not contacted.
        /// </summary>
        public System.Windows.Forms.DialogResult showWhenUpdateIsAvailable()
        {
            onCheckForUpdateResult(true, null);
            ShowDialog();
            return m_result;
        }

        /// <summary>
        /// The event may be raised off the UI thread, so the display update is queued on the
        /// dispatcher. Unsubscribing first keeps later checks on the same updater from reaching
        /// this window.
        /// </summary>
        private void m_updater_CheckForUpdateResult(bool isUpdateAvailable, Exception error)
        {
            m_updater.CheckForUpdateResult -= m_updater_CheckForUpdateResult;
            Dispatcher.BeginInvoke(new System.Windows.Forms.MethodInvoker(() => onCheckForUpdateResult(isUpdateAvailable, error)));
        }

        private void m_autoCloseTimer_Tick(object sender, EventArgs e)
        {
            m_autoCloseTimer.Stop();
            this.Close();
        }

        private void onCheckForUpdateResult(bool isUpdateAvailable, Exception error)
        {
            // If the user already cancelled during the check, the late result is ignored.
            if (m_ended)
                return;

            m_autoCloseTimer.Start();

            m_ended = true;
            progressBar.Visibility = Visibility.Hidden;

            // An error takes priority over isUpdateAvailable.
            if (error != null)
            {
                textBox.Content = "Unable to check for update.";
                m_view.EventHandler.onError("Error checking for update", error);
                cancelBtn.Content = "Close";
            }
            else if (isUpdateAvailable)
            {
                textBox.Content = "An update is available. Install now?";
                historyBox.Visibility = Visibility.Visible;
                updateBtn.Visibility = Visibility.Visible;
                cancelBtn.Content = "Later";
            }
            else
            {
                textBox.Content = "The application is up-to-date.";
                cancelBtn.Content = "Close";
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The checkbox value is saved on every close attempt, including refused ones.
            m_view.AutoCheckForUpdate = autoCheckForUpdateBox.IsChecked.Value;

            // While a check is still running and no result has been shown, closing from the title
            // bar is refused.
            e.Cancel = !m_ended;
            base.OnClosing(e);
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting m_ended first lets OnClosing accept the close even while the check is still
            // running.
            m_ended = true;
            m_result = System.Windows.Forms.DialogResult.Cancel;
            
            Close();
        }

        private void updateBtn_Click(object sender, RoutedEventArgs e)
        {
            // m_ended is not set here because this button only becomes visible after a result has
            // already set it.
            m_result = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
