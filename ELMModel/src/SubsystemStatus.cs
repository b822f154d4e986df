using System;
using System.Collections.Generic;
using System.Linq;

namespace ELM.Model
{
    /// <summary>
    /// The error and warning a subsystem reports, read by the status tiles and the remote status
    /// routes. A status given a <see cref="Parent"/> counts in its parent's state, so a manager
    /// shows the faults of the parts it owns.
    /// </summary>
    public class SubsystemStatus
    {
        /// <summary>
        /// What kind of fault an event reports; the subsystems name their own kinds.
        /// </summary>
        public enum EventClass
        {
            none,
            Error,
            ERROR,
            error,
            Warning,
            WARNING,
            Critical,
            fatal,
            eFault,
            cosmetic,
            Main,
            INTERNAL,
            System_Error,
            UserError,
            Network,
            NETWORK,
            connectionLost,
            OUTPUT,
            DMXOutputError,
            OSC,
            InTask,
            subsystemAll,
            subsystemInput,
            Resources,
            resource,
            loading,
            fileFailure,
            composition,
            AudioError,
            CaptureDeviceFailed,
            ContentError,
            DEVICE_INACTIVE_ERROR,
            MEDIA_SOURCE,
            MediaSourceLoad,
            mediaLoadError,
            sourceCreationFailed,
            NDIMonitorError,
            SENTRY_TRIGGERED,
            VIDEO_INPUT,
            VideoProvider,
        }

        /// <summary>One reported fault: its kind, a short title and the details behind it.</summary>
        public class Event
        {
            public Event(EventClass eventClass, string title, string details)
            {
                Class = eventClass;
                Title = title ?? "";
                Details = details ?? "";
                Time = DateTime.Now;
            }

            /// <summary>
            /// The exception's message becomes the details unless others are given. The optional
            /// parameter also lets a null third argument pick the string constructor.
            /// </summary>
            public Event(EventClass eventClass, string title, Exception exception, string details = null)
                : this(eventClass, title, details ?? exception?.Message)
            {
                Exception = exception;
            }

            public EventClass Class { get; }
            public string Title { get; }
            public string Details { get; }
            public Exception Exception { get; }
            public DateTime Time { get; }

            public override string ToString()
            {
                return Details.Length == 0 ? Title : Title + ": " + Details;
            }
        }

        public delegate void OnEventHandler(Event e);
        public delegate void OnEventClearedHandler(Event e);

        /// <summary>Raised when an error or warning is set here or on a child.</summary>
        public event OnEventHandler OnEvent;

        /// <summary>Raised when an error or warning is cleared here or on a child.</summary>
        public event OnEventClearedHandler OnEventCleared;

        private readonly object m_lock = new object();
        private readonly List<SubsystemStatus> m_children = new List<SubsystemStatus>();
        private SubsystemStatus m_parent;
        private Event m_error;
        private Event m_warning;
        /// <summary>
        /// Calls of the clear-once methods since the event was set; the event goes once the
        /// count is reached, so a fault raised again every frame stays visible.
        /// </summary>
        private int m_errorCalls;
        private int m_warningCalls;
        private bool m_deferredClear;

        public Event Error
        {
            get { return m_error; }
            set { setEvent(ref m_error, ref m_errorCalls, value); }
        }

        public Event Warning
        {
            get { return m_warning; }
            set { setEvent(ref m_warning, ref m_warningCalls, value); }
        }

        public bool HasErrors
        {
            get { return m_error != null || children().Any(c => c.HasErrors); }
        }

        public bool HasWarnings
        {
            get { return m_warning != null || children().Any(c => c.HasWarnings); }
        }

        /// <summary>Moving a status to another parent takes it out of the old one's state.</summary>
        public SubsystemStatus Parent
        {
            get { return m_parent; }
            set
            {
                if (m_parent == value)
                    return;
                if (m_parent != null)
                    lock (m_parent.m_lock) m_parent.m_children.Remove(this);
                m_parent = value;
                if (value != null)
                    lock (value.m_lock) value.m_children.Add(this);
            }
        }

        public void clear()
        {
            clearError();
            clearWarning();
        }

        public void clearError()
        {
            setEvent(ref m_error, ref m_errorCalls, null);
        }

        public void clearWarning()
        {
            setEvent(ref m_warning, ref m_warningCalls, null);
        }

        /// <summary>Clears the error once <paramref name="nbCalls"/> calls passed without a new one.</summary>
        public void clearErrorOnce(int nbCalls)
        {
            if (takeDeferredClear() || ++m_errorCalls >= nbCalls)
                clearError();
        }

        /// <summary>Clears the warning once <paramref name="nbCalls"/> calls passed without a new one.</summary>
        public void clearWarningOnce(int nbCalls)
        {
            if (takeDeferredClear() || ++m_warningCalls >= nbCalls)
                clearWarning();
        }

        public void clearOnce(int nbCalls)
        {
            bool deferred = takeDeferredClear();
            if (deferred || ++m_errorCalls >= nbCalls)
                clearError();
            if (deferred || ++m_warningCalls >= nbCalls)
                clearWarning();
        }

        /// <summary>
        /// Asks the next clear-once call to clear whatever is set, for an owner that goes away
        /// outside the loop that clears its status.
        /// </summary>
        public void deferredClear()
        {
            m_deferredClear = true;
        }

        /// <summary>Records the fault, then throws it so the caller's construction fails.</summary>
        public void setErrorAndThrow(Event e)
        {
            Error = e;
            throw new Exception(e.ToString(), e.Exception);
        }

        public override string ToString()
        {
            return ToString(Environment.NewLine);
        }

        /// <summary>The error and warning texts, own first, then the children's.</summary>
        public string ToString(string separator)
        {
            var parts = new List<string>();
            collect(parts);
            return string.Join(separator, parts);
        }

        private void collect(List<string> parts)
        {
            Event error = m_error;
            Event warning = m_warning;
            if (error != null)
                parts.Add(error.ToString());
            if (warning != null)
                parts.Add(warning.ToString());
            foreach (SubsystemStatus child in children())
                child.collect(parts);
        }

        private SubsystemStatus[] children()
        {
            lock (m_lock) return m_children.ToArray();
        }

        private bool takeDeferredClear()
        {
            if (!m_deferredClear)
                return false;
            m_deferredClear = false;
            return true;
        }

        private void setEvent(ref Event field, ref int calls, Event value)
        {
            Event previous;
            lock (m_lock)
            {
                previous = field;
                field = value;
                calls = 0;
            }
            if (value != null)
                raiseEvent(value);
            else if (previous != null)
                raiseCleared(previous);
        }

        private void raiseEvent(Event e)
        {
            for (SubsystemStatus s = this; s != null; s = s.m_parent)
                s.OnEvent?.Invoke(e);
        }

        private void raiseCleared(Event e)
        {
            for (SubsystemStatus s = this; s != null; s = s.m_parent)
                s.OnEventCleared?.Invoke(e);
        }
    }
}
