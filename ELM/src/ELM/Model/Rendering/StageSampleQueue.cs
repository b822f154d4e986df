using System;
using System.Threading;

namespace ELM.Model.Rendering
{
    /// <summary>
    /// One sample's stages in run order with a shared claim cursor. Every evaluator walks the same array, so a busy evaluator never strands stages in its own queue while another sits idle.
    /// </summary>
    /// <remarks>
    /// Reset with the sorted array plus the count to run; the array may be longer when stages were removed, and nothing past the count is ever reachable.
    /// </remarks>
    internal sealed class StageSampleQueue
    {
        private Stage[] m_stages = Array.Empty<Stage>();
        private int m_count;
        private int m_next;

        public void Reset(Stage[] stages, int count)
        {
            // The array is held by reference, not copied; the caller must not refill it until the
            // sample is drained.
            m_stages = stages;
            m_count = count;
            m_next = 0;
        }

        /// <summary>
        /// Claims the next stage in run order, or null once the sample is drained.
        /// </summary>
        /// <remarks>
        /// The counter keeps counting past the end, so every claim after the queue is drained returns null.
        /// </remarks>
        public Stage? TryClaim()
        {
            int index = Interlocked.Increment(ref m_next) - 1;
            // Bounded by the count, not the array length, so stale or cleared entries past it are
            // never returned.
            return index < m_count ? m_stages[index] : null;
        }
    }
}
