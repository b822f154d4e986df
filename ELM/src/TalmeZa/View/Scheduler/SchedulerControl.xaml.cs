/*
 * Code-behind for the scheduler view, which shows one tab per stage and the current time, sunrise
 * and sunset. init must supply the main view first; until then, visibility changes are ignored.
 * While the control is visible, a timer updates the time boxes every second and the selected tab
 * is kept in step with the main view's current stage. When the control is hidden, the timer stops.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalmeZa.ViewModel;
using MahApps.Metro.Controls;
using TalmeZa.ViewModel.Stage;
using TalmeZa.LEDScript.Tokenizer;
using TalmeZa.Scheduler;

namespace TalmeZa.View.Scheduler
{
    /// <summary>
    /// Interaction logic for SchedulerControl.xaml
    /// </summary>
    public partial class SchedulerControl : UserControl
    {
        private System.Windows.Threading.DispatcherTimer m_refreshTimer;
        private IMainView m_mainView;

        public SchedulerControl()
        {
            this.InitializeComponent();

            // Ticks run at Input dispatcher priority; the 1000 ms interval updates the clock once
            // per second.
            m_refreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input);
            m_refreshTimer.Interval = new TimeSpan(0, 0, 0, 0, 1000);
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            this.tabControl.SelectionChanged += tabControl_SelectionChanged;
            this.IsVisibleChanged += SchedulerControl_IsVisibleChanged;
        }

        public void init(IMainView mainView)
        {
            m_mainView = mainView;
        }


        void SchedulerControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_mainView == null)
            {
                return;
            }

            if (this.IsVisible)
            {
                m_refreshTimer.Start();
                // Runs one tick right away so the boxes don't show stale values for the first
                // second.
                m_refreshTimer_Tick(null, null);

                StageViewModel stageViewModel = m_mainView.CurStage;
                if (stageViewModel != null)
                {
                    tabControl.SelectedItem = stageViewModel;
                }

                // If no stage is current, or it is not among the tabs, the first tab is selected.
                if (tabControl.SelectedItem == null && tabControl.Items.Count > 0)
                {
                    tabControl.SelectedIndex = 0;
                }
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only selection changes made while visible are written back, so tab changes while
            // hidden leave CurStage as it is.
            if (this.IsVisible)
            {
                m_mainView.CurStage = tabControl.SelectedItem as StageViewModel;
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            // Time of day is passed in milliseconds, and sunrise and sunset are recomputed on
            // every tick.
            this.timeBox.Text = ViewConstants.formatTimeHoursMinutesSeconds(m_mainView.Console.DateTimeManager.DateTime.TimeOfDay.TotalMilliseconds);

            DateTime sunriseTime;
            DateTime sunsetTime;
            m_mainView.Console.DateTimeManager.computeTodaySunRiseAndSunSet(out sunriseTime, out sunsetTime);

            this.sunriseBox.Text = ViewConstants.formatTimeHoursMinutesSeconds(sunriseTime.TimeOfDay.TotalMilliseconds);
            this.sunsetBox.Text = ViewConstants.formatTimeHoursMinutesSeconds(sunsetTime.TimeOfDay.TotalMilliseconds);
        }

    }
}
