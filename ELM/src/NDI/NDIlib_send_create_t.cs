/*
 * Sequential struct whose name and groups are raw native pointers and whose two clock flags each
 * marshal as a one-byte bool.
 */
using System;
using System.Runtime.InteropServices;

namespace NDI
{
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_send_create_t
	{
		public IntPtr p_ndi_name;
		public IntPtr p_groups;
		[MarshalAs(UnmanagedType.U1)]
		public bool clock_video;
		[MarshalAs(UnmanagedType.U1)]
		public bool clock_audio;
	}
}
