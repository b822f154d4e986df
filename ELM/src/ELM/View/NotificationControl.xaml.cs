/*
 * Shows application events one at a time as a fading notification. The Event setter may be called
 * from any thread and posts addEvent to the dispatcher, so all state changes run on the UI thread.
 * With nothing showing, an event appears at once; while one is showing, a different event is
 * pushed onto a stack and the hide timer is shortened. Hiding by button or timer pops the newest
 * pending event and shows it instead of fading; only with the stack empty does the control fade
 * out and collapse. Events at or below Info hide by timer, higher levels stay until the hide
 * button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using ELM.Model.EventHandling;

namespace ELM.View
{
    public partial class NotificationControl : UserControl
    {
        private const int LONG_DURATION_MS = 6000;
        private const int NORMAL_DURATION_MS = 3500;
        private const int FAST_DURATION_MS = 1000;

        private ApplicationEventDesc m_event = null;

        private Stack<ApplicationEventDesc> m_events = new Stack<ApplicationEventDesc>();
        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop of the UI thread that created
        /// it, so the handler can touch the controls directly.
        /// </summary>
        private System.Windows.Forms.Timer m_hideTimer = new System.Windows.Forms.Timer();

        public NotificationControl()
        {
            InitializeComponent();

            hideBtn.Click += hideBtn_Click;

            m_hideTimer.Interval = NORMAL_DURATION_MS;
            m_hideTimer.Tick += m_hideTimer_Tick;
            Visibility = Visibility.Collapsed;
        }

        public ApplicationEventDesc Event
        {
            get { return m_event; }
            set
            {
                // Queued for the UI thread, so the getter still returns the previous event until
                // addEvent has run.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() => addEvent(value)));
            }
        }

        private void addEvent(ApplicationEventDesc applicationEvent)
        {
            if (m_event != null)
            {
                // Compared only with the event on screen, not with those already waiting on the
                // stack.
                if (!m_event.Equals(applicationEvent))
                {
                    // Shortens the current display to 1000 ms so queued events follow quickly,
                    // though the timer runs only while an Info-level or lower event is shown.
                    m_hideTimer.Interval = FAST_DURATION_MS;
                    m_events.Push(applicationEvent);
                }
            }
            else
            {
                m_hideTimer.Interval = NORMAL_DURATION_MS;
                m_event = applicationEvent;
                updateEvent();
            }
        }
        private void updateEvent()
        {
            title.Text = Event.Title;

            string desc = "";
            // Each non-empty detail becomes one line ending in a period, e.g. "Saved" gives
            // "Saved.\n", "Done." stays "Done.\n" and empty details are skipped.
            foreach (string detail in Event.Details)
            {
                if(detail.Length > 0)
                {
                    if(!detail.EndsWith(".", StringComparison.Ordinal))
                    {
                        desc += detail + ".";
                    }
                    else
                    {
                        desc += detail;
                    }
                    desc += "\n";
                }
            }
            description.Text = desc;

            warningImg.Visibility = Visibility.Hidden;
            infoImg.Visibility = Visibility.Hidden;

            // Events at or below Info start the auto-hide timer; higher levels stop it and stay
            // visible until hideBtn is clicked.
            if (Event.Level <= ApplicationEventDesc.EventLevel.Info)
            {
                infoImg.Visibility = Visibility.Visible;
                m_hideTimer.Start();
            }
            else
            {
                m_hideTimer.Stop();
                warningImg.Visibility = Visibility.Visible;
            }

            // With events still waiting, the shortened interval is kept; otherwise Info gets 3500
            // ms and any other level 6000 ms.
            if(m_events.Count == 0)
            {
                m_hideTimer.Interval = Event.Level == ApplicationEventDesc.EventLevel.Info? NORMAL_DURATION_MS : LONG_DURATION_MS;
            }

            show(true);
        }

        void hideBtn_Click(object sender, RoutedEventArgs e)
        {
            show(false);
        }

        void m_hideTimer_Tick(object sender, EventArgs e)
        {
            m_hideTimer.Stop();
            show(false);
        }

        private void show(bool visible)
        {
            if (!visible)
            {
                // A pending event takes the place of the current one without fading out; the
                // newest pushed event comes first.
                if (m_events.Count > 0)
                {
                    m_event = m_events.Pop();
                    updateEvent();
                    return;
                }
                m_event = null;
            }

            // Defaults fade out to opacity 0 over 350 ms; showing fades in to 1 over 200 ms and
            // makes the control visible first so the fade can be seen.
            double value = 0;
            double time = 350;
            if (visible)
            {
                time = 200;
                value = 1;
                Visibility = Visibility.Visible;
            }

            DoubleAnimation anim = new DoubleAnimation(value, new Duration(TimeSpan.FromMilliseconds(time)));
            anim.Completed += anim_Completed;

            BeginAnimation(OpacityProperty, anim);
        }

        private void anim_Completed(object sender, EventArgs e)
        {
            // Completed also fires after a fade-in, so the opacity check keeps the control from
            // collapsing then.
            if (Opacity == 0)
            {
                Visibility = Visibility.Collapsed;
            }
        }
    }
}
