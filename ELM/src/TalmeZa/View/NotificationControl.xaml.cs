/*
 * A notification banner that shows one ApplicationEventDesc at a time. Setting Event queues the
 * event on the dispatcher; it is shown at once if nothing is displayed, and otherwise pushed onto
 * a pending stack unless it equals the current event. Hiding, by button or timer, pops and shows
 * the next pending event with no fade. Only when the stack is empty does the banner fade out and
 * collapse. Info events hide on a timer; events at other levels stay until dismissed.
 */
using TalmeZa.Model.EventHandling;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TalmeZa.View
{
    /// <summary>
    /// Interaction logic for NotificationControl.xaml
    /// </summary>
    public partial class NotificationControl : UserControl
    {
        ApplicationEventDesc m_event;
        /// <summary>
        /// A stack, so the most recently arrived pending event is shown next.
        /// </summary>
        Stack<ApplicationEventDesc> m_events = new Stack<ApplicationEventDesc>();
        private System.Windows.Forms.Timer m_hideTimer = new System.Windows.Forms.Timer();

        public NotificationControl()
        {
            InitializeComponent();
            hideBtn.Click += hideBtn_Click;

            // A lone event stays 3000 ms. Once others queue up, addEvent drops this to 1000 ms so
            // the backlog cycles faster, and it returns to 3000 when a new event arrives with
            // nothing displayed.
            m_hideTimer.Interval = 3000;
            m_hideTimer.Tick += m_hideTimer_Tick;

            this.Visibility = Visibility.Hidden;
        }

        public ApplicationEventDesc Event
        {
            get
            {
                return m_event;
            }

            set
            {
                // Always posted to the dispatcher, so the getter may still return the previous
                // event right after a set.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (System.Threading.ThreadStart)(() => addEvent(value)));
            }
        }

        private void addEvent(ApplicationEventDesc e)
        {
            if (m_event != null)
            {
                // Duplicates are compared only with the event on screen, not with those already
                // waiting on the stack.
                if (!m_event.Equals(e))
                {
                    m_hideTimer.Interval = 1000;
                    m_events.Push(e);
                }
            }
            else
            {
                m_hideTimer.Interval = 3000;
                m_event = e;
                updateEvent();
            }
        }

        private void updateEvent()
        {
            title.Text = Event.Title;
            string desc = "";
            // Details are joined with a period and space after each, and empty entries are
            // skipped: ["Disk full", "Retry."] gives "Disk full. Retry. ".
            foreach (string s in Event.Details)
            {
                if (s.Length > 0)
                {
                    if (!s.EndsWith("."))
                    {
                        desc += s + ".";
                    }
                    else
                        desc += s;

                    desc += " ";
                }
            }
            
            description.Text = desc;

            warningImg.Visibility = Visibility.Hidden;
            infoImg.Visibility = Visibility.Hidden;
            // Only info starts the hide timer. Every other level stops it, so a warning from a
            // popped event is not hidden by a timer left running from an earlier info event.
            switch (Event.Level)
            {
                case TalmeZa.Model.EventHandling.ApplicationEventDesc.EventLevel.info:
                    infoImg.Visibility = Visibility.Visible;                    
                    m_hideTimer.Start();
                    break;
                default:
                    m_hideTimer.Stop();
                    warningImg.Visibility = Visibility.Visible;
                    break;
            }

            show(true);
        }

        private void hideBtn_Click(object sender, RoutedEventArgs e)
        {
            show(false);
        }

        private void m_hideTimer_Tick(object sender, EventArgs e)
        {
            m_hideTimer.Stop();
            show(false);
        }

        private void show(bool visible)
        {
            // Hiding with events pending shows the next one in place and skips the fade-out.
            if( !visible)
            {
                if (m_events.Count > 0)
                {
                    m_event = m_events.Pop();
                    updateEvent();
                    return;
                }
                else
                    m_event = null;                
            }

            double opacity = 0;
            // Fade-in takes 200 ms and fade-out 350 ms. Visibility is switched on before a fade-in
            // so the animation is seen.
            double duration = 350d;
            if (visible)
            {
                duration = 200d;
                opacity = 1;
                this.Visibility = Visibility.Visible;
            }
            
            DoubleAnimation anim = new DoubleAnimation(opacity, new Duration(TimeSpan.FromMilliseconds(duration)));
            anim.Completed += anim_Completed;
            this.BeginAnimation(OpacityProperty, anim);
        }

        void anim_Completed(object sender, EventArgs e)
        {
            // Collapses only after a fade-out reaches zero opacity; a completed fade-in leaves the
            // banner visible.
            if( this.Opacity == 0)
                this.Visibility = Visibility.Collapsed;
        }
    }
}
