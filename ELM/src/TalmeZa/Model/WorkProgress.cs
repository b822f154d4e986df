/*
 * Reports the progress of a task that may be split into nested subtasks. Each child forwards its
 * percent to its parent after a linear remap, passes titles up unchanged, and sends warnings
 * toward the root, the only level that stores them. Cancellation flows the other way: assigning
 * Parent subscribes to the parent's Cancelled event and copies its cancelled and error-tolerance
 * flags.
 */
using System;
using System.Collections.Generic;

namespace TalmeZa.Model
{
    public class WorkProgress
    {
        public delegate void PercentChangeHandler(int percent);
        public delegate void TitleChangeHandler(string title, string subTitle);
        public delegate void EndedHandler();
        public delegate void CancelledHandler();
        public delegate void WarningHandler(string message);
        private WorkProgress m_parent=null;
        private int m_percent=0;
        private string m_title;
        private string m_subtitle;
        private int m_offset = 0;
        private double m_scale = 1;
        private bool m_isCancelled = false;
        private bool m_isErrorTolerant = false;
        private List<string> m_warnings = new List<string>();

        public event PercentChangeHandler PercentChange;
        public event TitleChangeHandler TitleChange;
        public event EndedHandler Ended;
        public event CancelledHandler Cancelled;
        public event WarningHandler Warning;

        public int Percent
        {
            get { return m_percent; }
            set {
                // An unchanged value returns early, so neither the parent nor any listener hears
                // repeats.
                if (value == m_percent)
                    return;
                m_percent = value;
                if (Parent != null)
                    Parent.Percent = (int)((double)m_percent * m_scale + m_offset);
                if (PercentChange != null)
                    PercentChange(m_percent);
            }
        }

        public string Title
        {
            get { return m_title; }
            set {
                m_title = value;
                if (Parent != null)
                    Parent.Title = m_title;
                if (TitleChange != null)
                    TitleChange(m_title, m_subtitle);
            }
        }

        public string SubTitle
        {
            get { return m_subtitle; }
            set {
                m_subtitle = value;
                if (Parent != null)
                    Parent.SubTitle = m_subtitle;
                if (TitleChange != null)
                    TitleChange(m_title, m_subtitle);
            }
        }

        public bool IsCancelled
        {
            get { return m_isCancelled; }
            set {
                m_isCancelled = value;
                // Cancelled fires on every assignment of true, even when the object is already
                // cancelled. Assigning false raises nothing.
                if (m_isCancelled && Cancelled != null)
                    Cancelled();
            }
        }

        public bool IsErrorTolerant
        {
            get { return m_isErrorTolerant; }
            set { m_isErrorTolerant = value; }
        }

        public void end()
        {
            if (Ended != null)
                Ended();
        }

        public void logWarning(String message)
        {
            // Listeners at every level see the warning as it climbs. Only the top-level object,
            // which has no parent, keeps it in Warnings.
            if (Warning != null)
                Warning(message);
            if (Parent != null)
                Parent.logWarning(message);
            else
                m_warnings.Add(message);
        }

        public List<string> Warnings
        {
            get { return m_warnings; }
        }

        /// <summary>
        /// Offset and scale are applied on the next Percent change. Setting them alone does not
        /// update the parent.
        /// </summary>
        public void setParentTransform(int offset, double scale)
        {
            m_offset = offset;
            m_scale = scale;
        }

        public int ParentOffset {
            get { return m_offset; }
            // Each of these properties sets one half of the pair and keeps the other.
            set { setParentTransform(value, ParentScale); }
        }

        public double ParentScale
        {
            get { return m_scale; }
            set { setParentTransform(ParentOffset, value); }
        }
        public WorkProgress Parent
        {
            get { return m_parent; }
            set {
                // The value must not be null, because the parent's event is accessed through it.
                // The cancelled state is copied at once, so attaching to a parent that is already
                // cancelled cancels this object and raises its Cancelled event.
                m_parent = value;
                m_parent.Cancelled += new CancelledHandler(m_parent_Cancelled);
                IsCancelled = m_parent.IsCancelled;
                IsErrorTolerant = m_parent.IsErrorTolerant;
            }
        }

        void m_parent_Cancelled()
        {
            IsCancelled = true;
        }
    }
}
