using System;
using System.Threading;

namespace ELM.Model.Integrity
{
    /// <summary>
    /// What the engine does once an integrity probe has failed: output frames are held for as
    /// long as the failure stands, counted in probe seconds.
    /// </summary>
    internal sealed class TamperResponse
    {
        public static readonly TamperResponse Shared = new TamperResponse();

        private int m_heldSeconds;

        /// <summary>Keeps the longer of the running and the new hold.</summary>
        public void Register(int seconds)
        {
            int current;
            do
            {
                current = Volatile.Read(ref m_heldSeconds);
                if (seconds <= current) return;
            }
            while (Interlocked.CompareExchange(ref m_heldSeconds, seconds, current) != current);
        }

        /// <summary>One probe second has passed.</summary>
        public void Tick()
        {
            int current;
            do
            {
                current = Volatile.Read(ref m_heldSeconds);
                if (current <= 0) return;
            }
            while (Interlocked.CompareExchange(ref m_heldSeconds, current - 1, current) != current);
        }

        /// <summary>Share of frames the engine holds: all of them while a failure stands.</summary>
        public double CurrentIntensity() => Volatile.Read(ref m_heldSeconds) > 0 ? 1.0 : 0.0;
    }
}
