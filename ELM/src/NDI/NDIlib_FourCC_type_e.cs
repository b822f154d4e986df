using System.Runtime.InteropServices;

namespace NDI
{
	/// <summary>
	/// Each value is four ASCII bytes, read little-endian, so the first letter is the lowest byte.
	/// </summary>
	public enum NDIlib_FourCC_type_e : uint
	{
		// YCbCr color space using 4:2:2.
		NDIlib_FourCC_type_UYVY = 0x59565955,

		// YCbCr + Alpha color space, using 4:2:2:4. In memory there are two separate planes. First 
		// all of the Y (luminance) pixels, followed immediately by the interleaved Cb and Cr, and then
		// the alpha channel. When specifying the stride, it is the stride of each line of Y, Cb, Cr, and A
		// and not the sum.
		NDIlib_FourCC_type_UYVA = 0x41565955,

		// PC Standard BGRA. Each pixel is a word aligned for fast access. These colors are
		// 'normal U8 colors'. For practical purposes, they can be considered to be sRGB colors.
		NDIlib_FourCC_type_BGRA = 0x41524742,

		// PC Standard BGR. This uses the same memory layout as NDIlib_FourCC_type_BGRA except that the 
		// alpha channel is ignored.
		NDIlib_FourCC_type_BGRX = 0x58524742,

		// PC Standard RGBA. This is RGBA where each pixel is a word aligned for fast access.  The speed
		// different between RGBA and RGBx and BGRA and BGRx is nominal.  These colors are 'normal U8 colors'. 
		// For practical purposes, they can be considered to be sRGB colors.
		NDIlib_FourCC_type_RGBA = 0x41424752,

		// PC Standard RGB. This uses the same memory layout as NDIlib_FourCC_type_RGBA except that the
		// alpha channel is ignored.
		NDIlib_FourCC_type_RGBX = 0x58424752
	}
}
