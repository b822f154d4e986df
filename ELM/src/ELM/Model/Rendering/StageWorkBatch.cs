using System;
using System.Threading;

namespace ELM.Model.Rendering
{
    /// <summary>
    /// A set of work items of the same kind, claimed one index at a time, so several threads can share them.
    /// </summary>
    /// <remarks>
    /// Reset before the first hand-off of a batch.
    /// </remarks>
    internal sealed class StageWorkBatch
    {
        private readonly Action<int> m_work;

        private int m_count;
        private int m_next;
        private Exception? m_error;

        public StageWorkBatch(Action<int> work)
        {
            m_work = work ?? throw new ArgumentNullException(nameof(work));
        }

        public int Count
        {
            get { return m_count; }
        }

        public void Reset(int count)
        {
            m_count = count;
            m_next = 0;
            m_error = null;
        }

        /// <summary>
        /// Claims and runs items until none remain. The first exception is kept for the feed thread to surface; the remaining
        /// items are abandoned rather than run against whatever was left half-closed.
        /// </summary>
        public void Work()
        {
            int count = m_count;
            while (true)
            {
                // Each thread takes a distinct index; the counter keeps rising past the count,
                // which the check below absorbs.
                int index = Interlocked.Increment(ref m_next) - 1;
                if (index >= count)
                    return;

                try
                {
                    m_work(index);
                }
                catch (Exception e)
                {
                    // Only the first error is kept; later errors from other threads are dropped.
                    Interlocked.CompareExchange(ref m_error, e, null);
                    // Pushing the cursor to the end makes every other thread find nothing more to
                    // claim.
                    Volatile.Write(ref m_next, count);
                    return;
                }
            }
        }

        /// <summary>
        /// The error the batch stopped on, if any, cleared for the next use.
        /// </summary>
        public Exception? TakeError()
        {
            // Read and cleared without a lock, so it is meant to be called after all workers have
            // finished.
            Exception? error = m_error;
            m_error = null;
            return error;
        }
    }
}
