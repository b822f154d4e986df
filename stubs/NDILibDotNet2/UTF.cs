// Stands in for the NDI SDK wrapper's NewTek.NDI.UTF: managed strings to and from native UTF-8.
using System.Runtime.InteropServices;
using System.Text;

namespace NewTek.NDI
{
    public static class UTF
    {
        /// <summary>A zero-terminated UTF-8 copy in global memory; the caller frees it with FreeHGlobal.</summary>
        public static IntPtr StringToUtf8(string managedString)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(managedString);
            IntPtr buffer = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            Marshal.WriteByte(buffer, bytes.Length, 0);
            return buffer;
        }

        /// <summary>The string a zero-terminated UTF-8 pointer holds; null for a null pointer.</summary>
        public static string Utf8ToString(IntPtr nativeUtf8)
        {
            return nativeUtf8 == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(nativeUtf8);
        }
    }
}
