using System.Runtime.InteropServices;

namespace NDI
{
	/// <summary>
	/// Counts are only approximate.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_recv_queue_t
	{
		// The approximate number of video frames held at this NDI receiver. This should not be assumed to
		// be exact, but given an idea of what is known at the NDI receiver.
		// Starting in v3.5 of the NDI library this value is no longer expected to be used.
		public long m_video_frames;

		// The approximate number of audio frames held at this NDI receiver. This should not be assumed to
		// be exact, but given an idea of what is known at the NDI receiver.
		// Starting in v3.5  of the NDI library this value is no longer expected to be used.
		public long m_audio_frames;

		// The approximate number of metadata frames held at this NDI receiver. This should not be assumed to
		// be exact, but given an idea of what is known at the NDI receiver.
		public long m_metadata_frames;
	}
}
