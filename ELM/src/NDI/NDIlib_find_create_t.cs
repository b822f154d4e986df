/*
 * Sequential struct for native code: the bool marshals as one byte, and the group and extra IP
 * strings are raw pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace NDI
{
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_find_create_t
	{
		[MarshalAs(UnmanagedType.U1)]
		public bool show_local_sources;
		public IntPtr p_groups;
		public IntPtr p_extra_ips;
	}
}
