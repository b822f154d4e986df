using ELM.Model.Diagnostics;
using ELM.Model.Media.Anim;
using ELM.Model.Media.GLSL;
using ELM.Model.Media.GLSL.Isf;
using ELM.View;
using SharpGL;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;

namespace ELM.Model.Media.GLSL;

/// <summary>
/// Owns one offscreen GL context on a dedicated background thread; every GL call, scene creation
/// and scene disposal happens on that thread, other threads only swap settings and signal events.
/// </summary>
public class ShadersRenderer : IDisposable
{
    public int Width { get; private set; }
    public int Height { get; private set; }

    GLSLMediaSource.Settings m_settings;
    readonly object m_settingsLock = new object();

    public ShadersRenderer(int width, int height)
    {
        Width = width;
        Height = height;
        // The thread starts immediately, so Width and Height must be set before it; init() reads
        // them to size the context.
        m_thread = new Thread(() => renderThread())
        {
            IsBackground = true,
            Name = "GLSLRenderer"
        };
        m_thread.Start();
    }

    /// <summary>
    /// Swapping settings is picked up on the next render; a null setting still wakes the loop once
    /// so the previous source can hand back its warning and drop the scene.
    /// </summary>
    public void setShader(GLSLMediaSource.Settings settings)
    {
        lock (m_settingsLock)
        {
            m_settings = settings;
            // An init failure is reported on every newly attached source, since the render thread
            // has already exited and will never report it again.
            if (m_settings != null && m_initError != null)
                m_settings.status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MEDIA_SOURCE, "GL init failed", m_initError);
            if (m_settings == null) requestRender();
        }
    }

    readonly AutoResetEvent m_renderEvent = new AutoResetEvent(false);
    public void render()
    {
        requestRender();
    }
    /// <summary>
    /// AutoResetEvent coalesces requests: several Set calls before the loop wakes produce a single
    /// render, not a queue of frames.
    /// </summary>
    void requestRender() => m_renderEvent.Set();

    // Applies the source configuration onto a scene: load its own ISF inputs
    // (a scene is a clean, file-driven shader), fill those inputs from the
    // config's IsfParams (a thumbnail leaves them at file defaults), then set
    // the built-in uniforms. Per-frame only - the scene caches its locations.
    void applySceneConfig(GLSLMediaSource.Settings settings, ShaderScene scene)
    {
        Configuration config = settings.configuration;
        // The base hue comes from the scene's own HSV: a file colorshift
        // preset seeds the color inputs, and inputs wired to the HSV hueShift
        // slider must not be offset by it again - nor the color sliders
        // twice by their own preset, which would amplify with each click.
        scene.SetIsfInputs(config.IsfParams);
        // Cleared before refilling so inputs removed from the configuration do not linger from an
        // earlier source sharing this cached scene.
        scene.InputValues.Clear();
        foreach (var parameter in config.IsfParams)
        {
            if (parameter is IsfFloatParameter f) scene.InputValues[parameter.Name] = SceneConfig.isfValue(f.Property);
            else if (parameter is IsfIntParameter i) scene.InputValues[parameter.Name] = SceneConfig.isfValue(i.Property);
        }

        // Hue is mapped relative to the scene's own base hue, so a zero hue shift leaves the file
        // preset untouched.
        SceneConfig mapped = SceneConfig.map(config, scene.BaseHueRad);
        scene.HueRad = mapped.HueRad;
        scene.TileX = mapped.TileX;
        scene.TileY = mapped.TileY;
        scene.Scale = mapped.Scale;
        scene.Translate = new PointF(mapped.TranslateX, mapped.TranslateY);
        scene.RotateDeg = mapped.RotateDeg;
        scene.GrayScale = mapped.GrayScale;
        scene.InvertColor = mapped.InvertColor;
        scene.ColorFilter = mapped.ColorFilter;

        scene.DateTime = settings.dateTimeManager.DateTime;
        scene.AudioSnapshot = settings.AudioSnapshot;
    }

    readonly AutoResetEvent m_updateEvent = new AutoResetEvent(false);
    readonly ManualResetEvent m_endEvent = new ManualResetEvent(false);

    /// <summary>
    /// A shader still on screen is never queued; only the render loop disposes, because scene GL
    /// objects belong to its context.
    /// </summary>
    public void disposeShaderIfNotInUsed(string path)
    {
        lock (m_settingsLock)
        {
            if (m_settings?.shaderPath != path)
            {
                m_shadersToDispose.Add(path);
                m_updateEvent.Set();
            }
        }
    }

    // Loop-owned scene-cache cleanup (WPF thread must not touch SharpGL).
    void disposeQueued()
    {
        lock (m_settingsLock)
        {
            foreach (var path in m_shadersToDispose)
            {
                // Paths no longer cached, or queued twice, are skipped harmlessly; the queue is
                // always emptied afterwards.
                if (m_shaders.TryGetValue(path, out var scene))
                {
                    scene.Dispose();
                    m_shaders.Remove(path);
                    // The scene that was on screen: drop the source widget too,
                    // so the monitor moves on to the next one (or is released when
                    // no source uses it any more).
                    if (scene == m_shader)
                    {
                        m_shader = null;
                        m_lastSettings?.status.clearWarning();
                        m_lastSettings = null;
                    }
                }
            }
            m_shadersToDispose.Clear();
        }
    }

    void teardown()
    {
        try
        {
            m_bitmap?.Dispose();
            foreach (var b in m_planeBitmaps) b.Dispose();
            // Scene textures/VAO are deleted on the render-loop thread only:
            // free bindings elsewhere leak textures and demand this context here.
            foreach (var scene in m_shaders.Values) scene.Dispose();
            // Failures during teardown are swallowed: the context may already be lost, and the
            // error report below must still run.
            m_gl?.Destroy();
        }
        catch { }
        // Report a wreck only when we died the hard way - if we are shutting
        // down (m_end), the normal stop()/reset paths already own the UI.
        if (!m_end && m_settings is { } s && m_initError != null)
            s.status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MEDIA_SOURCE,
                "Rendering stopped (GL context lost)", m_initError);
    }

    bool m_isFirstRender = true;
    IntPtr m_bitmapBuffer = IntPtr.Zero;
    readonly VolumeReadback m_volume = new VolumeReadback();

    void renderThread()
    {
        // Without a context nothing can render; the thread exits for good and m_initError stays
        // set for setShader to report.
        if (!init()) { teardown(); return; }
        var handles = new WaitHandle[] { m_renderEvent, m_updateEvent, m_endEvent };
        while (!m_end)
        {
            // WaitAny returns the lowest signalled index, so a pending render runs before queued
            // disposals and the end flag is rechecked each pass.
            int i = WaitHandle.WaitAny(handles);
            if (i == 0) renderOnce();
            else if (i == 1) disposeQueued();
            else break; // endEvent
        }
        teardown();
    }

    void renderOnce()
    {
        GLSLMediaSource.Settings settings;
        lock (m_settingsLock)
        {
            settings = m_settings;

            // Reference comparison: a new Settings object counts as a new source even for the same
            // shader path, resetting readback and fps state.
            if (settings != m_lastSettings)
            {
                m_volume.Discard();
                m_previewPending = false;
                // The source that just lost the monitor hands over its warning, so it
                // can leave "monitoring" state behind instead of staying stuck on it.
                if (m_lastSettings != null)
                {
                    m_lastSettings.status.clearWarning();
                    m_shader = null;
                    m_fps = 0;
                    m_curFpsFrame = 0;
                    m_lastFpsTimeMs = 0;
                }
                m_lastSettings = settings;

                if (settings != null)
                {
                    // Scenes are cached per path so switching back to a shader reuses its compiled
                    // program and textures.
                    if (!m_shaders.TryGetValue(settings.shaderPath, out m_shader))
                    {
                        try
                        {
                            m_shader = new ShaderScene(settings.shaderPath, Width, Height, m_gl);
                            m_shaders[settings.shaderPath] = m_shader;
                        }
                        catch (Exception ex)
                        {
                            // On failure m_shader stays null, so the block below skips rendering
                            // for this source until its settings change.
                            settings.status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.MEDIA_SOURCE,
                                GLSLMediaSource.shaderNameFromPath(settings.shaderPath) + " failed this GL context", ex);
                        }
                    }
                    m_isFirstRender = true;
                    // Make the scene current on this context before it draws.
                    m_shader?.MakeCurrent(m_gl);
                    m_lastFpsTimeMs = settings.realTimeMs;
                }
            }

            if (settings != null && m_shader != null)
            {
                try
                {
                    // FPS diagnostics: each breakdown makes a warning
                    // reproducible instead of conjectural.
                    long renderStamp = Stopwatch.GetTimestamp();
                    m_frameMapTicks = 0;
                    m_frameDeliverTicks = 0;
                    m_frameInteropPlanes = 0;
                    m_frameReadbackPlanes = 0;
                    m_frameDrawnPlanes = 0;
                    m_frameWglLockTicks = 0;
                    m_frameWglLockMaxTicks = 0;

                    // Volume rendering only runs when someone subscribes to slices; otherwise a
                    // multi-slice source renders as a plain 2D frame.
                    if (settings.SliceCount > 1 && settings.HasAnySliceSubscribers())
                    {
                        renderVolume(settings, m_shader);
                    }
                    else
                    {
                        // No paced volume request to answer: whatever an earlier renderVolume
                        // issued is dropped rather than left for a later request to take.
                        m_volume.Discard();
                        render2D(settings, m_shader);
                    }
                    long renderTicks = Stopwatch.GetTimestamp() - renderStamp;
                    // Map and delivery time are subtracted so drawTicks reflects GPU drawing and
                    // readback issue only.
                    long drawTicks = renderTicks - m_frameMapTicks - m_frameDeliverTicks;
                    GlslRenderStats.Shared.AddFrame(m_frameDrawnPlanes,
                        drawTicks, m_frameMapTicks, m_frameDeliverTicks,
                        m_frameInteropPlanes, m_frameReadbackPlanes,
                        m_frameWglLockTicks, m_frameWglLockMaxTicks);
                    m_isFirstRender = false;
                    m_curFpsFrame++;
                    // A target change, or the real-time clock stepping backwards, restarts the
                    // measurement window instead of producing a bogus rate.
                    if (m_targetFPS != settings.targetFPS || m_lastFpsTimeMs > settings.realTimeMs)
                    {
                        m_targetFPS = settings.targetFPS;
                        m_curFpsFrame = 0;
                        m_lastFpsTimeMs = settings.realTimeMs;
                    }
                    double dt = settings.realTimeMs - m_lastFpsTimeMs;
                    // Fps is measured over windows longer than 2 s; e.g. 110 frames in 2200 ms
                    // gives 50 fps.
                    if (dt > 2000)
                    {
                        m_fps = m_curFpsFrame / dt * 1000;
                        // Warning threshold is the looser of target-4 and 85 % of target: at 60
                        // fps it is 56, at 20 fps it is 17.
                        if (m_fps < Math.Max(m_targetFPS - 4, m_targetFPS * 0.85))
                        {
                            settings.status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.MEDIA_SOURCE,
                                ELM.View.Localizer.T("$Status_LowFps_Name", "$Status_LowFps_Value", (object)Math.Round(m_fps, 1), (object)m_targetFPS),"");
                            Log.Warn($"GLSL low fps {m_fps:F1}/{m_targetFPS}, slices {settings.SliceCount}");
                        }
                        m_curFpsFrame = 0;
                        m_lastFpsTimeMs = settings.realTimeMs;
                    }
                    // The warning is cleared only after about three seconds' worth of target
                    // frames without a new one.
                    settings.status.clearWarningOnce(m_targetFPS * 3);
                    return;
                }
                catch (Exception ex)
                {
                    settings.status.Warning = new SubsystemStatus.Event(SubsystemStatus.EventClass.MEDIA_SOURCE, "GL render failed", ex);
                    return;
                }
            }
        }
    }

    volatile bool m_previewPending;
    long m_frameDeliverTicks;
    int m_frameInteropPlanes;

    // Bytes of readback staging one volume pass may reserve for the
    // asynchronous path; bigger stacks fall back to synchronous readback.
    internal static long VolumeReadbackBudgetBytes = VolumeReadback.DefaultBudgetBytes;

    /// <summary>
    /// Incremented atomically, so it can be read from other threads as a running count of delivered
    /// async stacks.
    /// </summary>
    internal static long AsyncVolumeFramesDelivered;

    GLSLMediaSource.Settings m_lastSettings;
    ShaderScene m_shader;
    double m_fps = 0;
    uint m_curFpsFrame = 0;
    double m_lastFpsTimeMs = 0;
    int m_targetFPS = 0;

    Exception m_initError;

    // Plane bitmaps wrapping the async pipeline's combined PBO, built lazily
    // and re-pointed only when the buffer is recreated. The stride depends on
    // Width, so changing it drops the wrappers.
    IntPtr m_planeBitmapsBase = IntPtr.Zero;
    /// <summary>
    /// Also disposed in teardown; each wraps PBO memory and must not be used after the buffer is
    /// unmapped.
    /// </summary>
    Bitmap[] m_planeBitmaps = Array.Empty<Bitmap>();


    volatile bool m_end;
    Thread m_thread;
    Dictionary<string, ShaderScene> m_shaders = new();
    List<string> m_shadersToDispose = new();
    GLSLOpenGL m_gl;

    long m_frameMapTicks;
    int m_frameReadbackPlanes;
    int m_frameDrawnPlanes;
    long m_frameWglLockTicks;
    long m_frameWglLockMaxTicks;

    /// <summary>
    /// Standard OpenGL enum values for pixel-pack buffers, read-only mapping, the first colour
    /// attachment and BGR bytes.
    /// </summary>
    const uint GL_PIXEL_PACK_BUFFER = 0x88EB;
    const uint GL_READ_ONLY = 0x88B8;
    const uint GL_COLOR_ATTACHMENT0_EXT = 0x8CE0;
    const uint GL_BGR = 0x80E0;
    const uint GL_UNSIGNED_BYTE = 0x1401;

    // Maps the read-back PBO for CPU access. A synchronous readback can stall
    // within the same frame on some drivers, so this stopwatch-wraps every map
    // site and feeds the frame-stats accumulator; unmaps stay inline.
    IntPtr mapPbo()
    {
        long t0 = Stopwatch.GetTimestamp();
        var ptr = m_gl.MapBuffer(GL_PIXEL_PACK_BUFFER, GL_READ_ONLY);
        m_frameMapTicks += Stopwatch.GetTimestamp() - t0;
        return ptr;
    }

    // Fires a data change with event-cost accounting. Callers keep ownership of
    // the unmap/dispose ordering around the call.
    void deliver(BitmapData data)
    {
        long t0 = Stopwatch.GetTimestamp();
        data.fireDataChange();
        m_frameDeliverTicks += Stopwatch.GetTimestamp() - t0;
    }

    /// <summary>
    /// Delivers the frame issued on the previous render, so the 2D output always lags one frame
    /// behind the draw.
    /// </summary>
    void updateBitmapFromPBO(GLSLMediaSource.Settings settings)
    {
        // Map PBO before fireDataChange: preview Bitmap must not outlive Unmap.
        m_gl.BindBuffer(GL_PIXEL_PACK_BUFFER, m_gl.PBO);
        IntPtr ptr = mapPbo();
        // A failed map skips delivery for this frame, but the unmap below still runs to keep
        // buffer state balanced.
        if (ptr != IntPtr.Zero)
        {
            // A Bitmap wraps the mapped pointer without copying; it is rebuilt only when the
            // driver returns a different address.
            if (m_bitmapBuffer != ptr)
            {
                m_bitmap?.Dispose();
                m_bitmap = new Bitmap(Width, Height,
                    BitmapHelpers.Stride(Width, PixelFormat.Format24bppRgb), PixelFormat.Format24bppRgb, ptr);
                m_bitmapBuffer = ptr;
            }
            settings.data.BitmapDataPtr = ptr;
            settings.data.Bitmap = m_bitmap;
            deliver(settings.data);
        }
        m_gl.UnmapBuffer(GL_PIXEL_PACK_BUFFER);
    }
    Bitmap m_bitmap;

    bool init()
    {
        try
        {
            m_gl = new GLSLOpenGL();
            m_gl.Create(Width, Height, false);
            return true;
        }
        catch (Exception e)
        {
            m_initError = e;
            return false;
        }
    }

    void drawPlane(GLSLMediaSource.Settings a, ShaderScene scene)
    {
        scene.Draw(a.time, a.tick, m_gl);
        m_frameDrawnPlanes++;
    }

    void render2D(GLSLMediaSource.Settings settings, ShaderScene a)
    {
        applySceneConfig(settings, a);
        // The readback below watches the compositor's one outstanding
        // transfer. When the source was disconnected (try-get reuse), that
        // slot is still pending: upload and deliver it before reusing it, or
        // the compositor starves while Fps keeps counting.
        if (m_previewPending)
            updateBitmapFromPBO(settings);
        // Drawing after delivery keeps the single PBO slot free before the next readback is
        // written into it.
        drawPlane(settings, a);
        readFrameIntoPbo();
        m_previewPending = true;
        m_frameReadbackPlanes = 1;
    }

    int renderVolume(GLSLMediaSource.Settings settings, ShaderScene a)
    {
        applySceneConfig(settings, a);
        // A slice count of zero or less is treated as one slice.
        int slices = Math.Max(1, settings.SliceCount);
        settings.ensureSliceData();
        // A non-volume shader draws once and that plane serves every slice.
        int planes = a.IsVolume ? slices : 1;
        int planeBytes = VolumeReadback.PlaneBytes(Width, Height);
        m_previewPending = false;
        // Example: 1920x1080 BGR is 6,220,800 bytes per plane, so 44 planes fit the 256 MB budget
        // and 45 do not.
        if (!VolumeReadback.Fits(planes, planeBytes, Volatile.Read(ref VolumeReadbackBudgetBytes)))
        {
            // Over budget: synchronous compatibility path (one readback per
            // plane).
            m_volume.Discard();
            return renderVolumeSync(settings, a, slices, planes);
        }
        // The previous pass's stack is delivered before the buffer is resized or overwritten by
        // this pass's readbacks.
        deliverPendingVolume(settings, slices, planeBytes);
        uint pbo = m_gl.EnsureVolumePbo(planes * planeBytes);
        for (int p = 0; p < planes; p++)
        {
            // Varying axis for that particular plane, 0..1
            a.VolumeZ = planes == 1 ? 0f : (float)p / (planes - 1);
            drawPlane(settings, a);
            readFrameInto(pbo, VolumeReadback.Offset(p, planeBytes));
        }
        m_volume.Issued(settings, slices, planes, planeBytes);
        m_frameReadbackPlanes += planes;
        return planes;
    }

    // Delivers the frame rendered last compositor frame: uploads its slices and
    // raises their data changes. The GPU copy into the upload buffer was issued
    // last frame, so its fence is almost certainly signaled - the map does not
    // block.
    void deliverPendingVolume(GLSLMediaSource.Settings settings, int slices, int planeBytes)
    {
        // TryTake clears the pending state even when the geometry or owner no longer matches, so
        // stale stacks are dropped, not delivered later.
        if (m_volume.TryTake(settings, slices, planeBytes, out int planes))
        {
            m_gl.BindBuffer(GL_PIXEL_PACK_BUFFER, m_gl.VolumePbo);
            IntPtr buffer = mapPbo();
            try
            {
                // Returning inside try still unmaps through finally.
                if (buffer == IntPtr.Zero) return;
                // Counted once per delivered stack.
                System.Threading.Interlocked.Increment(ref AsyncVolumeFramesDelivered);
                System.Drawing.Bitmap[] plane = planeBitmaps(buffer, planes, planeBytes);
                // Each slice is handed the plane it is cut from.
                if (settings.sliceData != null)
                    for (int g = 0; g < slices && g < settings.sliceData.Length; g++)
                    {
                        int p = VolumeReadback.PlaneForSlice(g, planes);
                        var bulletData = settings.sliceData[g];
                        // Slice pointers address their plane inside the one mapped buffer; they
                        // are valid only until the unmap in finally.
                        bulletData.BitmapDataPtr = buffer + p * planeBytes;
                        bulletData.Bitmap = plane[p];
                        deliver(bulletData);
                    }
                // The full output only when someone watches it.
                if (settings.data != null && settings.data.HasDataSubscribers)
                {
                    settings.data.BitmapDataPtr = buffer;
                    settings.data.Bitmap = plane[0];
                    deliver(settings.data);
                }
            }
            finally { m_gl.UnmapBuffer(GL_PIXEL_PACK_BUFFER); }
        }
    }

    System.Drawing.Bitmap[] planeBitmaps(IntPtr buffer, int planes, int planeBytes)
    {
        // Wrappers are rebuilt when the mapping moves or more planes are needed; a smaller stack
        // reuses the first wrappers.
        if (buffer != m_planeBitmapsBase || m_planeBitmaps.Length < planes)
        {
            foreach (var b in m_planeBitmaps) b.Dispose();
            int stride = BitmapHelpers.Stride(Width, PixelFormat.Format24bppRgb);
            m_planeBitmaps = new System.Drawing.Bitmap[planes];
            for (int p = 0; p < planes; p++)
                m_planeBitmaps[p] = new System.Drawing.Bitmap(Width, Height, stride, PixelFormat.Format24bppRgb, buffer + p * planeBytes);
            m_planeBitmapsBase = buffer;
        }
        return m_planeBitmaps;
    }

    // Synchronous fallback: each plane is read back and delivered right away.
    // Returns the plane count.
    int renderVolumeSync(GLSLMediaSource.Settings settings, ShaderScene a, int slices, int planes)
    {
        for (int p = 0; p < planes; p++)
        {
            a.VolumeZ = planes == 1 ? 0f : (float)p / (planes - 1);
            drawPlane(settings, a);
            readFrameIntoPbo();
            var ptr = mapPbo();
            try
            {
                if (ptr == IntPtr.Zero) continue;
                if (m_bitmapBuffer != ptr)
                {
                    m_bitmap?.Dispose();
                    m_bitmap = new Bitmap(Width, Height,
                        BitmapHelpers.Stride(Width, PixelFormat.Format24bppRgb), PixelFormat.Format24bppRgb, ptr);
                    m_bitmapBuffer = ptr;
                }
                // One plane feeds its own slice; a single plane feeds every slice.
                if (settings.sliceData != null)
                {
                    // With one plane that plane is delivered to all slices on the only pass;
                    // otherwise each pass feeds the slice with its index.
                    int from = planes == 1 ? 0 : p;
                    int to = planes == 1 ? slices - 1 : p;
                    for (int g = from; g <= to && g < settings.sliceData.Length; g++)
                    {
                        var sliceBitmapData = settings.sliceData[g];
                        sliceBitmapData.BitmapDataPtr = ptr;
                        sliceBitmapData.Bitmap = m_bitmap;
                        deliver(sliceBitmapData);
                    }
                }
                // The full output gets the first plane only, once per stack.
                if (p == 0 && settings.data != null && settings.data.HasDataSubscribers)
                {
                    settings.data.BitmapDataPtr = ptr;
                    settings.data.Bitmap = m_bitmap;
                    deliver(settings.data);
                }
            }
            finally { m_gl.UnmapBuffer(GL_PIXEL_PACK_BUFFER); }
        }
        m_frameReadbackPlanes += planes;
        return planes;
    }

    void readFrameIntoPbo() => readFrameInto(m_gl.PBO);

    void readFrameInto(uint pbo, IntPtr offset = default)
    {
        m_gl.ReadBuffer(GL_COLOR_ATTACHMENT0_EXT);
        m_gl.BindBuffer(GL_PIXEL_PACK_BUFFER, pbo);
        // With a bound pack buffer the last argument is a byte offset into it, not a client
        // pointer; the copy is asynchronous.
        m_gl.ReadPixels(0, 0, Width, Height, GL_BGR, GL_UNSIGNED_BYTE, offset);
    }

    public void Dispose()
    {
        // Just flags the loop to exit; the GL context dies on the render thread
        // when it tears down (WGL contexts are thread-affine).
        m_end = true;
        m_endEvent.Set();
    }
}
