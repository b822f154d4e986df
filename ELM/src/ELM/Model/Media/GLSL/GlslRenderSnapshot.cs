using System.Globalization;

namespace ELM.Model.Media.GLSL
{
    /// <summary>One drained window of the renderer's per-cycle timings.</summary>
    public sealed class GlslRenderSnapshot
    {
        /// <summary>The quiet-window value (no cycles that window).</summary>
        public static readonly GlslRenderSnapshot Empty
          = new GlslRenderSnapshot(0, 0, 0, 0, 0, 0, 0, 0);

        /// <summary>
        /// The lock figures default to 0 so callers without lock timing can leave them out.
        /// </summary>
        internal GlslRenderSnapshot(
          int frames,
          double planesPerFrame,
          double drawMs,
          double mapWaitMs,
          double deliverMs,
          double busyMsPerSecond,
          double interopPlanesPerFrame,
          double readbackPlanesPerFrame,
          double wglLockMsPerSecond = 0,
          double wglLockMaxMs = 0)
        {
            // Values are stored as given, with no range checks; the stats class always passes the
            // means it has already computed.
            WglLockMsPerSecond = wglLockMsPerSecond;
            WglLockMaxMs = wglLockMaxMs;
            Frames = frames;
            PlanesPerFrame = planesPerFrame;
            DrawMs = drawMs;
            MapWaitMs = mapWaitMs;
            DeliverMs = deliverMs;
            BusyMsPerSecond = busyMsPerSecond;
            InteropPlanesPerFrame = interopPlanesPerFrame;
            ReadbackPlanesPerFrame = readbackPlanesPerFrame;
        }

        /// <summary>Cycles that produced a frame this window (> 0; the quiet window is published as Empty).</summary>
        public int Frames { get; }

        /// <summary>Mean planes drawn per cycle.</summary>
        public double PlanesPerFrame { get; }

        /// <summary>Per-cycle mean of the shader draw pass.</summary>
        public double DrawMs { get; }

        /// <summary>Per-cycle mean of the fetch+map+copy wait — the GPU stall proxy.</summary>
        public double MapWaitMs { get; }

        /// <summary>Per-cycle mean of the hand-off to the downstream consumer.</summary>
        public double DeliverMs { get; }

        /// <summary>Combined per-second busy load (draw + map-wait + deliver) over the window.</summary>
        public double BusyMsPerSecond { get; }

        /// <summary>Interop planes per cycle.</summary>
        public double InteropPlanesPerFrame { get; }

        /// <summary>Readback planes per cycle.</summary>
        public double ReadbackPlanesPerFrame { get; }

        /// <summary>Per-second total ms the render thread waited on the shared-context lock.</summary>
        public double WglLockMsPerSecond { get; }

        /// <summary>Worst single shared-context lock wait this window, in ms.</summary>
        public double WglLockMaxMs { get; }

        /// <summary>The gpu-health log line.</summary>
        public string ToLogString()
        {
            // Invariant culture keeps the decimal point fixed, so the log line parses the same
            // whatever the user's locale.
            var c = CultureInfo.InvariantCulture;
            return "GLSL gpu-health: frames=" + Frames.ToString(c)
              + " planesPerFrame=" + PlanesPerFrame.ToString("F1", c)
              + " drawMs=" + DrawMs.ToString("F3", c)
              + " mapWaitMs=" + MapWaitMs.ToString("F3", c)
              + " deliverMs=" + DeliverMs.ToString("F3", c)
              + " busyMsPerSecond=" + BusyMsPerSecond.ToString("F1", c)
              + global::awe.jlw(191028)
              + (InteropPlanesPerFrame > 0
                ? " interopPlanesPerFrame=" + InteropPlanesPerFrame.ToString("F1", c)
                  + " readbackPlanesPerFrame=" + ReadbackPlanesPerFrame.ToString("F1", c)
                  + " wglLockMsPerSecond=" + WglLockMsPerSecond.ToString("F3", c)
                  + " wglLockMaxMs=" + WglLockMaxMs.ToString("F3", c)
                  + global::awe.jlw(191188)
                : "");
        }
    }
}
