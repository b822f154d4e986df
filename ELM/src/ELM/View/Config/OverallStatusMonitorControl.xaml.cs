/*
 * Shows a list of status monitor view models and, while visible, calls refresh on each of them
 * once per second. init supplies the list, which also becomes the list box's ItemsSource. Becoming
 * visible refreshes at once and starts the timer, and being hidden stops it.
 */
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace ELM.View.Config
{
    using StatusMonitorViewModel = ELM.ViewModel.Config.StatusMonitorViewModel;

    /// <summary>
    /// Interaction logic for OverallStatusMonitorControl.xaml
    /// </summary>
    public partial class OverallStatusMonitorControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The same list instance given to statusListBox; null until init.
        /// </summary>
        private List<StatusMonitorViewModel> m_monitors;
        private System.Windows.Forms.Timer m_refreshTimer;
            
            
        public OverallStatusMonitorControl()
        {
            InitializeComponent();

            m_refreshTimer = new System.Windows.Forms.Timer();
            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            this.IsVisibleChanged += OverallStatusMonitorControl_IsVisibleChanged;
        }

        public void init(List<StatusMonitorViewModel> monitors)
        {
            statusListBox.ItemsSource = monitors;
            m_monitors = monitors;
        }

        private void OverallStatusMonitorControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (IsVisible)
            {
                // Refreshes right away so values are not up to a second stale when shown.
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs a)
        {
            // A tick or visibility change before init does nothing.
            if (m_monitors == null)
            {
                return;
            }

            foreach (StatusMonitorViewModel monitor in m_monitors)
            {
                monitor.refresh();
            }
        }

    }
}
