using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using ELM.Model.Media;
using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL;

namespace ELM.Model.Benchmark
{
    // Keeps a requested number of shader effects (GLSLMediaSource.Settings, optionally sliced into several planes) rendering. Each frame
    // renders every active effect through GLSLMediaSource.Settings.render, and a DataChange subscriber per slice copies the delivered
    // pixels out of the buffer; deliveries of the first slice are counted per effect.
    internal sealed class EffectLoad : IDisposable
    {
        private static readonly Lazy<DateTimeManager> s_dateTime = new Lazy<DateTimeManager>(() => new DateTimeManager());
        internal static DateTimeManager SharedDateTime => s_dateTime.Value;

        private readonly IReadOnlyList<string> m_shaders;
        private readonly int m_width, m_height, m_fps, m_planeBytes;
        private readonly bool m_onEngine;
        private readonly Func<bool> m_engineAwaitsEffectHost;
        private readonly List<Effect> m_effects = new List<Effect>();
        private readonly object m_lock = new object();
        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private int m_sliceCount, m_active;
        private bool m_disposed;

        private sealed class Effect
        {
            public GLSLMediaSource.Settings Settings;
            public byte[][] Copies;                         // one buffer per slice
            public long Delivered;
            public bool Active;
        }

        public EffectLoad(IReadOnlyList<string> shaders, int width, int height, int fps, int sliceCount = 1, Func<bool> engineAwaitsEffectHost = null)
        {
            if (shaders == null || shaders.Count == 0)
                throw new ArgumentException("An effect benchmark needs at least one shader.", "shaders");
            m_engineAwaitsEffectHost = engineAwaitsEffectHost;
            m_onEngine = engineAwaitsEffectHost != null;
            m_shaders = shaders;
            m_width = Math.Max(1, width); m_height = Math.Max(1, height); m_fps = Math.Max(1, fps);
            m_sliceCount = Math.Max(1, sliceCount);
            m_planeBytes = BitmapHelpers.Stride(m_width, System.Drawing.Imaging.PixelFormat.Format24bppRgb) * m_height;
        }

        public int Active { get { lock (m_lock) return m_active; } }

        public void SetActive(int count)
        {
            // SetActive only grows the pool; surplus effects are switched off but kept, so raising
            // the count again reuses their Settings and delivery counters instead of recreating
            // them.
            lock (m_lock)
            {
                if (m_disposed) return;
                count = Math.Max(0, count);
                while (m_effects.Count < count) m_effects.Add(create(m_effects.Count));
                for (int i = 0; i < m_effects.Count; i++)
                {
                    var e = m_effects[i];
                    var on = i < count;
                    // Only an effect that was running is released; calling notInUsed on one
                    // already off is avoided.
                    if (e.Active && !on) e.Settings.notInUsed();    // the Effect's own phase switches off
                    e.Active = on;
                }
                m_active = count;
            }
        }

        private Effect create(int index)
        {
            var s = new GLSLMediaSource.Settings
            {
                configuration = new Configuration(),
                dateTimeManager = SharedDateTime,
                width = m_width,
                height = m_height,
                shaderPath = m_shaders[index % m_shaders.Count],
                playRate = 1.0,
                targetFPS = m_fps,
                SliceCount = m_sliceCount
            };
            var effect = new Effect { Settings = s };
            if (m_sliceCount > 1)
                subscribeSlices(effect);
            else
            {
                effect.Copies = new[] { new byte[m_planeBytes] };
                s.data.DataChange += bd => consume(effect, 0, bd);
            }
            return effect;
        }

        // One DataChange subscriber per slice: a frame delivers one full buffer per slice.
        private void subscribeSlices(Effect effect)
        {
            var s = effect.Settings;
            s.SliceCount = m_sliceCount;
            s.ensureSliceData();
            effect.Copies = new byte[m_sliceCount][];
            for (int k = 0; k < m_sliceCount; k++)
            {
                var slice = k;
                effect.Copies[k] = new byte[m_planeBytes];
                s.sliceData[k].DataChange += bd => consume(effect, slice, bd);
            }
        }

