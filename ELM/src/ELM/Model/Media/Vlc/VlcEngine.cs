using System;
using LibVLCSharp.Shared;
using ELM.Model.Diagnostics;

namespace ELM.Model.Media.Vlc
{
    /// <summary>
    /// Owns the shared LibVLC instance used for video playback.
    ///
    /// LibVLCSharp requires a single LibVLC instance to be created (doing the libvlc_new
    /// call) and reused for the lifetime of the app (everything hangs off of it). Every
    /// renderer/source/audio-tap builds its guts out of this shared insance.
    ///
    ///
    /// Threading: s_libVLC is created lazily under a lock and never disposed here, so
    /// it lives for the whole session. Disposing it earlier would strand every
    /// source that is still attached to it.
    /// </summary>
    public static class VlcEngine
    {
        private static readonly object s_lock = new object();

        /// <summary>
        /// Written only under s_lock; the unlocked read in Shared is a fast path that may briefly
        /// see null before another thread's assignment becomes visible.
        /// </summary>
        private static LibVLC s_libVLC;
        // Sticky failure latch: once creation fails (native DLLs missing on
        // an x86 box, or an unsafe marshaling fault), the engine is considered
        // permanently unavailable and we stop retrying on every access. We do not want
        // the recurring per-access Marshal/SEHException noise at the VS debugger.
        private static bool s_failed;

        /// <summary>
        /// The shared LibVLC instance, created on first access. May return null if VLC
        /// failed to start; see <see cref="IsAvailable"/>.
        /// </summary>
        public static LibVLC Shared
        {
            // Returns null whenever creation has failed, so every caller must handle a null
            // engine.
            get
            {
                // Fast path without the lock once the instance exists.
                if (s_libVLC != null)
                    return s_libVLC;

                // Latched: do not re-spam the debugger; callers
                // treat null as "VLC unavailable".
                if (s_failed)
                    return null;

                lock (s_lock)
                {
                    // Checked again inside the lock because another thread may have finished
                    // creating the engine or failed while this one waited.
                    if (s_libVLC != null)
                        return s_libVLC;
                    if (s_failed)
                        return null;

                    try
                    {
                        Log.Info("VlcEngine: initializing LibVLC (one-time, shared)...");
                        // Loads the native libvlc libraries; an exception here latches the failure
                        // as well.
                        Core.Initialize(null);

                        
                        // Options apply to the whole session because this single instance is
                        // reused by every source.
                        s_libVLC = new LibVLC(new string[]
                        {
                                 "--avcodec-hw=any",
                                 "--intf=dummy",                   
                                 "--no-plugins-cache"
                        });

                        Log.Info("VlcEngine: LibVLC initialized (version " + s_libVLC.Version + ").");
                    }
                    catch (Exception ex)
                    {
                        // Latched so later accesses return null at once instead of retrying the
                        // native load.
                        s_failed = true;
                        Log.Error("VlcEngine: failed to initialize LibVLC; video playback via VLC is unavailable.", ex);
                    }

                    // Null on the failure path.
                    return s_libVLC;
                }
            }
        }

        /// <summary>
        /// True when the shared LibVLC instance was created successfully. Callers may
        /// use this to decide whether a VLC-backed source can actually be created.
        /// </summary>
        public static bool IsAvailable => s_libVLC != null;
    }
}
