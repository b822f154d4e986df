// Stands in for the NDI SDK's NewTek.NDIlib interop: no NDI runtime is installed, so initialize() fails and nothing is found, sent or received.
using System.Runtime.InteropServices;

namespace NewTek
{
    /// <summary>
    /// The NDI runtime's entry points. Without the runtime, initialize() reports failure, finders,
    /// receivers and senders are never created (null handles) and every call on a null handle does
    /// nothing.
    /// </summary>
    public static class NDIlib
    {
        public enum frame_type_e
        {
            frame_type_none = 0,
            frame_type_video = 1,
            frame_type_audio = 2,
            frame_type_metadata = 3,
            frame_type_error = 4,
            frame_type_status_change = 100,
        }

        public enum frame_format_type_e
        {
            frame_format_type_interleaved = 0,
            frame_format_type_progressive = 1,
            frame_format_type_field_0 = 2,
            frame_format_type_field_1 = 3,
        }

        public enum FourCC_type_e
        {
            FourCC_type_BGRA = 0x41524742,
            FourCC_type_BGRX = 0x58524742,
        }

        public enum recv_color_format_e
        {
            recv_color_format_BGRX_BGRA = 0,
            recv_color_format_UYVY_BGRA = 1,
        }

        /// <summary>
        /// The SDK also defines audio-only and metadata-only bandwidths, which this enum lacks.
        /// </summary>
        public enum recv_bandwidth_e
        {
            recv_bandwidth_lowest = 0,
            recv_bandwidth_highest = 100,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct source_t
        {
            public IntPtr p_ndi_name;
            public IntPtr p_url_address;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct find_create_t
        {
            [MarshalAs(UnmanagedType.U1)] public bool show_local_sources;
            public IntPtr p_groups;
            public IntPtr p_extra_ips;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct recv_create_v3_t
        {
            public source_t source_to_connect_to;
            public recv_color_format_e color_format;
            public recv_bandwidth_e bandwidth;
            [MarshalAs(UnmanagedType.U1)] public bool allow_video_fields;
            public IntPtr p_ndi_recv_name;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct send_create_t
        {
            public IntPtr p_ndi_name;
            public IntPtr p_groups;
            [MarshalAs(UnmanagedType.U1)] public bool clock_video;
            [MarshalAs(UnmanagedType.U1)] public bool clock_audio;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct tally_t
        {
            [MarshalAs(UnmanagedType.U1)] public bool on_program;
            [MarshalAs(UnmanagedType.U1)] public bool on_preview;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct video_frame_v2_t
        {
            public int xres;
            public int yres;
            public FourCC_type_e FourCC;
            public int frame_rate_N;
            public int frame_rate_D;
            public float picture_aspect_ratio;
            public frame_format_type_e frame_format_type;
            public long timecode;
            public IntPtr p_data;
            public int line_stride_in_bytes;
            public IntPtr p_metadata;
            public long timestamp;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct audio_frame_v2_t
        {
            public int sample_rate;
            public int no_channels;
            public int no_samples;
            public long timecode;
            public IntPtr p_data;
            public int channel_stride_in_bytes;
            public IntPtr p_metadata;
            public long timestamp;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct metadata_frame_t
        {
            public int length;
            public long timecode;
            public IntPtr p_data;
        }

        /// <summary>False: the NDI runtime is not installed.</summary>
        public static bool initialize() => false;

        public static void destroy()
        {
        }

        /// <summary>NDI needs SSE4.2 on x86; other processors are taken as supported.</summary>
        public static bool is_supported_CPU()
        {
            return !System.Runtime.Intrinsics.X86.X86Base.IsSupported || System.Runtime.Intrinsics.X86.Sse42.IsSupported;
        }

        public static IntPtr find_create_v2(ref find_create_t p_create_settings) => IntPtr.Zero;

        public static void find_destroy(IntPtr p_instance)
        {
        }

        /// <summary>
        /// Returns false at once and ignores timeout_in_ms, whereas the SDK call blocks for up to
        /// that timeout waiting for new sources, so a loop around this call spins without pausing.
        /// </summary>
        public static bool find_wait_for_sources(IntPtr p_instance, uint timeout_in_ms) => false;

        public static IntPtr find_get_current_sources(IntPtr p_instance, ref uint p_no_sources)
        {
            p_no_sources = 0;
            return IntPtr.Zero;
        }

        public static IntPtr recv_create_v3(ref recv_create_v3_t p_create_settings) => IntPtr.Zero;

        public static void recv_destroy(IntPtr p_instance)
        {
        }

        public static bool recv_set_tally(IntPtr p_instance, ref tally_t p_tally) => false;

        /// <summary>Without a receiver nothing arrives: an error frame type.</summary>
        public static frame_type_e recv_capture_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data, ref audio_frame_v2_t p_audio_data, ref metadata_frame_t p_metadata, uint timeout_in_ms)
        {
            // timeout_in_ms is ignored as well, so this returns at once, whereas the SDK waits up
            // to the timeout for a frame.
            return frame_type_e.frame_type_error;
        }

        public static void recv_free_video_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data)
        {
        }

        public static void recv_free_audio_v2(IntPtr p_instance, ref audio_frame_v2_t p_audio_data)
        {
        }

        public static void recv_free_metadata(IntPtr p_instance, ref metadata_frame_t p_metadata)
        {
        }

        public static IntPtr recv_get_web_control(IntPtr p_instance) => IntPtr.Zero;

        public static void recv_free_string(IntPtr p_instance, IntPtr p_string)
        {
        }

        public static IntPtr send_create(ref send_create_t p_create_settings) => IntPtr.Zero;

        public static void send_destroy(IntPtr p_instance)
        {
        }

        /// <summary>
        /// Returns false at once without waiting for timeout_in_ms, whereas the SDK blocks for up
        /// to that time waiting for a tally change.
        /// </summary>
        public static bool send_get_tally(IntPtr p_instance, ref tally_t p_tally, uint timeout_in_ms) => false;

        /// <summary>
        /// Gives 0 at once, whereas the SDK waits up to timeout_in_ms for a connection before
        /// reporting the count.
        /// </summary>
        public static int send_get_no_connections(IntPtr p_instance, uint timeout_in_ms) => 0;

        public static void send_send_video_v2(IntPtr p_instance, ref video_frame_v2_t p_video_data)
        {
        }

        public static void send_send_audio_v2(IntPtr p_instance, ref audio_frame_v2_t p_audio_data)
        {
        }
    }
}
