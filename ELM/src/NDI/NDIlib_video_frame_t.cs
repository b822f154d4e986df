using System;
using System.Runtime.InteropServices;

namespace NDI
{
	/// <summary>
	/// Field order must match the native struct. For example, 30000 over 1001 gives about 29.97
	/// frames a second.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_video_frame_t
	{
		// The resolution of this frame
		public uint xres, yres;

		// What FourCC this is with. This can be two values
		public NDIlib_FourCC_type_e FourCC;

		// What the frame-rate is
		public uint frame_rate_N, frame_rate_D;

		// What the picture aspect ratio is
		public float picture_aspect_ratio;

		// Is this a fielded frame, or is it progressive
		public NDIlib_frame_format_type_e frame_format_type;

		// The timecode of this frame in 100ns intervals
		public long timecode;

		// The video data.
		public IntPtr p_data;

		// The inter line stride of the video data
		public uint line_stride_in_bytes;
	}
}
