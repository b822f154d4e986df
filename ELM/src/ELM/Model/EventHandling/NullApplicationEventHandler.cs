/*
 * Handler that discards every notification: each on* method has an empty body. Subscribers to
 * Event are only stored in m_listener, which nothing here invokes. Adding and removing use a
 * compare-and-swap retry loop instead of a lock.
 */
using System;
using System.Threading;

namespace ELM.Model.EventHandling {
    public class NullApplicationEventHandler : ApplicationEventHandler {
        /// <summary>
        /// Published with Interlocked rather than assigned, so concurrent adds and removes lose no subscriber.
        /// </summary>
        private ApplicationEventListener m_listener;

        public void onInfo(string title, string detail) { }

        public void onImportantInfo(string title, string detail) { }

        public void onWarning(string title, string detail) { }

        public void onWarning(string title, Exception detail) { }

        public void onError(string title, string detail) { }

        public void onError(string title, Exception detail) { }

        public event ApplicationEventListener Event {
            add { ApplicationEventListener snapshot = m_listener, seen;
                // CompareExchange returns what m_listener held; if another thread changed it since
                // the snapshot, the loop retries, combining with that newer value.
                do { seen = snapshot;
                     var combined = (ApplicationEventListener) Delegate.Combine(seen, value);
                     snapshot = Interlocked.CompareExchange(ref m_listener, combined, seen);
                } while (!ReferenceEquals(snapshot, seen)); }
            remove { ApplicationEventListener snapshot = m_listener, seen;
                do { seen = snapshot;
                     // Delegate.Remove drops the last matching occurrence; an unknown handler
                     // leaves the list as it was, and removing the only one leaves null.
                     var removed = (ApplicationEventListener) Delegate.Remove(seen, value);
                     snapshot = Interlocked.CompareExchange(ref m_listener, removed, seen);
                } while (!ReferenceEquals(snapshot, seen)); }
        }
    }
}
