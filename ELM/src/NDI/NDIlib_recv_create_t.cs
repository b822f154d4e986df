using System.Runtime.InteropServices;

namespace NDI
{
	/// <summary>
	/// Fields are laid out in this order to match the native struct. Do not reorder them.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NDIlib_recv_create_t
	{

		/// <summary>
		/// Names the sender this receiver connects to.
		/// </summary>
		public NDIlib_source_t source_to_connect_to;

		// Your preferred color format
		public NDIlib_recv_color_format_e color_format;

		// The bandwidth setting that you wish to use
		public NDIlib_recv_bandwidth_e bandwidth;

		// When this flag is FALSE, all video that you receive will be progressive. For sources that
		// provide fields, this is de-interlaced on the receiving side (because we cannot change the
		// image format, as it's not a compression format).  Note that we NEVER de-interlace SD video
		// and instead just pass it through as it should be.  This is because no SD display today can
		// actually display the interlaced image, it has to be de-interlaced at the display.  We don't
		// want that to be done in software, so we pass SD material through in the and let the end
		// display do what it needs to do.
		// If you are using these images for something like a video-wall, then you may want to allow
		// for fielded video (in which case 59.94fps input will give you 59.94 fields per second, and
		// you will need to work out how to display then notwithstanding that your display is
		// progressive.  For tally we leave these as a single frame per since it does not matter.
		[MarshalAs(UnmanagedType.U1)]
		public bool allow_video_fields;
	}
}
