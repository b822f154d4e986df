using System;
using System.Runtime.InteropServices;

namespace NDI
{
	/// <summary>
	/// p_data points to native memory that this struct does not own.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_metadata_frame_t
	{
		// The length of the string in UTF8 characters. This includes the NULL terminating character.
		// If this is 0, then the length is assume to be the length of a null terminated string.
		public uint length;

		// The timecode of this frame in 100-nanosecond intervals.
		public long timecode;

		// The metadata as a UTF8 XML string. This is a null terminated string.
		public IntPtr p_data;
	}
}
