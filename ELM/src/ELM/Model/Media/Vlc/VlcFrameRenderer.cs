using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using ELM;
using LibVLCSharp.Shared;

namespace ELM.Model.Media.Vlc
{
    /// <summary>
    /// Owns everything LibVLC-specific for one <see cref="MediaPlayer"/>: its video callbacks
    /// and the native 32-bit buffer they lock and display into.
    /// It exposes a per-frame <see cref="Output"/> <see cref="BitmapData"/>, raised on every
    /// displayed frame, and knows nothing of playback controls. Subscribing to <see cref="Output"/>
    /// and starting/pausing the player are the owner's job.
    /// </summary>
    public sealed class VlcFrameRenderer : IDisposable
    {
        /// <summary>
        /// Bytes per pixel in the negotiated <see cref="ChromaRV32"/> buffer.
        /// </summary>
        private const int BytesPerPixel = 4;

        /// <summary>
        /// LibVLC chroma fourcc written into the format callback's <c>chroma</c> buffer.
        /// </summary>
        private const string ChromaRV32 = "RV32";

        private readonly object m_bufferLock = new object();
        // Held from OnLock to OnUnlock; unlike a monitor it may be released on another thread.
        private readonly SemaphoreSlim m_frameGate = new SemaphoreSlim(1, 1);
        private readonly LibVLC m_libVLC;
        private readonly MediaPlayer m_mediaPlayer;

        // Keeps the callback delegates alive for as long as libvlc may call them.
        private readonly MediaPlayer.LibVLCVideoLockCb m_lockCb;
        private readonly MediaPlayer.LibVLCVideoUnlockCb m_unlockCb;
        private readonly MediaPlayer.LibVLCVideoDisplayCb m_displayCb;
        private readonly MediaPlayer.LibVLCVideoFormatCb m_formatCb;
        private readonly MediaPlayer.LibVLCVideoCleanupCb m_cleanupCb;

        /// <summary>
        /// Unmanaged buffer LibVLC decodes into. Protected by <see cref="m_bufferLock"/>.
        /// </summary>
        private IntPtr m_frameBuffer = IntPtr.Zero;

        /// <summary>
        /// Capacity (bytes) of <see cref="m_frameBuffer"/>; buffer is only reallocated when a larger frame arrives.
        /// </summary>
        private int m_bufferBytes;

        /// <summary>
        /// Current frame width in pixels (set at the latest LibVLC format negotiation).
        /// </summary>
        private int m_width;

        /// <summary>
        /// Current frame height in pixels (set at the latest LibVLC format negotiation).
        /// </summary>
        private int m_height;

        /// <summary>
        /// Current frame stride in bytes (<c>width × BytesPerPixel</c>, set at the latest LibVLC format negotiation).
        /// </summary>
        private int m_pitch;

        /// <summary>
        /// True once SetupCallbacks has been called with non-zero dimensions, i.e. the format was fixed up front via SetVideoFormat.
        /// </summary>
        private bool m_formatNegotiated;

        private bool m_disposed;

        /// <summary>
        /// Frame output; its bitmap is swapped and its data-change event raised on every displayed frame.
        /// </summary>
        public BitmapData Output { get; }

        /// <summary>
        /// Exposed so the owner can start/pause/stop playback and wire player-level events the renderer doesn't cover.
        /// </summary>
        public MediaPlayer MediaPlayer => m_mediaPlayer;

        public Size Dimensions
        {
            get
            {
                lock (m_bufferLock)
                {
                    return new Size(m_width, m_height);
                }
            }
        }

        public event EventHandler DimensionsChanged;

        public VlcFrameRenderer(LibVLC libVLC)
        {
            m_libVLC = libVLC ?? throw new ArgumentNullException(nameof(libVLC));

            Output = new BitmapData(new Bitmap(10, 10, PixelFormat.Format32bppRgb))
            {
                IsYInverted = false,
            };

            m_mediaPlayer = new MediaPlayer(m_libVLC);

            // Bind the callbacks once per renderer and keep the delegate objects alive
            // regardless of which option arrangement we end up handing to the player.
            // Without these fields the GC is free to collect the delegate during the
            // player's lifetime, which produces a delayed native crash.
            m_lockCb = OnLock;
            m_unlockCb = OnUnlock;
            m_displayCb = OnDisplay;
            m_formatCb = OnFormat;
            m_cleanupCb = OnCleanup;
        }

