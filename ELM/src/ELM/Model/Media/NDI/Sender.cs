using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NewTek;
using NewTek.NDI;
using ELM;

namespace ELM.Model.Media.NDI
{
    public class Sender : IDisposable
    {
        private NewTek.NDIlib.tally_t _ndiTally;

        private IntPtr _sendInstancePtr = IntPtr.Zero;

        private static int _liveSenders;

        /// <summary>
        /// Creates an NDI Sender
        /// </summary>
        /// <param name="sourceName">NDI stream name (always visible to group members)</param>
        /// <param name="clockVideo">True if frame submission should be clocked to framerate</param>
        /// <param name="clockAudio">True if frame submission should be clocked to audio buffer submission</param>
        /// <param name="groups">Groups to join</param>
        public Sender(string sourceName, bool clockVideo = true,
            bool clockAudio = false, string[] groups = null)
        {
            if (string.IsNullOrEmpty(sourceName))
                throw new ArgumentException("Sender name required", nameof(sourceName));
            // Initializes the SDK. You can only call this function once per process.
            // It is inexpensive, but can leave threads allocated that are dedicated
            // to monitoring network changes so after you no longer require this object
            // in this process, you should call the destroy() method.
            if (!NDIlib.initialize())
            {
                // Cannot run NDI! Is the CPU supported?
                if (!NDIlib.is_supported_CPU())
                    throw new InvalidOperationException("CPU not supported by NDI SDK.");

                throw new InvalidOperationException("NDI Initialization failed.");
            }

            var sendName = UTF.StringToUtf8(sourceName);
            var groupsName = IntPtr.Zero;

            if (groups != null)
            {
                var groupsList = new StringBuilder();

                foreach (var group in groups)
                {
                    groupsList.Append(group);

                    // Compares by value, so a repeated group name equal to the last entry leaves
                    // out its comma.
                    if (group != groups.Last()) // not the last item
                        groupsList.Append(',');
                }
                groupsName = UTF.StringToUtf8(groupsList.ToString());
            }
            var sendCreationDesc = new NDIlib.send_create_t
            {
                p_ndi_name = sendName,
                p_groups = groupsName,
                clock_video = clockVideo,
                clock_audio = clockAudio
            };
            _sendInstancePtr = NDIlib.send_create(ref sendCreationDesc);
            // The send_create call has returned at this point, so the UTF-8 copies of the name and
            // groups are freed whether creation succeeded or not.
            Marshal.FreeHGlobal(sendName);
            // Zero when groups is null; FreeHGlobal accepts a zero pointer.
            Marshal.FreeHGlobal(groupsName);

            // The pointer is checked after the strings are freed, so both paths release them.
            if (_sendInstancePtr == IntPtr.Zero)
                throw new InvalidOperationException("Failed to create NDI Sender");
            Interlocked.Increment(ref _liveSenders);
        }

        /// <summary>
        /// Returns current tally data. DOES NOT BLOCK! (Hint: store this and update when required)
        /// </summary>
        public NDIlib.tally_t Tally
        {
            get
            {
                if (_sendInstancePtr == IntPtr.Zero) return _ndiTally;
                // A timeout of 0 reads the state at once; if nothing has changed, the last cached
                // value is returned.
                NDIlib.send_get_tally(_sendInstancePtr, ref _ndiTally, 0);
                return _ndiTally;
            }
        }

        /// <summary>
        /// Get the current tally data (WAITS for new frame up to the timeout).
        /// </summary>
        public bool GetTally(ref NDIlib.tally_t tally, int timeout)
        {
            return _sendInstancePtr != IntPtr.Zero && NDIlib.send_get_tally(_sendInstancePtr, ref tally, (uint)timeout);
        }

        /// <summary>
        /// Returns number of receivers connected to this sender. DOES NOT BLOCK! (needs delay loop)
        /// </summary>
        public int Connections => _sendInstancePtr == IntPtr.Zero ? 0 : NDIlib.send_get_no_connections(_sendInstancePtr, 0);

        /// <summary>
        /// Get the current number of receivers connected to this source. This can be used to avoid rendering
        /// when nothing is connected to the video source. (WAITS for number of connections or time out)
        /// </summary>
        /// <param name="waitMs">The amount of time in milliseconds to wait until a change occurs.</param>
        /// <returns>The current number of connections (or 0 on timeout).</returns>
        public int GetConnections(int waitMs)
        {
            return _sendInstancePtr == IntPtr.Zero ? 0 : NDIlib.send_get_no_connections(_sendInstancePtr, (uint)waitMs);
        }

        /// <summary>
        /// Send video data to connected receivers. (ASYNCHRONOUS version)
        /// The video source can be submitted asynchronously. This means that this function will return immediately and
        /// then the API will hold on to the frame.Therfore, it is important that the frame buffer is still valid, and
        /// the size etc are not changed until the next call to this function or the sender is disposed.
        /// </summary>
        public void Send(VideoFrame videoFrame)
        {
            // The frame is held asynchronously, so its buffer must stay valid until the next Send
            // or until Dispose.
            Send(ref videoFrame._ndiVideoFrame);
        }

        public void Send(ref NDIlib.video_frame_v2_t videoFrame)
        {
            if (_sendInstancePtr == IntPtr.Zero) return;
            NDIlib.send_send_video_v2(_sendInstancePtr, ref videoFrame);
        }

        /// <summary>
        /// Send audio data to connected receivers. (ASYNCHRONOUS version)
        /// </summary>
        public void Send(AudioFrame audioFrame)
        {
            Send(ref audioFrame._ndiAudioFrame);
        }

        public void Send(ref NDIlib.audio_frame_v2_t audioFrame)
        {
            if (_sendInstancePtr == IntPtr.Zero) return;
            NDIlib.send_send_audio_v2(_sendInstancePtr, ref audioFrame);
        }

        /// <summary>
        /// Execute clean-up of Disposable members
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Sender()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path does nothing, so a Sender that is never disposed leaves its
            // native instance and SDK initialisation in place.
            if (disposing)
            {
                if(this._sendInstancePtr != IntPtr.Zero)
                {
                    NDIlib.send_destroy(_sendInstancePtr);
                    this._sendInstancePtr = IntPtr.Zero;
                    // Tears down the SDK for the whole process once no other Sender is alive.
                    if (Interlocked.Decrement(ref _liveSenders) == 0)
                        NDIlib.destroy();
                }
            }
        }
    }
}
