using System.Globalization;

namespace ELM.Model
{
    /// <summary>
    /// Single-stepping the paused renderer: decides whether an engine frame may
    /// run and counts the frames that were run while stepping.
    /// </summary>
    public sealed class EngineStepGate
    {
        /// <summary>
        /// Upper bound of one request.
        /// </summary>
        public const int MaxFramesPerRequest = 600;

        /// <summary>
        /// m_pending is read and changed from several threads only through Volatile and
        /// Interlocked; time is kept in microseconds so that frame lengths such as 1/60 s add up
        /// without rounding down to whole milliseconds.
        /// </summary>
        int m_pending;
        long m_completed;
        long m_steppedMicroseconds;

        /// <summary> Frames that still have to run (0 = not single-stepping). </summary>
        public int Pending => System.Threading.Volatile.Read(ref m_pending);

        /// <summary> Frames actually run in total (include only once the frame finished). </summary>
        public long CompletedSteps => System.Threading.Interlocked.Read(ref m_completed);

        /// <summary> Milliseconds covered by the frames run so far. </summary>
        public long SteppedMs => System.Threading.Interlocked.Read(ref m_steppedMicroseconds) / 1000;

        /// <summary> A new request, added to the frames still pending. </summary>
        public void Request(int frames)
        {
            if (frames < 1 || frames > MaxFramesPerRequest)
                throw new ArgumentOutOfRangeException(nameof(frames), frames, "frames must be between 1 and "
                    + MaxFramesPerRequest.ToString(CultureInfo.InvariantCulture));
            // Requests add up, so two requests of 600 leave 1200 pending; only each single request
            // is capped.
            System.Threading.Interlocked.Add(ref m_pending, frames);
        }

        /// <summary> Drops all pending steps. </summary>
        public void Cancel()
        {
            System.Threading.Interlocked.Exchange(ref m_pending, 0);
        }

        /// <summary>
        /// Start of one engine frame: may this frame run, and does it stand for
        /// a single step. Not paused, the frame runs normally. Paused with steps
        /// pending, the frame runs as a step. Paused with nothing pending the
        /// frame does not run at all.
        /// </summary>
        public bool TryEnterFrame(bool paused, out bool stepping)
        {
            stepping = false;
            if (!paused)
                return true;
            if (System.Threading.Volatile.Read(ref m_pending) <= 0)
                return false;
            stepping = true;
            return true;
        }

        /// <summary>
        /// End of one stepped frame: drop one pending step and count the covered
        /// time. The caller runs this only after a frame that finished.
        /// </summary>
        public void StepDone(int framesPerSecond)
        {
            // Each step counts one frame period: at 60 fps that is 16666 µs, so 60 steps give 999
            // ms. A rate of 0 or below counts as 1 fps.
            System.Threading.Interlocked.Add(ref m_steppedMicroseconds, 1000000L / System.Math.Max(1, framesPerSecond));
            int a;
            do
            {
                a = System.Threading.Volatile.Read(ref m_pending);
            }
            // The compare-exchange loop never takes the count below zero, so a Cancel between the
            // frame start and this call leaves 0, while the finished frame is still counted.
            while (a > 0 &&
                   System.Threading.Interlocked.CompareExchange(ref m_pending, a - 1, a) != a);
            System.Threading.Interlocked.Increment(ref m_completed);
        }
    }
}