        /// <summary>
        /// Wires the LibVLC frame-buffer callbacks (lock / unlock / display) up to the player.
        /// Pass the source's native resolution to use the explicit format; otherwise the
        /// player is configured to negotiate at format-cb time.
        /// </summary>
        /// <param name="width">
        /// width in pixels; pass &lt;= 0 to defer to the runtime format callback.
        /// </param>
        /// <param name="height">
        /// height in pixels; pass &lt;= 0 to defer to the runtime format callback.
        /// </param>
        public void SetupCallbacks(int width = 0, int height = 0)
        {
            // Prefer setVideoFormat + a buffer wired ahead of time, and only fall
            // back to setVideoFormatCallbacks for an unsized source whose dimensions have
            // to be learnt at play time.
            if (width > 0 && height > 0)
            {
                // Allocates the buffer before the fixed format is declared, so the first OnLock
                // already has memory to write to.
                ensureBuffer(width, height);
                m_mediaPlayer.SetVideoFormat(ChromaRV32, (UInt32)width, (UInt32)height, (UInt32)(width * BytesPerPixel));
                m_mediaPlayer.SetVideoCallbacks(m_lockCb, m_unlockCb, m_displayCb);
                m_formatNegotiated = true;
            }
            else
            {
                // With format callbacks the size is learnt in OnFormat; the lock/unlock/display
                // callbacks are shared by both paths.
                m_mediaPlayer.SetVideoFormatCallbacks(m_formatCb, m_cleanupCb);
                m_mediaPlayer.SetVideoCallbacks(m_lockCb, m_unlockCb, m_displayCb);
            }
        }

