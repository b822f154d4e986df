
namespace ELM.Model.Media.GLSL;

// Bookkeeping for one render pass's z sweep in the asynchronous readback:
// which source's stack is pending in the combined buffer and with what
// geometry, so the next pass can claim and deliver it.
internal sealed class VolumeReadback
{
    /// <summary>
    /// 268,435,456 bytes is exactly 256 MiB.
    /// </summary>
    public const long DefaultBudgetBytes = 268_435_456L; // 256 MB

    object m_owner;         // the source whose stack is in the pending buffer
    int m_slices;           // that stack's slice count
    int m_planes;           // how many of its planes it holds
    int m_planeBytes;       // 24-bit BGR rows
    bool m_pending;         // a frame was issued and may be claimed

    public bool HasPending => m_pending;

    public static int PlaneBytes(int width, int height)
        => BitmapHelpers.Stride(width, System.Drawing.Imaging.PixelFormat.Format24bppRgb) * height;

    /// <summary>The staging cost fits the per-pass budget (computed in long,
    /// so it cannot overflow).</summary>
    public static bool Fits(int planes, int planeBytes, long budgetBytes)
        => planes > 0 && planeBytes > 0 && (long)planes * planeBytes <= budgetBytes;

    /// <summary>Byte offset of a plane inside the combined volume buffer.</summary>
    public static IntPtr Offset(int plane, int planeBytes)
        => (IntPtr)((long)plane * planeBytes);

    // A single plane serves every slice; otherwise each slice has its own plane.
    public static int PlaneForSlice(int slice, int planes) => planes == 1 ? 0 : slice;

    /// <summary>The just-rendered frame is now awaiting upload.</summary>
    public void Issued(object owner, int slices, int planes, int planeBytes)
    {
        m_owner = owner;
        m_slices = slices;
        m_planes = planes;
        m_planeBytes = planeBytes;
        m_pending = true;
    }

    /// <summary>Claims the pending frame, clearing it either way; true only if
    /// it is this owner's and matches the requested geometry.</summary>
    public bool TryTake(object owner, int slices, int planeBytes, out int planes)
    {
        planes = m_planes;
        // The owner is compared by reference, so a new settings object for the same source never
        // claims an older stack.
        bool available = m_pending && owner == m_owner && slices == m_slices && planeBytes == m_planeBytes;
        Discard();
        return available;
    }

    /// <summary>Drops a pending frame that will never be delivered.</summary>
    public void Discard()
    {
        m_pending = false;
        m_owner = null;
    }
}
