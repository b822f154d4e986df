/*
 * Licence window that runs in one of two modes. In wait mode, a one-second timer counts down from
 * 30 and the OK button stays disabled until the count reaches zero. In the other mode, closing is
 * allowed at once and OK reads "Start Trial". The Closing handler cancels any close while
 * m_countdown is above zero, so every path that should close early sets it to zero first. The buy
 * and import buttons delegate to the main view and report failures as warnings.
 */
#region

using System;
using System.ComponentModel;
using System.Windows;
using MahApps.Metro.Controls;

#endregion

namespace TalmeZa.View.Licence
{
    /// <summary>
    /// Interaction logic for CoolDownWindow.xaml
    /// </summary>
    public partial class CoolDownWindow : MetroWindow
    {
        private readonly IMainView m_view;

        /// <summary>
        /// Seconds left before the window may close; the Closing handler reads it as well as the
        /// timer.
        /// </summary>
        private int m_countdown = 30;
        private readonly System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

        public CoolDownWindow (IMainView view,bool wait)
        {
            InitializeComponent();

            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            Owner = Application.Current.MainWindow;

            m_view = view;

            if (wait)
            {
                // One tick per second, so each tick removes one second from the countdown.
                m_timer.Interval = 1000;
                m_timer.Tick += m_timer_Tick;
                m_timer.Start();
                okBtn.IsEnabled = false;
                ShowInTaskbar = false;
            }
            else
            {
                m_countdown = 0;
                countdownBox.Visibility = Visibility.Hidden;
                okBtn.Content = "Start Trial";
                ShowInTaskbar = true;
            }

            okBtn.Click += okBtn_Click;
            buyBtn.Click += buyBtn_Click;
            importBtn.Click += importBtn_Click;

            licenseCode.Text = view.LicenceManager.SystemInfo.UniqueID2;
            countdownBox.Text = m_countdown.ToString();

            Closing += CoolDownWindow_Closing;
        }

        void buyBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                m_view.openWebLink("http://www.dormerel.example");
            }
            catch (Exception)
            {
                m_view.EventHandler.onWarning("Unable to go to the Dormerel's website.", "You can try opening dormerel.example with your browser and you'll be able to buy your license.");
            }
        }

        void importBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (m_view.importLicense())
                {
                    // Zeroed before Close so that the Closing handler does not cancel the close
                    // while a countdown is still running.
                    m_countdown = 0;
                    Close();
                }
            }
            catch (Exception)
            {
                m_view.EventHandler.onWarning("Import error", "Please contact Dormerel to resolve the problem.");
            }

        }

        void okBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void CoolDownWindow_Closing(object sender, CancelEventArgs e)
        {
            // Cancels every close attempt, including the title-bar button, while seconds remain;
            // in no-wait mode the count starts at zero, so closing is allowed immediately.
            e.Cancel = m_countdown > 0;
        }

        void m_timer_Tick (object sender, EventArgs e)
        {
            // Starting from 30, the thirtieth tick reaches zero; that tick stops the timer, hides
            // the counter and enables OK, then returns before the text update, so the box never
            // shows 0.
            --m_countdown;

            if (m_countdown == 0)
            {
                countdownBox.Visibility = Visibility.Hidden;
                m_timer.Stop();
                okBtn.IsEnabled = true;
                return;
            }

            countdownBox.Text = m_countdown.ToString();
        }

    }
}
