using System.Runtime.InteropServices;

namespace NDI
{
	/// <summary>
	/// Counters that only grow. Compare two readings to find dropped frames.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_recv_performance_t
	{
		// The number of video & audio frames. This is a running total that never decreases and should be
		// used by a client to determine if any frames have been dropped by comparing it with its own corresponding
		// count of frames that it has received.
		public long m_video_frames;
		public long m_audio_frames;
		public long m_metadata_frames;
	}
}
