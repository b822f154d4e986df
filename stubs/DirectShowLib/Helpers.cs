// Stands in for DirectShowLib's DsError and DsUtils helpers.
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public static class DsError
    {
        /// <summary>Throws the exception a failed HRESULT (negative) stands for; success codes pass.</summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static class DsUtils
    {
        /// <summary>Frees the format block and the IUnknown a media type holds, and clears them.</summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null)
                return;
            if (mediaType.formatSize != 0 && mediaType.formatPtr != IntPtr.Zero)
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
            if (mediaType.unkPtr != IntPtr.Zero)
                Marshal.Release(mediaType.unkPtr);
            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
            mediaType.unkPtr = IntPtr.Zero;
        }
    }
}
