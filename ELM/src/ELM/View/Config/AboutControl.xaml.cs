using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.IO.Compression;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Windows.Navigation;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for AboutControl.xaml
    /// </summary>
    public partial class AboutControl : UserControl
    {
        /// <summary>
        /// The open/close state of the developer server window.
        /// </summary>
        private ServerWindow m_devServerWindow = null;

        /// <summary>
        /// Fixed appliance panel width.
        /// </summary>
        private const double AppliancePanelWidth  = 800.0;

        // Fixed appliance panel height.
        private const double AppliancePanelHeight = 600.0;

        /// <summary>
        /// System info.
        /// </summary>
        private ELM.Model.SystemInfo m_info;

        /// <summary>
        /// The main view.
        /// </summary>
        private IMainView m_view;

        /// <summary>
        /// Creates the control and wires its buttons and the visibility hook.
        /// </summary>
        public AboutControl()
        {
            InitializeComponent();

            copyInfoBtn.Click += copyInfoBtn_Click;
            checkForUpdatesBtn.Click += checkForUpdatesBtn_Click;
            whatsNewBtn.Click += whatsNewBtn_Click;
            openLogFolderBtn.Click += openLogFolderBtn_Click;
            anonStatsBox.Click += anonStatsBox_Click;
            identifiedStatsBox.Click += identifiedStatsBox_Click;
            IsVisibleChanged += onIsVisibleChanged;
        }

        private void serverWindowBtn_Click(object sender, RoutedEventArgs e)
        {
            // Closing the server window only minimizes it, so a second click brings it back.
            if (m_devServerWindow != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_devServerWindow);
                return;
            }
            m_devServerWindow = new ServerWindow(m_view, m_view.Console.Player);
            m_devServerWindow.Show();
        }

        /// <summary>
        /// Initializes the control.
        /// </summary>
        /// <param name="info">System info.</param>
        /// <param name="view">The object implements the interface IMainView.</param>
        public void init(ELM.Model.SystemInfo info, IMainView view)
        {
            m_info = info;
            m_view = view;

            // application version
            string minorVersionStr;
            // A build with no branch shows the minor revision in the third place, otherwise the
            // build number; for version 2.5 build 117 on a branch the text reads "v2.5.117".
            if (String.IsNullOrEmpty(m_info.AppVersion.Branch))
            {
                minorVersionStr = m_info.AppVersion.MinorRevision.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                minorVersionStr = "" + m_info.AppVersion.Build;
            }

            string appVersion = Model.Constants.APP_NAME + " v" + m_info.AppVersion.MajorRevision.ToString(CultureInfo.InvariantCulture) + "." + m_info.AppVersion.MinorRevision.ToString(CultureInfo.InvariantCulture) + "." + minorVersionStr;

            if (ELM.Model.SystemInfo.Is64BitsApp)
            {
                appVersion += UI.message("application.64"); // 64 bit;
            }
            else
            {
                appVersion += UI.message("application.32"); // 32 bit;
            }

            versionBox.Content = appVersion;

            // Where this session's log lives. No log at all shows a notice instead of a
            // link.
            string logFile = ELM.Model.Diagnostics.Log.CurrentFile;
            bool hasLog = !string.IsNullOrEmpty(logFile);
            // The link stays in the layout but is disabled with no log, and the tooltip is cleared
            // so nothing points at a path that does not exist.
            logPathRun.Text = hasLog ? logFile : (string)this.FindResource("noLogFile");
            logPathText.ToolTip = hasLog ? logFile : null;
            logPathLink.IsEnabled = hasLog;

            syncPrivacyBoxes();
        }

        /// <summary>
        /// Re-reads the consent state each time the control becomes visible.
        /// </summary>
        private void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the hidden-to-visible change re-reads consent; hiding the control does nothing.
            if (e.NewValue is bool visible && visible)
            {
                syncPrivacyBoxes();
            }
        }

        /// <summary>
        /// Re-reads the usage-analytics consent into the two checkboxes.
        /// Re-runnable on every fresh open (it is the <see cref="UIElement.IsVisibleChanged"/> hook),
        /// so a consent change made elsewhere shows up.
        /// </summary>
        private void syncPrivacyBoxes()
        {
            try
            {
                // Each box is read in its own try block, so a failure reading one consent still
                // lets the other box update.
                bool required = ELM.Model.Diagnostics.Analytics.TelemetryConsent.RequiredByLicence;

                // A licensed install is always enrolled: the box reads checked and is
                // locked. Otherwise the stored choice drives the box.
                anonStatsBox.IsChecked = required
                    || ELM.Model.Diagnostics.Analytics.TelemetryConsent.AnonymousUsageEnabled;
                // Locking the box and showing the note go together with the forced check, so a
                // licensed install sees why it cannot turn stats off.
                anonStatsBox.IsEnabled = !required;
                anonStatsFreeNote.Visibility = required ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                // A control that cannot be read leaves its last good state; usage stats is
                // diagnostic plumbing and must never raise out of this UI path.
            }

            try
            {
                identifiedStatsBox.IsChecked = ELM.Model.Diagnostics.IdentifiedDiagnostics.IsConsentGranted;
            }
            catch
            {
            }
        }

        /// <summary>
        /// "Share anonymous usage stats" toggle. No confirmation is asked either way.
        /// </summary>
        private void anonStatsBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A licensed install keeps Anonymous ON regardless (the box is locked, so
                // this is a defensive guard against a click that slipped past IsEnabled).
                if (ELM.Model.Diagnostics.Analytics.TelemetryConsent.RequiredByLicence)
                {
                    // The click has already flipped the check state, so it is forced back on
                    // before returning without saving anything.
                    anonStatsBox.IsChecked = true;
                    return;
                }

                bool? enabled = anonStatsBox.IsChecked;
                // An indeterminate state is saved as off, since only true enables.
                ELM.Model.Diagnostics.Analytics.TelemetryConsent.SetAnonymousUsageEnabled(enabled == true);
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(I18N.ErrorTitle, I18N.UnableToChangeSetting), ex);
            }
        }

        // ----------------------------------------------------------------------
        // Code-identified diagnostics.
        // Off by default, and this checkbox is independent of the anonymous one.
        // ----------------------------------------------------------------------
        private async void identifiedStatsBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The state is read before awaiting the dialog, so the value saved below is the
                // one the user clicked, not whatever the box holds after.
                bool? enabled = identifiedStatsBox.IsChecked;

                if (enabled == true)
                {
                    // Enrolling asks for confirmation; withdrawing needs no dialog.
                    bool proceed = await m_view.showConfirmMessage(
                        UI.message("about.identified.confirmTitle"),
                        UI.message("about.identified.confirmBody"),
                        UI.message("about.identified.confirmEnable"),
                        UI.message("cancel.a"));

                    if (!proceed)
                    {
                        // Declined — put the box back rather than leaving it checked.
                        identifiedStatsBox.IsChecked = false;
                        return;
                    }
                }

                // Reached only on confirmation or when turning off; a cancelled enrol returns
                // before saving.
                ELM.Model.Diagnostics.IdentifiedDiagnostics.SetConsent(enabled == true);
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(I18N.ErrorTitle, I18N.UnableToChangeSetting), ex);
            }
        }

        private void openLogFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Open the existing log file, or its folder, or — when there is nothing to
                // show — say so.
                string target = ELM.Model.Diagnostics.Log.ResolveRevealTarget();
                // A null target means nothing can be shown, and is reported as a warning rather
                // than an error.
                if (target == null)
                {
                    m_view.EventHandler.onWarning(Localizer.T("warning", "Warning"),
                        Localizer.T("about.logs.notConfigured", "No log file has been written yet."));
                    return;
                }

                if (System.IO.File.Exists(target))
                {
                    // Select the file itself in its folder.
                    ViewConstants.showFileInExplorer(target);
                }
                else
                {
                    // When the target is not a file it is opened through the shell, which for a
                    // folder opens it in the file browser.
                    Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(I18N.ErrorTitle, I18N.UnableToOpenLogFolder), ex);
            }
        }

        /// <summary>
        /// The log-path link opens the current log; with no file it falls back to the
        /// folder button.
        /// </summary>
        private void logPathLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string logFile = ELM.Model.Diagnostics.Log.CurrentFile;
                if (!string.IsNullOrEmpty(logFile) && System.IO.File.Exists(logFile))
                {
                    Process.Start(new ProcessStartInfo(logFile) { UseShellExecute = true });
                }
                else
                {
                    // Any missing or unnamed log goes through the folder button's logic, so its
                    // warning and fallback behaviour is shared.
                    openLogFolderBtn_Click(sender, e);
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(I18N.ErrorTitle, I18N.UnableToOpenLogFolder), ex);
            }
        }

        private void checkForUpdatesBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_view.checkForUpdate();
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(I18N.ErrorTitle, I18N.UnableToFindLatestVersion), ex);
            }
        }

        private void whatsNewBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WhatsNewHistoryWindow.Show(m_view, Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(I18N.ErrorTitle, I18N.UnableToReadReleaseNotes), ex);
            }
        }

        private void copyInfoBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clipboard can be held by another process; that failure is reported through
                // the error handler instead of escaping the click.
                Clipboard.SetDataObject(m_info.ToString());
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle(I18N.ErrorTitle, I18N.UnableToCopySysInfo), ex);
            }
        }

        /// <summary>
        /// Handles links in the License text.
        /// </summary>
        /// <param name="sender">The hyperlink object which navigates to link.</param>
        /// <param name="e">The RequestNavigate event indicates that the Hyperlink has been clicked and has requested navigation.</param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            m_view.openWebLink(e.Uri.AbsoluteUri);
        }
    }
}
