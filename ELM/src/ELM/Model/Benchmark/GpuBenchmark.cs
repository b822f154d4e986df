/*
 * Probes the GPU with offscreen GL contexts and measures two kinds of capacity: how many shader
 * effects can run at once, and how many blended full-frame quads can be drawn. Run starts a
 * dedicated thread that runs RunOnGlThread. That thread resolves the shader library, reads driver
 * strings, times one probe compile to decide availability, and then, if enabled, runs the
 * blended-quad pass on its own context. After that thread joins within a hard deadline, Run
 * performs the effect ramp on the calling thread for each configured resolution. Time limits come
 * from Options through TotalBudgetMs and BlendPassBudgetMs, and one cancellation token is passed
 * through every stage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SharpGL;
using SharpGL.Shaders;
using SharpGL.VertexBuffers;
using ELM.Model.Media.GLSL;

namespace ELM.Model.Benchmark
{
    public static class GpuBenchmark
    {
        /// <summary>
        /// OpenGL query names passed to SafeGetString and SafeGetInteger in RunOnGlThread to fill
        /// the driver fields of the result.
        /// </summary>
        private const uint GL_VENDOR = 0x1F00;
        private const uint GL_RENDERER = 0x1F01;
        private const uint GL_VERSION = 0x1F02;
        private const uint GL_MAX_TEXTURE_SIZE = 0x0D33;

        /// <summary>
        /// Default ramp resolution, also used as the fallback when Options.Resolutions is null or
        /// empty.
        /// </summary>
        public const int EFFECT_MAX_WIDTH = 800;
        public const int EFFECT_MAX_HEIGHT = 600;
        public const string EFFECT_MAX_RESOLUTION_NAME = "max effect size";

        /// <summary>
        /// Blend pass render size, and the edge of each square RGBA slice texture. A 256 edge gives
        /// 256*256*4 = 262144 bytes per upload.
        /// </summary>
        public const int BLEND_PASS_WIDTH = 1280;
        public const int BLEND_PASS_HEIGHT = 720;
        public const int BLEND_SLICE_TEXTURE_SIZE = 256;
        /// <summary>
        /// Written to iAlpha. With SRC_ALPHA / ONE_MINUS_SRC_ALPHA blending, each quad is mixed
        /// half over whatever earlier quads left in the framebuffer.
        /// </summary>
        private const float BLEND_QUAD_ALPHA = 0.5f;
        /// <summary>
        /// Samples the slice at gl_FragCoord.xy / iResolution, so the 256x256 texture is stretched
        /// over the whole 1280x720 target. Output alpha is the uniform, not the texel's alpha.
        /// </summary>
        private const string BLEND_FRAGMENT_SHADER =
            "#version 330 core\n\n" +
            "uniform sampler2D iSlice;\n" +
            "uniform vec2 iResolution;\n" +
            "uniform float iAlpha;\n" +
            "out vec4 fragColor;\n\n" +
            "void main(void) {\n" +
            "    fragColor = vec4(texture(iSlice, gl_FragCoord.xy / iResolution).rgb, iAlpha);\n" +
            "}\n";
        /// <summary>
        /// Quad counts used when Options.BlendQuadCounts is null or empty. They are measured in
        /// array order, and the largest entry sets how many textures are allocated.
        /// </summary>
        public static readonly int[] DEFAULT_BLEND_QUAD_COUNTS = new[] { 2, 8, 16, 24 };

        /// <summary>
        /// A named width and height to ramp at. RunEffectRamp skips null entries and entries with a
        /// non-positive width or height.
        /// </summary>
        public class Resolution
        {
            public string Name;
            public int Width;
            public int Height;
            public Resolution() { }
            public Resolution(string name, int w, int h) { Name = name; Width = w; Height = h; }
        }

        /// <summary>
        /// Tuning knobs for Run. FpsThreshold is rounded to a whole target rate of at least 1.
        /// PassRatio is clamped to [0,1] and scales that target into the pass rate. MaxShaders caps
        /// the search and is raised to at least 1. MaxTotalDurationMs is the ramp budget, floored
        /// at 1000. BlendBudgetMs is added to the total, and negative values count as 0.
        /// BlendMeasureWindowMs is floored at 30. A non-empty ShaderPath replaces the built-in
        /// library with that single file.
        /// </summary>
        public class Options
        {
            public Resolution[] Resolutions = new[] { new Resolution("max effect size", EFFECT_MAX_WIDTH, EFFECT_MAX_HEIGHT) };
            public string ShaderPath;
            public double FpsThreshold = 30.0;
            public double PassRatio = 0.95;
            public int MaxShaders = 128;
            public int MaxTotalDurationMs = 9000;
            public int MeasureWindowMs = 1000;
            public bool MeasureShaderRamp = true;
            public bool MeasureBlendThroughput = true;
            public int BlendBudgetMs = 3000;
            public int BlendMeasureWindowMs = 150;
            public int[] BlendQuadCounts = null;
        }

        /// <summary>
        /// Outcome for one resolution. MaxShaders is the largest passing count, Fps is the rate
        /// measured at that count, and StopReason says why the search ended.
        /// </summary>
        public class ResolutionResult
        {
            public string Resolution;
            public int Width;
            public int Height;
            public int MaxShaders;
            public double Fps;
            public string StopReason;
        }

        /// <summary>
        /// One blend measurement. MsPerFrame is 1000 / Fps, so 50 fps gives 20 ms.
        /// </summary>
        public class BlendSample
        {
            public int Quads;
            public double Fps;
            public double MsPerFrame;
        }

        /// <summary>
        /// Measured becomes true only when the fitted PixelsPerSecond is positive. Samples keeps
        /// every count that measured successfully, in measuring order, even when a later count ends
        /// the pass.
        /// </summary>
        public class BlendThroughputResult
        {
            public bool Measured;
            public int Width;
            public int Height;
            public int MaxQuads;
            public double Fps;
            public double PixelsPerSecond;
            public string StopReason = "not measured";
            public List<BlendSample> Samples = new List<BlendSample>();
        }

        /// <summary>
        /// Combined result. When GpuAvailable is false, UnavailableReason says which stage failed
        /// and the measurement fields keep their defaults.
        /// </summary>
        public class GpuBenchmarkResult
        {
            public bool GpuAvailable = false;
            public string Renderer = "";
            public string Vendor = "";
            public string Version = "";
            public int MaxTextureSize;
            public double ShaderCompileMs;
            public int DistinctShadersUsed;
            public List<string> ShaderNames = new List<string>();
            public List<ResolutionResult> PerResolution = new List<ResolutionResult>();
            public BlendThroughputResult BlendThroughput;
            public string UnavailableReason = "";
            public System.DateTime TimestampUtc;
        }

        /// <summary>
        /// With defaults this is max(1000, 9000) + 3000 = 12000 ms. Null options give 1000. Run
        /// adds 4000 ms on top to get its join deadline.
        /// </summary>
        public static int TotalBudgetMs(Options options)
        {
            if (options == null) return 1000;
            int budget = System.Math.Max(1000, options.MaxTotalDurationMs);
            if (options.MeasureBlendThroughput) budget += BlendPassBudgetMs(options);
            return budget;
        }

        /// <summary>
        /// Null options give 0 and negative budgets are clamped to 0, so a zero budget ends the
        /// blend pass at its first check.
        /// </summary>
        public static int BlendPassBudgetMs(Options options)
        {
            return options == null ? 0 : System.Math.Max(0, options.BlendBudgetMs);
        }

        /// <summary>
        /// True once either limit is reached: the blend pass's own budget, or the overall total
        /// measured on the stopwatch started in RunOnGlThread, which already includes the probe
        /// compile time.
        /// </summary>
        public static bool BlendPassOutOfTime(Options options, long passElapsedMs, long overallElapsedMs)
        {
            return passElapsedMs >= BlendPassBudgetMs(options) || overallElapsedMs >= TotalBudgetMs(options);
        }

        /// <summary>
        /// Never throws for GL failures. Timeouts, exceptions from the GL thread and unavailability
        /// are all reported through GpuAvailable and UnavailableReason. Null options are replaced
        /// by defaults.
        /// </summary>
        public static GpuBenchmarkResult Run(Options options, System.DateTime timestampUtc, CancellationToken cancellationToken)
        {
            if (options == null) options = new Options();

            // Preset to the timeout reason so that the early return after a failed Join already
            // carries it.
            var result = new GpuBenchmarkResult { TimestampUtc = timestampUtc, GpuAvailable = false, UnavailableReason = "timeout: GL thread did not respond" };

            GpuBenchmarkResult captured = null;
            System.Exception threadError = null;

            // captured and threadError are written only by this thread, and Run reads them only
            // after Join succeeds, which orders those writes before the reads.
            var glThread = new Thread(() =>
            {
                try
                {
                    captured = RunOnGlThread(options, timestampUtc, cancellationToken);
                }
                catch (System.Exception ex)
                {
                    threadError = ex;
                }
            });
            // A background thread cannot keep the process alive if Join times out. On timeout the
            // thread is abandoned, not stopped.
            glThread.IsBackground = true;
            glThread.Name = "ELM-GpuBenchmark";
            glThread.Start();

            // With default options this is 12000 + 4000 = 16000 ms before the GL thread is given
            // up on.
            int hardWait = TotalBudgetMs(options) + 4000;
            if (!glThread.Join(hardWait))
            {
                result.GpuAvailable = false;
                result.UnavailableReason = "timeout: GL thread did not respond";
                return result;
            }
            if (threadError != null)
            {
                result.GpuAvailable = false;
                result.UnavailableReason = "GL thread threw " + threadError.GetType().Name + ": " + threadError.Message;
                return result;
            }

            result = captured ?? result;
            // The effect ramp runs on the calling thread after the GL thread has finished, and
            // only when the probe compile succeeded.
            if (result.GpuAvailable && options.MeasureShaderRamp)
            {
                RunEffectRamp(result, options, cancellationToken);
            }
            return result;
        }

        /// <summary>
        /// Re-resolves the library; if that throws or yields nothing, it returns silently and
        /// PerResolution stays empty. The linked token fires when the parent is cancelled or after
        /// the ramp budget elapses. The overall stopwatch is shared across resolutions, so later
        /// resolutions get whatever time earlier ones left.
        /// </summary>
        private static void RunEffectRamp(GpuBenchmarkResult result, Options options, CancellationToken parent)
        {
            List<string> library;
            try { library = ResolveShaderLibrary(options); }
            catch { library = new List<string>(); }
            if (library.Count == 0) return;

            Resolution[] resolutions = options.Resolutions != null && options.Resolutions.Length > 0
                ? options.Resolutions
                : new[] { new Resolution("max effect size", EFFECT_MAX_WIDTH, EFFECT_MAX_HEIGHT) };

            int budgetMs = System.Math.Max(1000, options.MaxTotalDurationMs);
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(parent))
            {
                linked.CancelAfter(budgetMs);
                var overall = System.Diagnostics.Stopwatch.StartNew();
                foreach (var resolution in resolutions)
                {
                    if (linked.IsCancellationRequested) break;
                    if (resolution == null || resolution.Width <= 0 || resolution.Height <= 0) continue;
                    var r = RampResolution(library, resolution, options, overall, budgetMs, linked.Token);
                    // The default reason is reworded only when the caller did not cancel, marking
                    // that the largest passing count found so far was kept.
                    if (r.StopReason == "GL thread did not respond" && !parent.IsCancellationRequested)
                        r.StopReason = "effect ramp stuck — held the largest passing count";
                    result.PerResolution.Add(r);
                }
            }
        }

        /// <summary>
        /// Steps run in a fixed order: resolve the library, create a 64x64 context, read the driver
        /// strings, compile the first shader as a probe, destroy the context, then run the blend
        /// pass on a new context. Returns early with a reason at the first failing step, before any
        /// blend pass.
        /// </summary>
        private static GpuBenchmarkResult RunOnGlThread(Options options, System.DateTime timestampUtc, CancellationToken cancellationToken)
        {
            var result = new GpuBenchmarkResult { TimestampUtc = timestampUtc, GpuAvailable = false };

            List<string> library;
            try { library = ResolveShaderLibrary(options); }
            catch (System.Exception ex)
            {
                result.UnavailableReason = "shader library unreadable: " + ex.Message;
                return result;
            }
            if (library == null || library.Count == 0)
            {
                result.UnavailableReason = "no shader files found (program folder and built-ins both empty)";
                return result;
            }
            // Counts every library entry, although only the first one is compiled here.
            // ShaderNames keeps file names only.
            result.DistinctShadersUsed = library.Count;
            result.ShaderNames = library.Select(System.IO.Path.GetFileName).ToList();

            string primaryShader = library[0];
            if (string.IsNullOrEmpty(primaryShader))
            {
                result.UnavailableReason = "no shader files found (program folder and built-ins both empty)";
                return result;
            }

            var overall = System.Diagnostics.Stopwatch.StartNew();

            GLSLOpenGL gl = null;
            try
            {
                try
                {
                    gl = new GLSLOpenGL();
                    gl.Create(64, 64, false);

                    // The safe getters fall back to "" or 0, so a query the driver rejects does
                    // not mark the GPU unavailable.
                    result.Renderer = SafeGetString(gl, GL_RENDERER);
                    result.Vendor = SafeGetString(gl, GL_VENDOR);
                    result.Version = SafeGetString(gl, GL_VERSION);
                    result.MaxTextureSize = SafeGetInteger(gl, GL_MAX_TEXTURE_SIZE);

                    // The timed span covers all of ShaderScene construction at 64x64, not just the
                    // GLSL compile.
                    var compileSw = System.Diagnostics.Stopwatch.StartNew();
                    ShaderScene probe = null;
                    try
                    {
                        probe = new ShaderScene(primaryShader, 64, 64, gl);
                        compileSw.Stop();
                        result.ShaderCompileMs = compileSw.Elapsed.TotalMilliseconds;
                        // The only place GpuAvailable becomes true. It also clears the preset
                        // reason.
                        result.GpuAvailable = true;
                        result.UnavailableReason = "";
                    }
                    catch (System.Exception ex)
                    {
                        compileSw.Stop();
                        result.GpuAvailable = false;
                        result.UnavailableReason = "shader compile failed: " + ex.Message;
                    }
                    finally { try { probe?.Dispose(); } catch { } }
                }
                catch (System.Exception ex)
                {
                    result.GpuAvailable = false;
                    result.UnavailableReason = "GL_CONTEXT_FAILED: " + ex.Message;
                }
            }
            finally
            {
                // The probe context is destroyed before the blend pass, which creates its own
                // 1280x720 context.
                try { gl?.Destroy(); } catch { }
            }

            if (!result.GpuAvailable)
            {
                return result;
            }

            if (options.MeasureBlendThroughput)
            {
                // Receives the stopwatch started before context creation, so probe time counts
                // against the total budget checked by BlendPassOutOfTime.
                result.BlendThroughput = RampBlendedQuads(options, overall, cancellationToken);
            }

            return result;
        }

        /// <summary>
        /// With FpsThreshold 30, MeasureWindowMs 1000 and PassRatio 0.95: fps = 30, measureFrames =
        /// 30, warmupFrames = 15, and passFps = 28.5. One EffectLoad and one FramePacer are shared
        /// by every count tried. The search callback returns null to abort, or returns whether the
        /// count passed, and fpsAt records each measured rate by count.
        /// </summary>
        private static ResolutionResult RampResolution(List<string> library, Resolution res, Options options, System.Diagnostics.Stopwatch overall, int totalBudgetMs, CancellationToken cancellationToken)
        {
            // This default reason survives only if the search result supplies it. An exception
            // replaces it with the load failure reason.
            var r = new ResolutionResult { Resolution = res.Name, Width = res.Width, Height = res.Height, MaxShaders = 0, Fps = 0.0, StopReason = "GL thread did not respond" };
            int fps = System.Math.Max(1, (int)System.Math.Round(options.FpsThreshold));
            int measureFrames = MeasureFramesFor(options.MeasureWindowMs, fps);
            int warmupFrames = System.Math.Max(5, measureFrames / 2);
            double passFps = fps * System.Math.Max(0.0, System.Math.Min(1.0, options.PassRatio));
            var fpsAt = new Dictionary<int, double>();
            string abortReason = null;
            try
            {
                using (var load = new EffectLoad(library, res.Width, res.Height, fps, 1, null))
                using (var pacer = new FramePacer(fps, load.Frame))
                {
                    pacer.Start();
                    // Each probe checks cancellation and the shared budget before measuring. A
                    // negative measurement means a timeout or cancellation, not a rate.
                    var outcome = CapacitySearch.LargestPassing(System.Math.Max(1, options.MaxShaders), count =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            abortReason = "cancelled";
                            return null;
                        }
                        if (overall.ElapsedMilliseconds >= totalBudgetMs)
                        {
                            abortReason = "time budget exhausted";
                            return null;
                        }
                        double measured = MeasureEffects(load, pacer, count, warmupFrames, measureFrames, fps, cancellationToken);
                        if (measured < 0.0)
                        {
                            abortReason = cancellationToken.IsCancellationRequested ? "cancelled" : "measurement failed";
                            return null;
                        }
                        fpsAt[count] = measured;
                        return measured >= passFps;
                    });

                    r.MaxShaders = outcome.Largest;
                    // The search only reports "aborted"; the callback's local reason says why. It
                    // is null only if the search aborted without the callback setting one.
                    r.StopReason = outcome.StopReason != "aborted"
                        ? outcome.StopReason
                        : abortReason ?? "aborted";

                    double fpsAtOne, fpsAtMax;
                    // When no count passed but count 1 was measured, MaxShaders is reported as 1
                    // with its below-threshold rate instead of 0.
                    if (r.MaxShaders == 0 && fpsAt.TryGetValue(1, out fpsAtOne))
                    {
                        r.MaxShaders = 1;
                        r.Fps = fpsAtOne;
                    }
                    else if (r.MaxShaders > 0)
                    {
                        // The rate is 0 when no measurement was stored for the reported count.
                        r.Fps = fpsAt.TryGetValue(r.MaxShaders, out fpsAtMax) ? fpsAtMax : 0.0;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception type name is kept in the reason.
                r.StopReason = "effect load failed: " + ex.GetType().Name;
            }
            return r;
        }

        /// <summary>
        /// For example, 1000 ms at 30 fps gives 30 frames. 100 ms at 30 fps would round to 3, so it
        /// is raised to 10. A negative window counts as 0 and also yields 10.
        /// </summary>
        internal static int MeasureFramesFor(int windowMs, int fps)
        {
            return System.Math.Max(10, (int)System.Math.Round(System.Math.Max(0, windowMs) * fps / 1000.0));
        }

        /// <summary>
        /// Activates count effects, then waits until every delivered counter is non-zero. The
        /// startup limit is 15000 + 500 per effect, so 8 effects get 19000 ms. It then lets warmup
        /// frames pass, and reports EffectLoad.SlowestFps from the two snapshots taken around the
        /// measured frames. Returns -1 on startup timeout or when a paced wait fails.
        /// </summary>
        internal static double MeasureEffects(EffectLoad load, FramePacer pacer, int count, int warmupFrames, int measureFrames, int fps, CancellationToken cancellationToken)
        {
            load.SetActive(count);
            // Integer division: 30 fps gives 33 ms. Each later wait allows three times the nominal
            // span plus 2000 ms, so 30 frames may take 30*33*3 + 2000 = 4970 ms.
            int frameMs = 1000 / System.Math.Max(1, fps);
            int startupLimitMs = 15000 + count * 500;
            var startup = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                long[] delivered = load.Delivered();
                bool allStarted = true;
                foreach (long frames in delivered)
                {
                    if (frames == 0L) { allStarted = false; break; }
                }
                if (allStarted) break;
                if (startup.ElapsedMilliseconds >= startupLimitMs) return -1.0;
                // Each poll lets one paced frame pass, allowing four frame times plus a second
                // before giving up.
                if (!pacer.WaitFrames(1, frameMs * 4 + 1000, cancellationToken)) return -1.0;
            }

            if (!pacer.WaitFrames(warmupFrames, warmupFrames * frameMs * 3 + 2000, cancellationToken)) return -1.0;
            long[] before = load.Delivered();
            var window = System.Diagnostics.Stopwatch.StartNew();
            if (!pacer.WaitFrames(measureFrames, measureFrames * frameMs * 3 + 2000, cancellationToken)) return -1.0;
            long[] after = load.Delivered();
            return EffectLoad.SlowestFps(before, after, window.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Draws unpaced for a warm-up of min(windowMs/3, 60) ms, then splits the rest into four
        /// bands of at least 10 ms and takes the median band rate. For windowMs 150: warm-up 50,
        /// measure 100, bands of 25. underrun is set when drawFrame returns false; during warm-up
        /// the method then returns 0.
        /// </summary>
        private static double MeasureFrameRate(System.Func<int, bool> drawFrame, int windowMs, CancellationToken cancellationToken, out bool underrun)
        {
            int warmupMs = System.Math.Min(windowMs / 3, 60);
            int frameIndex = 0;
            underrun = false;
            if (warmupMs > 0)
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (clock.ElapsedMilliseconds < warmupMs)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    if (!drawFrame(frameIndex)) { underrun = true; break; }
                    frameIndex++;
                }
                if (underrun) return 0.0;
            }

            int measureMs = System.Math.Max(30, windowMs - warmupMs);
            int bandMs = System.Math.Max(10, measureMs / 4);
            var bandFps = new List<double>(4);
            int totalFrames = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            for (int band = 0; band < 4; band++)
            {
                if (cancellationToken.IsCancellationRequested) break;
                int bandFrames = 0;
                var bandClock = System.Diagnostics.Stopwatch.StartNew();
                while (bandClock.ElapsedMilliseconds < bandMs)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    if (!drawFrame(frameIndex)) { underrun = true; break; }
                    bandFrames++;
                    totalFrames++;
                    frameIndex++;
                }
                bandClock.Stop();
                if (underrun) break;
                double bandSeconds = System.Math.Max(1e-6, bandClock.Elapsed.TotalSeconds);
                bandFps.Add(bandFrames / bandSeconds);
            }
            sw.Stop();

            // The median needs two completed bands. With fewer, for example after an early cancel
            // or underrun, the overall frames-per-second over the measuring span is used instead.
            if (bandFps.Count >= 2)
            {
                return Median(bandFps);
            }
            double secs = System.Math.Max(1e-6, sw.Elapsed.TotalSeconds);
            return totalFrames / secs;
        }

        /// <summary>
        /// Draws growing numbers of alpha-blended full-frame quads on a 1280x720 context and
        /// records each count's frame rate. It stops at the first cancellation, budget limit,
        /// underrun or zero rate. Cancellation is reported as "display busy". Pixel throughput is
        /// fitted from the samples unless an underrun or an unavailable measurement ended the pass.
        /// </summary>
        private static BlendThroughputResult RampBlendedQuads(Options options, System.Diagnostics.Stopwatch overall, CancellationToken cancellationToken)
        {
            var pass = System.Diagnostics.Stopwatch.StartNew();
            var result = new BlendThroughputResult
            {
                Width = BLEND_PASS_WIDTH,
                Height = BLEND_PASS_HEIGHT,
                StopReason = "blend budget exhausted"
            };

            int[] counts = options.BlendQuadCounts != null && options.BlendQuadCounts.Length > 0
                ? options.BlendQuadCounts
                : DEFAULT_BLEND_QUAD_COUNTS;
            // Only the largest entry matters here. It decides the texture count, so every n in
            // counts fits within textures.
            int maxCount = 0;
            foreach (int c in counts) if (c > maxCount) maxCount = c;
            if (maxCount < 1)
            {
                result.StopReason = "no blend quads to measure";
                return result;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                result.StopReason = "display busy";
                return result;
            }

            if (BlendPassOutOfTime(options, pass.ElapsedMilliseconds, overall.ElapsedMilliseconds))
            {
                // Returns with the preset "blend budget exhausted" reason and no samples.
                return result;
            }

            int measureMs = System.Math.Max(30, options.BlendMeasureWindowMs);

            int texSize = System.Math.Max(1, BLEND_SLICE_TEXTURE_SIZE);
            // 256*256*4 = 262144 bytes. Each byte is the low 8 bits of its own index, giving
            // non-uniform texture content.
            var slicePixels = new byte[texSize * texSize * 4];
            for (int i = 0; i < slicePixels.Length; i++) slicePixels[i] = (byte)(i & 0xFF);

            GLSLOpenGL gl = null;
            ShaderProgram program = null;
            VertexBufferArray quad = null;
            uint[] textures = null;
            try
            {
                gl = new GLSLOpenGL();
                gl.Create(result.Width, result.Height, false);
                // Standard alpha blending makes each quad read and mix with what is beneath it,
                // which is the cost this pass measures.
                gl.Enable(OpenGL.GL_BLEND);
                gl.BlendFunc(OpenGL.GL_SRC_ALPHA, OpenGL.GL_ONE_MINUS_SRC_ALPHA);

                program = new ShaderProgram();
                try
                {
                    // Attribute locations 0 and 1 match the buffer indices that
                    // CreateFullViewportQuad fills.
                    program.Create(gl, BuiltInShaders.VertexShader, BLEND_FRAGMENT_SHADER,
                        new Dictionary<uint, string> { { 0, "inPosition" }, { 1, "inCoord" } });
                    program.AssertValid(gl);
                }
                catch (System.Exception ex)
                {
                    result.StopReason = "blend shader failed to compile: " + ex.GetType().Name;
                    return result;
                }

                // The program and the quad stay bound for the whole pass; DrawBlendedFrame binds
                // only textures and relies on this.
                program.Bind(gl);
                quad = CreateFullViewportQuad(gl);
                quad.Bind(gl);

                int alphaUniform = program.GetUniformLocation(gl, "iAlpha");
                int resUniform = program.GetUniformLocation(gl, "iResolution");
                int sliceUniform = program.GetUniformLocation(gl, "iSlice");
                // Uniforms the driver removed or never found return -1 and are skipped.
                if (resUniform != -1) gl.Uniform2(resUniform, (float)result.Width, (float)result.Height);
                if (sliceUniform != -1) gl.Uniform1(sliceUniform, 0);
                if (alphaUniform != -1) gl.Uniform1(alphaUniform, BLEND_QUAD_ALPHA);

                // One texture per quad up to the largest count, each given storage and filtering
                // once here.
                textures = new uint[maxCount];
                gl.GenTextures(maxCount, textures);
                for (int i = 0; i < maxCount; i++)
                {
                    gl.ActiveTexture(OpenGL.GL_TEXTURE0);
                    gl.BindTexture(OpenGL.GL_TEXTURE_2D, textures[i]);
                    gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MIN_FILTER, (int)OpenGL.GL_LINEAR);
                    gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MAG_FILTER, (int)OpenGL.GL_LINEAR);
                    gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_S, (int)OpenGL.GL_CLAMP_TO_EDGE);
                    gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_T, (int)OpenGL.GL_CLAMP_TO_EDGE);
                    gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0, OpenGL.GL_RGBA, texSize, texSize, 0,
                        OpenGL.GL_BGRA, OpenGL.GL_UNSIGNED_BYTE, slicePixels);
                }

                bool completed = true;
                foreach (int n in counts)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.StopReason = "display busy";
                        completed = false;
                        break;
                    }
                    if (BlendPassOutOfTime(options, pass.ElapsedMilliseconds, overall.ElapsedMilliseconds))
                    {
                        result.StopReason = "blend budget exhausted";
                        completed = false;
                        break;
                    }
                    if (n < 1) continue;

                    // Captures n for this iteration; the frame index is ignored.
                    bool draw(int frame) => DrawBlendedFrame(gl, n, textures, slicePixels, texSize);
                    bool underrun;
                    double fps = MeasureFrameRate(draw, measureMs, cancellationToken, out underrun);

                    // Cancellation during measuring is checked first, so it is reported as
                    // "display busy" even if an underrun also happened.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        result.StopReason = "display busy";
                        completed = false;
                        break;
                    }
                    if (underrun)
                    {
                        result.StopReason = "blend underrun (driver cannot present at this quad count)";
                        completed = false;
                        break;
                    }
                    if (fps <= 0.0)
                    {
                        result.StopReason = "blend measurement unavailable";
                        completed = false;
                        break;
                    }

                    result.Samples.Add(new BlendSample
                    {
                        Quads = n,
                        Fps = fps,
                        MsPerFrame = 1000.0 / fps
                    });
                }

                // completed stays true only when every count was tried without a stop.
                if (completed) result.StopReason = "completed";

                // Stops for cancellation or budget still fit the samples gathered so far. MaxQuads
                // is the last sample's count, which is the largest only when counts ascend. The
                // frame area is computed as long, so 1280*720 = 921600 cannot overflow.
                if (result.Samples.Count > 0
                    && result.StopReason != "blend underrun (driver cannot present at this quad count)"
                    && result.StopReason != "blend measurement unavailable")
                {
                    var last = result.Samples[result.Samples.Count - 1];
                    result.MaxQuads = last.Quads;
                    result.Fps = last.Fps;
                    result.PixelsPerSecond = SliceCapacity.FitPixelsPerSecond(result.Samples, (long)result.Width * result.Height);
                    result.Measured = result.PixelsPerSecond > 0.0;
                }
            }
            catch (System.Exception ex)
            {
                // Samples already gathered stay in the result, but Measured is cleared and the
                // throughput zeroed.
                result.Measured = false;
                result.PixelsPerSecond = 0.0;
                result.StopReason = "blend pass failed: " + ex.GetType().Name;
            }
            finally
            {
                // The GL objects are deleted while the context still exists, and only then is the
                // context destroyed. Each step swallows its own errors so later cleanup still
                // runs.
                if (gl != null)
                {
                    if (textures != null) { try { gl.DeleteTextures(textures.Length, textures); } catch { } }
                    try { program?.Delete(gl); } catch { }
                    try { quad?.Delete(gl); } catch { }
                }
                try { gl?.Destroy(); } catch { }
            }

            return result;
        }

        /// <summary>
        /// For each quad, re-uploads the full slice to its texture and draws six vertices, so a
        /// frame at 8 quads moves 8 * 262144 bytes. Finish blocks until the GPU is done, so
        /// wall-clock timing includes the GPU work. Any exception returns false, which
        /// MeasureFrameRate treats as an underrun.
        /// </summary>
        private static bool DrawBlendedFrame(GLSLOpenGL gl, int quads, uint[] textures, byte[] slicePixels, int texSize)
        {
            try
            {
                gl.Clear(OpenGL.GL_COLOR_BUFFER_BIT);
                for (int i = 0; i < quads; i++)
                {
                    gl.ActiveTexture(OpenGL.GL_TEXTURE0);
                    gl.BindTexture(OpenGL.GL_TEXTURE_2D, textures[i]);
                    gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0, OpenGL.GL_RGBA, texSize, texSize, 0,
                        OpenGL.GL_BGRA, OpenGL.GL_UNSIGNED_BYTE, slicePixels);
                    gl.DrawArrays(OpenGL.GL_TRIANGLES, 0, 6);
                }
                try { gl.Finish(); } catch { }
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Two triangles covering clip space from -1 to 1. Positions go to attribute 0 as 3 floats
        /// and texture coordinates to attribute 1 as 2 floats. The array is left unbound, and the
        /// caller binds it.
        /// </summary>
        private static VertexBufferArray CreateFullViewportQuad(OpenGL gl)
        {
            float[] pos = {
                -1f, -1f, 0f,  -1f, 1f, 0f,  1f, 1f, 0f,
                 1f, -1f, 0f,  -1f, -1f, 0f,  1f, 1f, 0f
            };
            float[] uv = {
                0f, 0f,  0f, 1f,  1f, 1f,
                1f, 0f,  0f, 0f,  1f, 1f
            };

            var vao = new VertexBufferArray();
            vao.Create(gl);
            vao.Bind(gl);
            var posBuf = new VertexBuffer();
            posBuf.Create(gl);
            posBuf.Bind(gl);
            posBuf.SetData(gl, 0, pos, false, 3);
            var uvBuf = new VertexBuffer();
            uvBuf.Create(gl);
            uvBuf.Bind(gl);
            uvBuf.SetData(gl, 1, uv, false, 2);
            vao.Unbind(gl);
            return vao;
        }

        /// <summary>
        /// With default options, ShaderPath is empty, so this returns the filtered built-in list.
        /// </summary>
        internal static List<string> EffectLibrary()
        {
            return ResolveShaderLibrary(new Options());
        }

        /// <summary>
        /// A non-empty ShaderPath wins and yields that file alone, or an empty list if the file
        /// does not exist. Otherwise built-ins whose path contains "golden" in any case are
        /// dropped. If that removes everything, the first non-empty built-in is kept so the library
        /// is not emptied by the filter. An enumeration failure gives an empty list.
        /// </summary>
        private static List<string> ResolveShaderLibrary(Options options)
        {
            if (!string.IsNullOrEmpty(options.ShaderPath))
            {
                if (!System.IO.File.Exists(options.ShaderPath))
                    return new List<string>();
                return new List<string> { options.ShaderPath };
            }

            try
            {
                var library = GLSLMediaSource.enumerateBuiltInShaders().ToList();
                var nonGolden = library.Where(p => !string.IsNullOrEmpty(p)
                                                && p.IndexOf("golden", System.StringComparison.OrdinalIgnoreCase) < 0).ToList();
                if (nonGolden.Count == 0)
                {
                    var first = library.FirstOrDefault(p => !string.IsNullOrEmpty(p));
                    if (first != null) nonGolden.Add(first);
                }
                return nonGolden;
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns null if no 64x64 context can be created. Otherwise returns one "name: message"
        /// entry per built-in that fails to build a ShaderScene, so an empty list means all of them
        /// built. It iterates BuiltInShaders.Names directly, without the golden filter.
        /// </summary>
        public static List<string> TryCompileAllBuiltInShaders()
        {
            GLSLOpenGL gl = null;
            try
            {
                try
                {
                    gl = new GLSLOpenGL();
                    gl.Create(64, 64, false);
                }
                catch
                {
                    return null;
                }

                var failures = new List<string>();
                foreach (var name in BuiltInShaders.Names)
                {
                    ShaderScene probe = null;
                    try
                    {
                        probe = new ShaderScene(name, 64, 64, gl);
                    }
                    catch (System.Exception ex)
                    {
                        failures.Add(name + ": " + ex.Message);
                    }
                    finally { try { probe?.Dispose(); } catch { } }
                }
                return failures;
            }
            finally
            {
                try { gl?.Destroy(); } catch { }
            }
        }

        private static string SafeGetString(OpenGL gl, uint name)
        {
            try { return gl.GetString(name) ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Returns 0 if the query throws.
        /// </summary>
        private static int SafeGetInteger(OpenGL gl, uint name)
        {
            try { int[] v = new int[1]; gl.GetInteger(name, v); return v[0]; } catch { return 0; }
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. For {10, 40, 20, 30}, the sorted
        /// values are 10, 20, 30, 40, and the median is (20 + 30) / 2 = 25.
        /// </summary>
        private static double Median(List<double> values)
        {
            if (values == null || values.Count == 0) return 0.0;
            var sorted = new List<double>(values);
            sorted.Sort();
            int mid = sorted.Count / 2;
            if (sorted.Count % 2 == 1) return sorted[mid];
            return (sorted[mid - 1] + sorted[mid]) / 2.0;
        }
    }
}
