/*
 * Lists frame kinds with fixed values, from none (0) through video, audio and metadata to error
 * (4).
 */
namespace NDI
{
	public enum NDIlib_frame_type_e
	{
		NDIlib_frame_type_none = 0,
		NDIlib_frame_type_video = 1,
		NDIlib_frame_type_audio = 2,
		NDIlib_frame_type_metadata = 3,
		NDIlib_frame_type_error = 4
	}
}
