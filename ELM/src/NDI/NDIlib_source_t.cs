/*
 * Sequential pair of raw pointers, one to a source name and one to its IP address.
 */
using System;
using System.Runtime.InteropServices;

namespace NDI
{
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_source_t
	{
		public IntPtr p_ndi_name;
		public IntPtr p_ip_address;
	}
}
