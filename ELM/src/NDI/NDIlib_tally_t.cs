/*
 * Two flags, each marshalled as a single byte, for the program and preview states.
 */
using System.Runtime.InteropServices;

namespace NDI
{
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_tally_t
	{
		[MarshalAs(UnmanagedType.U1)]
		public bool on_program;
		[MarshalAs(UnmanagedType.U1)]
		public bool on_preview;
	}
}
