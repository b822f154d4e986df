/*
 * Declares the ole32 calls that turn a display name into a COM moniker; CreateBindCtx supplies the
 * bind context that MkParseDisplayName needs.
 */
using System.Runtime.InteropServices;

namespace ELM.Model.Media.DirectShow
{
    internal static class DsInterop
    {
        /// <summary>
        /// Each call returns an HRESULT, where a negative value means failure.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "CreateBindCtx")]
        public static extern int CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx bindContext);

        [DllImport("ole32.dll", EntryPoint = "MkParseDisplayName", CharSet = CharSet.Unicode)]
        public static extern int MkParseDisplayName(System.Runtime.InteropServices.ComTypes.IBindCtx bindContext, string displayName,
            out int charsEaten, out System.Runtime.InteropServices.ComTypes.IMoniker moniker);
    }
}
