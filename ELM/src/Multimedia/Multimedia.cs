using System;
using System.Runtime.InteropServices;

namespace Multimedia
{
	#region Structures

	/// <summary>
	/// Smallest and largest timer period that can be set, laid out to match the native struct.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TimerCaps
	{
		public Int32 periodMin;
		public Int32 periodMax;
	}

	#endregion

	#region Enumerations

	public enum TimerMode
	{
		OneShot  = 0,   // Event occurs once, after delay
		Periodic = 1,   // Event occurs periodically
	}

	#endregion
}
