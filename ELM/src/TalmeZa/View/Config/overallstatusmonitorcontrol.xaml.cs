/*
 * Refreshes a list of status monitor view models once per second while the control is visible, and
 * stops polling when it is hidden. init binds the list to the list box and stores it for the
 * timer; becoming visible triggers one refresh at once so values are current before the first
 * tick.
 */
using TalmeZa.ViewModel.Config;
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Logique d'interaction pour OverallStatusMonitorControl.xaml
    /// </summary>
    public partial class OverallStatusMonitorControl : UserControl
    {
        private List<StatusMonitorViewModel> m_monitors;
        /// <summary>
        /// A WinForms timer raises Tick through the creating thread's message loop, here the UI
        /// thread.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer;

        public OverallStatusMonitorControl()
        {
            InitializeComponent();

            m_refreshTimer = new System.Windows.Forms.Timer();
            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick+= m_refreshTimer_Tick;
            this.IsVisibleChanged += OverallStatusMonitorControl_IsVisibleChanged;
        }

        public void init(List<StatusMonitorViewModel> monitors)
        {
            statusListBox.ItemsSource = monitors;
            m_monitors = monitors;
        }

        private void OverallStatusMonitorControl_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                m_refreshTimer_Tick(null, null);
                m_refreshTimer.Start();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            // Before init there is nothing to refresh, so ticks are harmless.
            if(m_monitors==null)
            {
                return;
            }
            foreach(var monitor in m_monitors)
            {
                monitor.refresh();
            }
        }
    }
}
