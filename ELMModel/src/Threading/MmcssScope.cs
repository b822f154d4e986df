using System;
using ELM.Model.Timing;

namespace ELM.Model.Threading
{
    /// <summary>
    /// Scoped MMCSS registration of the calling thread. When the MMCSS functions are not
    /// available the scope is inactive. Dispose reverts the registration.
    /// </summary>
    public sealed class MmcssScope : IDisposable
    {
        /// <summary>
        /// Zero when registration failed or after Dispose.
        /// </summary>
        private IntPtr m_handle;

        private MmcssScope(IntPtr handle) => m_handle = handle;

        public bool IsActive => m_handle != IntPtr.Zero;

        public static MmcssScope Enter(string task)
        {
            uint taskIndex = 0;
            var handle = IntPtr.Zero;
            try
            {
                // A zero handle from a failed registration leaves the scope inactive rather than
                // throwing.
                handle = NativeMethods.AvSetMmThreadCharacteristicsW(task, ref taskIndex);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            // An inactive scope is still returned, so callers can always dispose it without
            // checks.
            return new MmcssScope(handle);
        }

        public void Dispose()
        {
            // Makes Dispose safe to repeat; the handle is reverted at most once.
            if (m_handle == IntPtr.Zero) return;
            NativeMethods.AvRevertMmThreadCharacteristics(m_handle);
            m_handle = IntPtr.Zero;
        }
    }
}
