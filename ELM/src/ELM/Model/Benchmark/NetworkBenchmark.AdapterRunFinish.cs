using System;
using System.Diagnostics;
using System.Threading;

namespace ELM.Model.Benchmark
{
    public static partial class NetworkBenchmark
    {
        private sealed partial class AdapterRun
        {
            /// <summary>
            /// Waits for the lanes until the watchdog time since <paramref name="sw"/> started, closes the socket
            /// (a lane still sending then ends), and sums the lanes into the adapter's result.
            /// </summary>
            public NicResult Finish(Stopwatch sw, int watchdogMs)
            {
                foreach (var thread in m_threads)
                    thread.Join(TimeSpan.FromMilliseconds(Math.Max(0, watchdogMs - sw.ElapsedMilliseconds)));
                m_socket?.Dispose();
                foreach (var thread in m_threads)
                    thread.Join(SEND_TIMEOUT_MS);

                var outcomes = new LaneOutcome[m_outcomes.Length];
                for (int i = 0; i < outcomes.Length; i++) outcomes[i] = Volatile.Read(ref m_outcomes[i]);
                var (pps, reason) = m_openFailure != null ? (0.0, m_openFailure) : CombineLanes(outcomes);
                return new NicResult
                {
                    Name = m_nic.Name,
                    Ip = m_nic.Ip,
                    LinkSpeedBps = m_nic.LinkSpeedBps,
                    MaxPps = pps,
                    MaxMbps = pps * FRAME_PAYLOAD_BYTES * 8 / 1_000_000.0,
                    SafePps = pps,
                    SaturationReason = reason,
                    Lanes = m_lanes,
                };
            }
        }
    }
}
