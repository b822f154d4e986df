namespace NDI
{
	/// <summary>
	/// Progressive is 1 and interleaved is 0, so they are not in order.
	/// </summary>
	public enum NDIlib_frame_format_type_e
	{
		// A progressive frame
		NDIlib_frame_format_type_progressive = 1,

		// A interlaced frame with the field order defined by the video stream
		NDIlib_frame_format_type_interleaved = 0,

		// Individual fields
		NDIlib_frame_format_type_field_0 = 2,
		NDIlib_frame_format_type_field_1 = 3,
	}
}
