using System;
using System.Runtime.InteropServices;

namespace NDI
{
	/// <summary>
	/// The fields are private and are only filled by marshalling.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_audio_frame_interleaved_16s_t
	{
		// The sample-rate of this buffer.
		uint sample_rate;

		// The number of audio channels.
		uint no_channels;

		// The number of audio samples per channel.
		uint no_samples;

		// The timecode of this frame in 100-nanosecond intervals.
		long timecode;

		// The reference level for the m_p_data samples below.
		uint reference_level;

		// The audio data, interleaved 16-bit samples.
		IntPtr p_data; // 16-bit interleaved audio samples.
	}
}
