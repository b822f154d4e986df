/*
 * Dialog that checks for an application update, or presents one already known, and lets the user
 * download and apply it or put it off. show() starts an asynchronous check and opens the window
 * modally, while showWhenUpdateIsAvailable() skips the check and shows the offer at once. A check
 * result is posted to the UI thread and applied only once, guarded by m_ended, which also stops
 * the window from closing while a check is still running. On closing, the auto-check preference is
 * written back to the view, and an offered version the user did not accept is exposed as
 * DeferredVersion when that version is known.
 */
using System;
using System.Windows;

using Forms = System.Windows.Forms;

using ELM.Model;
using ELM.Model.Update;

namespace ELM.View
{
    public partial class CheckForUpdateWindow : Window
    {
        private VelopackUpdateClient m_updater;
        /// <summary>The version the last check offered; null while none is known.</summary>
        private string? m_availableVersion;
        /// <summary>
        /// Stays No unless a button changes it, and both show methods return it once the modal loop
        /// ends.
        /// </summary>
        private Forms.DialogResult m_result = Forms.DialogResult.No;
        private bool m_updateAvailable;
        /// <summary>
        /// Set once a result is shown or the user cancels, and read by OnClosing to block closing
        /// while a check is still running.
        /// </summary>
        private volatile bool m_ended;
        private Forms.Timer m_autoCloseTimer = new Forms.Timer();
        private IMainView m_view;

        public CheckForUpdateWindow(VelopackUpdateClient updater, IMainView view)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;
            m_updater = updater;
            m_view = view;
            autoCheckForUpdateBox.IsChecked = view.AutoCheckForUpdate;
            updateBtn.Click += updateBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
            historyLink.Click += historyLink_Click;
            // The update button stays hidden until onCheckForUpdateResult reports an available
            // update.
            updateBtn.Visibility = Visibility.Hidden;
            m_autoCloseTimer.Interval = 15000;
            m_autoCloseTimer.Tick += m_autoCloseTimer_Tick;
        }

        private void historyLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WhatsNewHistoryWindow.Show(m_view, this);
            }
            catch (System.Exception ex)
            {
                Model.Diagnostics.Log.Error("Error showing version history.", ex);
            }
        }

        public Forms.DialogResult show()
        {
            // The check is started without awaiting, so the dialog opens at once with its progress
            // bar showing while the result is pending.
            checkForUpdate();
            ShowDialog();
            return m_result;
        }

        public Forms.DialogResult showWhenUpdateIsAvailable()
        {
            // Shows the offer without any check; m_availableVersion stays null, so this path never
            // sets DeferredVersion.
            onCheckForUpdateResult(true, null);
            ShowDialog();
            return m_result;
        }

        /// <summary>
        /// The version the user put off with "Remind me later"; the window's creator keeps it.
        /// </summary>
        public string? DeferredVersion { get; private set; }

        private async void checkForUpdate()
        {
            try
            {
                // A null result means there is no update, and any exception is reported as a
                // failed check.
                m_availableVersion = await m_updater.CheckForUpdateAsync();
                m_updater_CheckForUpdateResult(m_availableVersion != null, null);
            }
            catch (Exception ex)
            {
                m_updater_CheckForUpdateResult(false, ex);
            }
        }

        private void m_updater_CheckForUpdateResult(bool isUpdateAvailable, Exception? error)
        {
            // BeginInvoke queues the result on the window's dispatcher instead of running it
            // inline.
            Dispatcher.BeginInvoke((Forms.MethodInvoker)delegate
            {
                onCheckForUpdateResult(isUpdateAvailable, error);
            });
        }

        private void m_autoCloseTimer_Tick(object? sender, EventArgs e)
        {
            m_autoCloseTimer.Stop();
            Close();
        }

        private void onCheckForUpdateResult(bool isUpdateAvailable, Exception? error)
        {
            // Only the first result counts, so a cancel that has already set m_ended suppresses a
            // check result that arrives later.
            if (m_ended) return;
            m_ended = true;
            progressBar.Visibility = Visibility.Hidden;
            if (error == null)
            {
                if (isUpdateAvailable)
                {
                    m_updateAvailable = true;
                    textBox.Content = Localizer.T("UpdateWindow.NewUpdateAvailable", "A new update is available for this app. Would you like to update?");
                    historyBox.Visibility = Visibility.Visible;
                    updateBtn.Visibility = Visibility.Visible;

                    cancelBtn.Content = Localizer.T("UpdateWindow.Remind2Days", "Remind me in 2 days or later");
                }
                else
                {
                    textBox.Content = Localizer.T("UpdateWindow.NoUpdateAvailable", "There is no update right now.");
                    cancelBtn.Content = Localizer.T("Generic.OK", "OK");
                    // After a "no update" message, the timer closes the window once its 15-second
                    // interval has passed.
                    m_autoCloseTimer.Start();
                }
            }
            else
            {
                textBox.Content = Localizer.T("UpdateWindow.CheckFailed", "Failed to check update");
                m_view.EventHandler.onError(
                    Localizer.errorTitle("UpdateWindow.CheckFailed", "Failed to check update"),
                    error);
                cancelBtn.Content = Localizer.T("Generic.OK", "OK");
                m_autoCloseTimer.Start();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The checkbox state is saved on every close, whichever button or timer ended the
            // dialog.
            m_view.AutoCheckForUpdate = autoCheckForUpdateBox.IsChecked!.Value;

            // A version is deferred only when an update was offered, the user did not choose to
            // update, and the version string is known.
            if (m_updateAvailable && m_result != Forms.DialogResult.OK
                && !string.IsNullOrEmpty(m_availableVersion))
            {
                DeferredVersion = m_availableVersion;
            }
            // Closing is cancelled while no result has been shown yet, e.g. from the title bar
            // during a check; cancelBtn_Click sets m_ended first, so it can always close.
            e.Cancel = !m_ended;
            base.OnClosing(e);
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            m_ended = true;
            m_result = Forms.DialogResult.Cancel;
            Close();
        }

        private async void updateBtn_Click(object sender, RoutedEventArgs e)
        {
            // m_result is set to OK before the download starts, so OnClosing records no deferral
            // even if the download fails.
            m_result = Forms.DialogResult.OK;
            updateBtn.IsEnabled = false;
            progressBar.IsIndeterminate = false;
            progressBar.Visibility = Visibility.Visible;
            try
            {
                // The staged package is applied by a restart; a download that stages nothing just closes.
                if (await m_updater.DownloadAsync(p => Dispatcher.BeginInvoke((Action)(() => progressBar.Value = p))))
                    m_updater.ApplyAndRestart();
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("UpdateWindow.DownloadFailed", "Failed to download update"), ex);
            }
            // Closing is allowed here because m_ended was already set when the offer was shown.
            Close();
        }
    }
}