        /// <summary>
        /// Negotiates the output format with LibVLC and hands LibVLC the persistent frame buffer.
        /// Returns 1 when LibVLC accepted the buffer.
        /// </summary>
        private uint OnFormat(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
        {
            // The fourcc is written through `chroma`, LibVLC's output video format buffer.
            var requestedWidth = (int)width;
            var requestedHeight = (int)height;

            // Always reports RV32, whatever chroma LibVLC offered, so every frame arrives as 4
            // bytes per pixel.
            writeChroma(chroma, ChromaRV32);

            // Tightly packed rows: a 1920×1080 frame gives a pitch of 7680 bytes and 1080 lines,
            // which is 8,294,400 bytes.
            var stride = requestedWidth * BytesPerPixel;
            pitches = (uint)stride;
            lines = (uint)requestedHeight;

            // Must run before returning 1 so that OnLock, which LibVLC calls next, finds a buffer
            // at least pitch × lines bytes long.
            ensureBuffer(requestedWidth, requestedHeight);

            width = (uint)requestedWidth;
            height = (uint)requestedHeight;
            return 1;
        }

        private void OnCleanup(ref IntPtr opaque)
        {
            // No per-frame plane to release — the persistent buffer is owned by this renderer.
        }

        private IntPtr OnLock(IntPtr opaque, IntPtr planes)
        {
            // Held from lock until unlock, so the decode write and any resize or free in
            // ensureBuffer or Dispose never overlap; OnUnlock may release it from another thread.
            m_frameGate.Wait();
            // Hands LibVLC the single plane pointer; with RV32 there is one plane of pitch ×
            // height bytes.
            Marshal.WriteIntPtr(planes, m_frameBuffer);
            return m_frameBuffer;
        }

        private void OnUnlock(IntPtr opaque, IntPtr picture, IntPtr planes)
        {
            // Releases the gate taken in OnLock, whichever thread runs this callback.
            m_frameGate.Release();
        }

        private void OnDisplay(IntPtr opaque, IntPtr picture)
        {
            // Skip if we've been torn down between the native callback scheduling and it
            // running — touching m_frameBuffer here would dereference freed memory.
            int width, height, pitch;
            IntPtr buffer;
            lock (m_bufferLock)
            {
                // A zero buffer or non-positive size means no format has been set yet or Dispose
                // has freed the buffer, so there is nothing valid to wrap.
                if (m_disposed || m_frameBuffer == IntPtr.Zero || m_width <= 0 || m_height <= 0)
                {
                    return;
                }

                // Copies taken under the lock, so the Bitmap below is built from one consistent
                // width, height, pitch and pointer even if a resize runs next.
                width = m_width;
                height = m_height;
                pitch = m_pitch;
                buffer = m_frameBuffer;
            }

            // The Bitmap wraps the native buffer without copying and is disposed right after the
            // event, so subscribers must copy or draw it during fireDataChange, not keep it.
            using (var buffered = new Bitmap(width, height, pitch, PixelFormat.Format32bppRgb, buffer))
            {
                // VLC's RV32 byte layout (B, G, R, X) corresponds to .NET's PixelFormat.Format32bppRgb
                // when read little-endian, so the buffer is wrapped without conversion.
                Output.Bitmap = buffered;
                // Consumers that read raw bytes use this pointer; it stays valid only until
                // ensureBuffer grows the buffer or Dispose frees it.
                Output.BitmapDataPtr = buffer;
                Output.fireDataChange();
            }
        }

        /// <summary>
        /// Sizes of zero or less are ignored and leave the current buffer and dimensions as they
        /// were.
        /// </summary>
        private void ensureBuffer(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return;
            }

            lock (m_bufferLock)
            {
                var pitch = width * BytesPerPixel;
                // Plain int multiply: 1920×1080 needs 8,294,400 bytes, well within range, but very
                // large sizes would overflow.
                var requiredBytes = pitch * height;
                var dimensionsChanged = width != m_width || height != m_height;

                // The buffer only grows; a smaller frame reuses the larger block, so m_bufferBytes
                // can be more than pitch × height.
                if (m_frameBuffer == IntPtr.Zero || requiredBytes > m_bufferBytes)
                {
                    m_frameGate.Wait();
                    try
                    {
                        if (m_frameBuffer != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(m_frameBuffer);
                        }

                        m_frameBuffer = Marshal.AllocHGlobal(requiredBytes);
                        m_bufferBytes = requiredBytes;
                    }
                    finally
                    {
                        m_frameGate.Release();
                    }
                }

                m_width = width;
                m_height = height;
                m_pitch = pitch;

                // Raised while m_bufferLock is held; a handler that waits on another thread which
                // needs this lock would deadlock.
                if (dimensionsChanged) { DimensionsChanged?.Invoke(this, EventArgs.Empty); }
            }
        }

        /// <summary>
        /// Writes the 4-byte chroma fourcc <paramref name="fourcc"/> into LibVLC's output buffer
        /// <paramref name="chroma"/>, padding the tail with NULs.
        /// </summary>
        private static void writeChroma(IntPtr chroma, string fourcc)
        {
            // Writes exactly 4 bytes; a longer fourcc is cut to its first 4 characters and a
            // shorter one is padded with zeros.
            for (var index = 0; index < 4; index++)
            {
                // The char is narrowed to a byte, so only single-byte ASCII fourccs come through
                // unchanged.
                var value = index < fourcc.Length ? (byte)fourcc[index] : (byte)0;
                Marshal.WriteByte(chroma, index, value);
            }
        }

        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            // Set before the player stops, so an OnDisplay already in flight sees it under the
            // lock and returns.
            m_disposed = true;

            // Stop the player first so libvlc cannot call us back into freed buffers.
            try
            {
                // Stopping ends the decode callbacks before the buffer is freed below; the errors
                // are swallowed so the teardown still finishes.
                m_mediaPlayer.Stop();
            }
            catch
            {
            }

            try
            {
                m_mediaPlayer.Dispose();
            }
            catch
            {
            }

            // Taken last, so a lock callback still holding the frame gate finishes its write before
            // the memory is released.
            lock (m_bufferLock)
            {
                m_frameGate.Wait();
                try
                {
                    if (m_frameBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(m_frameBuffer);
                        m_frameBuffer = IntPtr.Zero;
                        m_bufferBytes = 0;
                    }
                }
                finally
                {
                    m_frameGate.Release();
                }
            }
        }
    }
}
