using System;
using System.Runtime.InteropServices;

namespace NDI
{
	/// <summary>
	/// Laid out to match the native struct. Each channel's data starts channel_stride_in_bytes
	/// after the one before.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_audio_frame_t
	{
		// The sample-rate of this buffer.
		public uint sample_rate;

		// The number of audio channels.
		public uint no_channels;

		// The number of audio samples per channel.
		public uint no_samples;

		// The timecode of this frame in 100-nanosecond intervals.
		public long timecode;

		// The audio data. This is organized as 32-bit floating- point deinterleaved data. The first
		// sample of the first channel is at p_data[0], then the second sample of the first channel
		// follows this at p_data[1], with all samples in the first channel followed by the first
		// sample of the second channel. That is, the second channel is offset from the first channel
		// by "no_samples" floats. All audio frames will follow this ordering and be "channels"
		// secondary buffer streams. This is planar audio which Microsoft refer to as floating-point
		// planar audio.
		public IntPtr p_data;

		// The number of bytes (bytes, not samples) between each channel in memory.
		public uint channel_stride_in_bytes;
	}
}
