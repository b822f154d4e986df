/*
 * Records one application event (its local creation time, level, title and detail lines) and
 * renders it as a single text line. The constructors stamp the time and fill the details either
 * from one string or from the messages of an exception and its inner exceptions. ToString joins
 * time, level, title and details with separator strings, and formatDetailString supplies the
 * details part. Equality ignores the time and compares level, title and the joined details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ELM.Model.EventHandling {
    /// <summary>
    /// Visible view of one event: the <see cref="ApplicationEventHandler"/> notification
    /// (and the log line written by <see cref="ApplicationEventLog"/>).
    /// </summary>
    public class ApplicationEventDesc {
        public enum EventLevel {
            ImportantInfo,  // the popup-windows events
            Info,
            Warning,
            Error,
        }

        public ApplicationEventDesc(EventLevel level, string title, string details) {
            m_dateTime = DateTime.Now;
            m_level = level;
            m_title = title;
            // Wraps the string as a one-element array even when it is null; appending a null
            // string adds nothing, so a null detail renders as empty text.
            setDetails(details);
        }

        /// <summary>
        /// Details stay null here, so formatDetailString returns the empty string and ToString ends
        /// right after the title separator.
        /// </summary>
        public ApplicationEventDesc(EventLevel level, string title) {
            m_dateTime = DateTime.Now;
            m_level = level;
            m_title = title;
        }

        public ApplicationEventDesc(EventLevel level, string title, Exception details) {
            m_dateTime = DateTime.Now;
            m_level = level;
            m_title = title;
            setDetails(details);
        }

        /// <summary>
        /// Title stays null, so ToString shows nothing between its separators and Equals matches
        /// only other events whose title is also null.
        /// </summary>
        public ApplicationEventDesc(EventLevel level, Exception details) {
            m_dateTime = DateTime.Now;
            m_level = level;
            setDetails(details);
        }

        public DateTime DateTime {
            get { return m_dateTime; }
        }

        public EventLevel Level {
            get { return m_level; }
        }

        public string Title {
            get { return m_title; }
        }

        public string[] Details {
            get { return m_details; }
        }

        public override string ToString() {
            return DateTime.ToString(CultureInfo.InvariantCulture) + awe.jlw(379197) + Level.ToString() + awe.jlw(379345) + Title + awe.jlw(379356) + formatDetailString();
        }

        private string formatDetailString() {
            string s = "";
            if (Details == null)
                return s;
            // A separator goes only between entries: three details a, b, c give a, sep, b, sep, c,
            // with no trailing separator.
            for (int i = 0; i < Details.Length; i++) {
                s += Details[i];
                if (i != Details.Length - 1)
                    s += awe.jlw(379268);
            }
            return s;
        }

        private void setDetails(string details) {
            m_details = new string[1];
            m_details[0] = details;
        }

        private void setDetails(Exception details) {
            var list = new List<string>();
            // Walks from the outermost exception to the innermost, one message per level; a null
            // exception yields an empty array, which renders the same as null Details.
            for (; details != null; details = details.InnerException) {
                list.Add(details.Message);
                continue;
            }
            m_details = list.ToArray();
        }

        public override bool Equals(object obj) {
            ApplicationEventDesc desc = obj as ApplicationEventDesc;
            if (desc == null)
                return false;
            // The timestamp is left out, so the same event raised twice at different moments
            // compares equal.
            return true
                && desc.Level == Level
                && desc.m_title == Title
                && desc.formatDetailString() == formatDetailString();
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }

        private DateTime m_dateTime;
        private EventLevel m_level;
        private string m_title;
        private string[] m_details;

    } // ApplicationEventDesc

}
