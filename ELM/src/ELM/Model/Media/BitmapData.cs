/*
 * Holds the current frame shared between a producer and its consumers: a GDI+ Bitmap, a raw pixel
 * pointer, a fallback DefaultBitmap and an orientation flag, with changes announced through
 * DataChange. Handlers are added and removed lock-free, and each change bumps SubscriptionVersion
 * so that polling code can notice it. Consumers that need CPU-side pixel bytes call WantCpuBytes
 * repeatedly, and CpuBytesWanted reports whether the last such call falls inside a time window.
 */
namespace ELM.Model.Media;

using System;
using System.Drawing;

public class BitmapData
{
    private DataChangeHandler? m_dataChange = null;
    private int m_subscriptionVersion = 0;

    public const int CpuBytesWantedWindowMs = 500;

    // Tick at which a consumer last asked for CPU-side bytes.
    // Starts far in the past so no bytes are wanted until a consumer asks.
    private long m_cpuBytesWantedAtMs = long.MinValue / 2;

    public IntPtr BitmapDataPtr { get; set; } = IntPtr.Zero;

    private Bitmap? m_bitmap;

    private Bitmap? m_defaultBitmap;

    public event DataChangeHandler? DataChange
    {
        add
        {
            // Compare-and-swap loop: it builds the combined delegate from a snapshot and retries
            // if another thread replaced the field meanwhile, so no concurrent add or remove is
            // lost.
            DataChangeHandler? prev;
            DataChangeHandler? cur = System.Threading.Volatile.Read(ref m_dataChange);
            do
            {
                prev = cur;
                cur = System.Threading.Interlocked.CompareExchange(
                    ref m_dataChange, prev + value, prev);
            }
            while (!ReferenceEquals(cur, prev));
            // Incremented after every add and remove, even when the removed handler was never
            // subscribed.
            System.Threading.Interlocked.Increment(ref m_subscriptionVersion);
        }
        remove
        {
            DataChangeHandler? prev;
            DataChangeHandler? cur = System.Threading.Volatile.Read(ref m_dataChange);
            do
            {
                prev = cur;
                cur = System.Threading.Interlocked.CompareExchange(
                    ref m_dataChange, prev - value, prev);
            }
            while (!ReferenceEquals(cur, prev));
            System.Threading.Interlocked.Increment(ref m_subscriptionVersion);
        }
    }

    public int SubscriptionVersion
    {
        get { return System.Threading.Volatile.Read(ref m_subscriptionVersion); }
    }

    public bool HasDataSubscribers
    {
        get { return System.Threading.Volatile.Read(ref m_dataChange) != null; }
    }

    public void fireDataChange()
    {
        // Reads the field once, so a handler removed on another thread between the check and the
        // call cannot cause a null invocation.
        var dataSave = System.Threading.Volatile.Read(ref m_dataChange);
        if (dataSave != null)
        {
            dataSave(this);
        }
    }

    public BitmapData(Bitmap bitmap)
    {
        m_bitmap = bitmap;
    }

    public Bitmap? Bitmap
    {
        get => m_bitmap;
        set { m_bitmap = value; }
    }

    public bool IsYInverted { get; set; } = false;

    // Consumers call this every frame they want CPU bytes; CpuBytesWanted(now)
    // goes false once they stop calling.
    public void WantCpuBytes()
    {
        System.Threading.Volatile.Write(ref m_cpuBytesWantedAtMs, Environment.TickCount64);
    }

    public bool CpuBytesWanted(long nowMs)
    {
        return CpuBytesWanted(nowMs, CpuBytesWantedWindowMs);
    }

    public bool CpuBytesWanted(long nowMs, int windowMs)
    {
        // Example: WantCpuBytes at tick 10,000 gives true at 10,400 and false at 10,500, because
        // the comparison is strict. The initial stamp of long.MinValue / 2 keeps the subtraction
        // from overflowing, as subtracting long.MinValue would.
        return (nowMs - System.Threading.Volatile.Read(ref m_cpuBytesWantedAtMs)) < windowMs;
    }

    public Bitmap? DefaultBitmap
    {
        get { return m_defaultBitmap; }
        set { m_defaultBitmap = value; }
    }

    public delegate void DataChangeHandler(BitmapData data);
}