        // Mid-run slice-count change: every running effect releases its Settings (notInUsed), all effects are switched off and
        // re-subscribed for the new slice count. No-op for single-slice workloads.
        public void Reslice(int sliceCount)
        {
            lock (m_lock)
            {
                // A workload built with one slice never becomes sliced, and a count of one or less
                // never un-slices one, so single-slice effects keep their lone DataChange
                // subscriber.
                if (m_disposed || sliceCount <= 1 || sliceCount == m_sliceCount || m_sliceCount <= 1) return;   // non-screen workloads stay single-slice
                foreach (var e in m_effects)
                {
                    if (e.Active) e.Settings.notInUsed();
                    e.Active = false;
                }
                // All effects are off after a reslice; the caller must call SetActive again to
                // resume rendering.
                m_active = 0;
                m_sliceCount = sliceCount;
                // Every effect is re-subscribed, including ones beyond the active count, so each
                // already matches the new slice count when SetActive turns it back on.
                foreach (var e in m_effects) subscribeSlices(e);
            }
        }

        private void consume(Effect effect, int plane, BitmapData data)
        {
            var ptr = data.BitmapDataPtr;
            // A delivery without a buffer is neither copied nor counted.
            if (ptr == IntPtr.Zero) return;
            // Exactly one plane is copied, Stride(width, 24bpp) * height bytes; for a width of 10
            // the stride pads 30 bytes to 32, so a 10x4 plane copies 128 bytes.
            Marshal.Copy(ptr, effect.Copies[plane], 0, m_planeBytes);    // the render-path consumer of the delivered frame
            // Only the first slice counts, so a frame split into N slices adds one delivery rather
            // than N.
            if (plane == 0) Interlocked.Increment(ref effect.Delivered);
        }

        public void Frame(long tick)
        {
            lock (m_lock)
            {
                if (m_disposed) return;
                var delta = 1.0 / m_fps;
                var ms = m_clock.ElapsedMilliseconds;
                // Only the first m_active effects render; SetActive keeps the active ones at the
                // front of the list.
                for (int i = 0; i < m_active; ++i)
                {
                    // set the frame's tick and time on the settings, then render.
                    var s = m_effects[i].Settings;
                    // Time is derived from the tick, not the wall clock: at 30 fps tick 45 gives
                    // 1.5 seconds, so effects see an even timeline even when frames run late.
                    s.time = tick * delta;
                    s.tick = (int)tick;
                    s.deltaSeconds = delta;
                    s.realTimeMs = ms;
                    s.render();
                }
            }
        }

        public long[] Delivered()
        {
            lock (m_lock)
            {
                // The result is indexed like the active effects, so before/after arrays from two
                // calls line up for SlowestFps as long as the active count did not shrink in
                // between.
                var d = new long[m_active];
                for (int i = 0; i < m_active; i++) d[i] = Interlocked.Read(ref m_effects[i].Delivered);
                return d;
            }
        }

        // The first error (or else warning) any effect's status reports, null when none.
        public string FirstProblem()
        {
            // All effects are scanned, inactive ones included, so a problem from a switched-off
            // effect is still reported.
            lock (m_lock)
                foreach (var e in m_effects)
                {
                    var ev = e.Settings.status.Error ?? e.Settings.status.Warning;
                    if (ev != null) return ev.Title + (ev.Exception != null ? " - " + ev.Exception.GetType().Name + " - " + ev.Exception.Message : "");
                }
            return null;
        }

        // The worst effect's realized fps over a delta. A short or empty `before` reads as zero deliveries for the missing entries
        // (an effect created mid-window).
        public static double SlowestFps(long[] before, long[] after, double seconds)
        {
            if (after == null || after.Length == 0 || seconds <= 0) return 0;
            // With a non-empty after array the loop always lowers this, so MaxValue is never
            // returned.
            var low = double.MaxValue;
            for (int i = 0; i < after.Length; i++)
            {
                var was = before != null && i < before.Length ? before[i] : 0;
                // For example 300 deliveries before and 540 after over 8 seconds gives 30 fps.
                var rate = (after[i] - was) / seconds;
                if (rate < low) low = rate;
            }
            return low;
        }

        public void Dispose()
        {
            lock (m_lock)
            {
                if (m_disposed) return;
                m_disposed = true;
                foreach (var e in m_effects)
                    try { e.Settings.Dispose(); } catch { }
                m_effects.Clear();
                m_active = 0;
            }
            // Called outside the lock, after every effect's Settings has been disposed.
            try { GLSLMediaSource.Settings.disposeUnassignedRenderers(); } catch { }
        }
    }
}
