/*
 * Reports progress for a job through events and can be chained to a parent. A child scales its
 * percent by ParentScale, adds ParentOffset, and passes the result up along with its title,
 * subtitle and warnings. Cancellation flows the other way: attaching to a parent copies its cancel
 * state and subscribes to its Cancelled event. Warnings are stored only on the progress that has
 * no parent.
 */
using System;
using System.Collections.Generic;

namespace ELM.Model
{
    public class WorkProgress
    {
        public event PercentChangeHandler PercentChange;
        public event TitleChangeHandler TitleChange;
        public event EndedHandler Ended;
        public event CancelledHandler Cancelled;
        public event WarningHandler Warning;
        public delegate void PercentChangeHandler(int percent);
        public delegate void TitleChangeHandler(string title, string subTitle);
        public delegate void EndedHandler();
        public delegate void CancelledHandler();
        public delegate void WarningHandler(string message);
        private WorkProgress m_parent;

        private int m_percent;
        private string m_title;
        private string m_subtitle;
        private bool m_isCancelled;
        private bool m_isErrorTolerant;
        public bool CanCancel { get; set; } = true;

        private double m_scale = 1d;
        private int m_offset;

        public int Percent
        {
            get { return m_percent; }
            set
            {
                // An unchanged value returns early, so neither the parent nor PercentChange
                // listeners see repeats.
                if (value == m_percent)
                {
                    return;
                }
                m_percent = value;
                if (Parent != null)
                {
                    // A child with offset 50 and scale 0.5 at 40 percent sets the parent to
                    // (int)(40 * 0.5 + 50) = 70; truncation drops fractions.
                    Parent.Percent = (int)(m_percent * m_scale + m_offset);
                }
                PercentChange?.Invoke(m_percent);
            }
        }


        public void setPercent(int percent)
        {
            this.Percent = percent;
        }

        public string Title
        {
            get { return m_title; }
            set
            {
                // Unlike Percent there is no equality check, so every assignment forwards to the
                // parent and raises TitleChange.
                m_title = value;
                if (this.Parent != null)
                {
                    Parent.Title = m_title;
                }
                TitleChange?.Invoke(m_title, m_subtitle);
            }
        }


        public string SubTitle
        {
            get { return m_subtitle; }
            set
            {
                m_subtitle = value;
                if (this.Parent != null)
                {
                    Parent.SubTitle = m_subtitle;
                }
                TitleChange?.Invoke(m_title, m_subtitle);
            }
        }

        public void setSubtitle(string subTitle)
        {
            this.SubTitle = subTitle;
        }

        public bool IsCancelled
        {
            get { return m_isCancelled; }
            set
            {
                // Setting false only clears the flag. Setting true raises Cancelled each time it
                // is assigned, even if already cancelled.
                m_isCancelled = value;
                if (m_isCancelled)
                {
                    Cancelled?.Invoke();
                }
            }
        }

        public Exception Exception { get; set; }

        public bool IsErrorTolerant
        {
            get { return m_isErrorTolerant; }
            set { m_isErrorTolerant = value; }
        }

        /// <summary>
        /// Only raises Ended; percent, title and cancel state are left unchanged.
        /// </summary>
        public void end()
        {
            Ended?.Invoke();
        }

        public void logWarning(string message)
        {
            // Listeners at each level are notified on the way up, but the message is added to
            // Warnings only at the root.
            Warning?.Invoke(message);
            if (Parent != null)
            {
                Parent.logWarning(message);
            }
            else
            {
                m_warnings.Add(message);
            }
        }

        private List<string> m_warnings = new List<string>();

        public List<string> Warnings
        {
            get { return m_warnings; }
        }

        public void setParentTransform(int offset, double scale)
        {
            m_offset = offset;
            m_scale = scale;
        }

        public int ParentOffset
        {
            get
            {
                return m_offset;
            }
            set {
                // Changing one component reuses the current value of the other, so offset and
                // scale can be set independently.
                setParentTransform(value, ParentScale);
            }
        }

        public double ParentScale {
            get
            {
                return m_scale;
            }
            set
            {
                setParentTransform(ParentOffset, value);
            }
        }

        public WorkProgress Parent
        {
            get
            {
                return m_parent;
            }
            // Expects a non-null parent. If that parent is already cancelled, the child's
            // Cancelled event fires at once through IsCancelled.
            set
            {
                m_parent = value;
                m_parent.Cancelled += m_parent_Cancelled;
                this.IsCancelled = m_parent.IsCancelled;
                this.IsErrorTolerant = m_parent.IsErrorTolerant;
            }
        }

        private void m_parent_Cancelled()
        {
            this.IsCancelled = true;
        }
    }

}
