/*
 * Four color format choices, numbered 0 to 3, each naming a format pair such as UYVY with BGRA.
 */
namespace NDI
{
	public enum NDIlib_recv_color_format_e
	{
		NDIlib_recv_color_format_e_BGRX_BGRA = 0,
		NDIlib_recv_color_format_e_UYVY_BGRA = 1,
		NDIlib_recv_color_format_e_RGBX_RGBA = 2,
		NDIlib_recv_color_format_e_UYVY_RGBA = 3
	}
}
