/*
 * Shows the application version with its bitness and lets the user copy system information to the
 * clipboard or ask the main view to check for updates. The host supplies the SystemInfo and main
 * view through init. Both button handlers read these fields, so init has to run before either
 * button is clicked.
 */
using System;
using System.Windows.Controls;
using TalmeZa.Model;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Interaction logic for AboutControl.xaml
    /// </summary>
    public partial class AboutControl : UserControl
    {
        SystemInfo m_info;
        IMainView m_view;

        public AboutControl()
        {
            InitializeComponent();

            copyInfoBtn.Click += copyInfoBtn_Click;
            checkForUpdatesBtn.Click += checkForUpdatesBtn_Click;
        }

        public void init(SystemInfo info, IMainView view)
        {
            m_info = info;
            m_view = view;

            // The label joins the version text with the process bitness, so it ends in either "
            // (64 bits)" or " (32 bits)".
            string version = m_info.AppVersion.ToString();
            if (SystemInfo.Is64BitsApp)
            {
                version += " (64 bits)";
            }
            else
            {
                version += " (32 bits)";
            }
            versionBox.Content = version;
        }

        private void checkForUpdatesBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                m_view.checkForUpdate();
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error checking for updates", ex);
            }
        }

        void copyInfoBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw while another process holds the clipboard, so any
                // failure goes to the main view's error handler instead of escaping the click.
                System.Windows.Clipboard.SetText(m_info.ToString());
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError("Error getting system info", ex);
            }
        }
    }
}
