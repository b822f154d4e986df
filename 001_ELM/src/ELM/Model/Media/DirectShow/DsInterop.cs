using System.Runtime.InteropServices;

namespace ELM.Model.Media.DirectShow
{
    internal static class DsInterop
    {
        /// <summary>
        /// Returns a COM HRESULT rather than throwing. By COM convention the reserved argument is
        /// 0.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "CreateBindCtx")]
        public static extern int CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx bindContext);

        /// <summary>
        /// CharSet.Unicode sends the display name as UTF-16, as the wide COM entry point expects.
        /// charsEaten reports how much of the name was parsed.
        /// </summary>
        [DllImport("ole32.dll", EntryPoint = "MkParseDisplayName", CharSet = CharSet.Unicode)]
        public static extern int MkParseDisplayName(System.Runtime.InteropServices.ComTypes.IBindCtx bindContext, string displayName,
            out int charsEaten, out System.Runtime.InteropServices.ComTypes.IMoniker moniker);
    }

    /// <summary>
    /// Values are written out explicitly and start at 1, so the numbers stay fixed if members are
    /// reordered. Do not renumber them.
    /// </summary>
    public enum PhysicalConnectorType
    {
        Video_Tuner = 1,
        Video_Composite = 2,
        Video_SVideo = 3,
        Video_RGB = 4,
        Video_YRYBY = 5,
        Video_SerialDigital = 6,
        Video_ParallelDigital = 7,
        Video_SCSI = 8,
        Video_AUX = 9,
        Video_1394 = 10,
        Video_USB = 11,
        Video_VideoDecoder = 12,
        Video_VideoEncoder = 13,
        Video_SCART = 14,
        Video_Black = 15
    }
}
