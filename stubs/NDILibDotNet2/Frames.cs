// Stands in for the NDI SDK wrapper's NewTek.NDI.VideoFrame and AudioFrame: frames in managed-owned native buffers.
using System.Runtime.InteropServices;

namespace NewTek.NDI
{
    /// <summary>A progressive BGRA video frame whose pixel buffer this object owns.</summary>
    public class VideoFrame : IDisposable
    {
        /// <summary>
        /// Only a zeroed frame struct is held here, with no buffer or Dispose, unlike the wrapper's
        /// AudioFrame, which allocates and frees its sample buffer.
        /// </summary>
        public NDIlib.video_frame_v2_t _ndiVideoFrame;

        public VideoFrame(int xres, int yres, float aspectRatio, int frameRateNumerator, int frameRateDenominator, NDIlib.frame_format_type_e format)
        {
            int stride = xres * 4;
            _ndiVideoFrame = new NDIlib.video_frame_v2_t
            {
                xres = xres,
                yres = yres,
                FourCC = NDIlib.FourCC_type_e.FourCC_type_BGRA,
                frame_rate_N = frameRateNumerator,
                frame_rate_D = frameRateDenominator,
                picture_aspect_ratio = aspectRatio,
                frame_format_type = format,
                p_data = Marshal.AllocHGlobal(stride * yres),
                line_stride_in_bytes = stride,
            };
        }

        public IntPtr BufferPtr => _ndiVideoFrame.p_data;

        public void Dispose()
        {
            if (_ndiVideoFrame.p_data != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ndiVideoFrame.p_data);
                _ndiVideoFrame.p_data = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Only a zeroed frame struct is held here, with no buffer or Dispose, unlike the wrapper's
    /// AudioFrame, which allocates and frees its sample buffer.
    /// </summary>
    public class AudioFrame
    {
        public NDIlib.audio_frame_v2_t _ndiAudioFrame;
    }
}
