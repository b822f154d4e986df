/*
 * Shows a licence cool-down dialog over the application's main window, with the machine's unique
 * ID shown as text and as a QR code, plus buttons to buy or import a licence. When wait is true, a
 * one-second WinForms timer counts m_countdown down and keeps the OK button disabled until it
 * reaches zero; otherwise the countdown starts at zero. Every close request goes through the
 * Closing handler, which cancels it while the countdown is positive. So OK, buy and the title-bar
 * close are all held back until the timer runs out, while a successful import zeroes the countdown
 * and closes at once.
 */
using ELM.View.Config;
using MahApps.Metro.Controls;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Controls = System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace ELM.View.Licence
{
    /// <summary>
    /// Interaction logic for CoolDownWindow.xaml
    /// </summary>
    public partial class CoolDownWindow : MetroWindow
    {
        Forms.Timer m_timer = new Forms.Timer();
        IMainView m_view;
        /// <summary>
        /// Seconds left before the window may close; the Closing handler cancels any close while
        /// this is above zero.
        /// </summary>
        int m_countdown;
        public CoolDownWindow(IMainView view, bool wait, int countdown = 15)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = System.Windows.Application.Current.MainWindow;
            m_view = view;
            m_countdown = countdown;
            if (wait)
            {
                m_timer.Interval = 1000;
                m_timer.Tick += m_timer_Tick;
                m_timer.Start();
                okBtn.Content = Localizer.T("keyOKCountDown", "OK (15)");
                okBtn.IsEnabled = false;
                ShowInTaskbar = false;
                // Runs one tick at once, so the first value shown is one below the argument: the
                // default 15 shows 14. With countdown 1, this call already reaches 0, stops the
                // timer and enables OK.
                m_timer_Tick(null, null);
            }
            else
            {
                // Zero here means the Closing handler never cancels, so the window can be closed
                // right away.
                m_countdown = 0;
                countdownBox.Visibility = Visibility.Hidden;
                okBtn.Content = Localizer.T("keyOK", "OK");
                ShowInTaskbar = true;
            }

            okBtn.Click += okBtn_Click;
            buyBtn.Click += buyBtn_Click;
            importBtn.Click += importBtn_Click;

            // The same ID text also feeds the QR code built below, so it must be set first.
            licenseCode.Text = view.LicenceManager.SystemInfo.UniqueID2;
            if (view.LicenceManager.Status.HasErrors == true)
            {
                importBtn.Visibility = Visibility.Collapsed;
                statusBox.Visibility = Visibility.Visible;
            }

            //init qr code
            LicenceConfigControl.initQrCodeForHardwareId(hardwareIdBox, licenseCode.Text);

            countdownBox.Text = m_countdown.ToString();
            Closing += CoolDownWindow_Closing;
        }

        void buyBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_view.openBuyLicense();
                // While the countdown is still positive, this Close is cancelled by the Closing
                // handler and the window stays open.
                Close();
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("keyRequestBuyLicenceFailed", "Request for buying a license failed!"), ex);
            }
        }

        void importBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_view.importLicense())
                {
                    // Zeroing first lets the following Close get past the Closing handler even
                    // mid-countdown; a false result leaves the window open.
                    m_countdown = 0;
                    Close();
                }
            }
            catch (Exception ex)
            {
                m_view.EventHandler.onError(Localizer.errorTitle("keyImportLicenseTitle", "License importing failed!"), ex);
            }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void CoolDownWindow_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = m_countdown > 0;
            // Hands focus back to the main window only when the close really goes ahead and this
            // window was active.
            if (!e.Cancel && IsActive)
                System.Windows.Application.Current.MainWindow.Focus();
        }

        void m_timer_Tick(object sender, EventArgs e)
        {
            m_countdown--;
            // Using <= rather than == also stops the timer when a zero or negative countdown is
            // passed in with wait set.
            if (m_countdown <= 0)
            {
                countdownBox.Visibility = Visibility.Hidden;
                m_timer.Stop();
                okBtn.IsEnabled = true;
            }
            else
                countdownBox.Text = m_countdown.ToString();
        }
    }
}
