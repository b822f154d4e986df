using System;
using System.Threading;

namespace SnappyFiltering
{
    /// <summary>
    /// Runs an action once after a quiet period: every Defer restarts the wait, so a burst of
    /// edits ends in a single run. The action runs on the synchronization context that Create was
    /// called on (the UI thread for the views), or on a pool thread when there is none.
    /// </summary>
    public sealed class DeferredAction : IDisposable
    {
        private readonly Action m_action;
        private readonly SynchronizationContext m_context;
        private readonly Timer m_timer;

        private DeferredAction(Action action)
        {
            m_action = action;
            m_context = SynchronizationContext.Current;
            m_timer = new Timer(_ => run());
        }

        public static DeferredAction Create(Action action)
        {
            return new DeferredAction(action);
        }

        /// <summary>
        /// Schedules the action delay from now, dropping any run still pending.
        /// </summary>
        public void Defer(TimeSpan delay)
        {
            m_timer.Change(delay, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// A pending run is dropped.
        /// </summary>
        public void Dispose()
        {
            m_timer.Dispose();
        }

        private void run()
        {
            if (m_context != null)
            {
                m_context.Post(_ => m_action(), null);
            }
            else
            {
                m_action();
            }
        }
    }
}
