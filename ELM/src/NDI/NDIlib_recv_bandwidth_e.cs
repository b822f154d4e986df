namespace NDI
{
	/// <summary>
	/// The values are not in order. Audio-only is 10, between lowest and highest.
	/// </summary>
	public enum NDIlib_recv_bandwidth_e : uint
	{
		// When no video streams are actually being delivered or only video is being delivered you can 
		// specify that the system should not care about reducing the total bandwidth in the system. This
		// is important since when discovering streams.
		NDIlib_recv_bandwidth_audio_only = 10,

		// Low quality and low bandwidth video selection.
		NDIlib_recv_bandwidth_lowest = 0,

		// The highest quality video and full bandwidth.
		NDIlib_recv_bandwidth_highest = 100
	}
}
