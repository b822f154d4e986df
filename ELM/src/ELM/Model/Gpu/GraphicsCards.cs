using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using ELM.Model.Diagnostics;
using ELM.Model.Media.GLSL;

namespace ELM.Model.Gpu {
    /// <summary>
    /// One graphics adapter as DXGI sees it.
    /// </summary>
    public sealed class GraphicsAdapter {
        /// <summary>
        /// Empty rather than null, so comparing descriptions never meets a null string.
        /// </summary>
        public string Description = "";
        public uint VendorId;
        public long DedicatedMemoryBytes;

        public override string ToString() => Description;
    }

    /// <summary>
    /// The renderer OpenGL actually got, which is the authority on what drew the picture.
    /// </summary>
    public sealed class OpenGLRendererInfo {
        public string Renderer = "";
        public string Vendor = "";
        public string Version = "";
    }

    /// <summary>
    /// Any of the three fields may be null when DXGI or the OpenGL probe could not answer.
    /// </summary>
    public sealed class GraphicsCardReport {
        public OpenGLRendererInfo InUse;        // what OpenGL actually drew with
        public GraphicsAdapter HighPerformance; // what Windows assigns to this program
        public GraphicsAdapter PowerSaving;     // the other card

        /// <summary>True when Windows reports two different cards for the two preferences.</summary>
        public bool HasTwoCards =>
            HighPerformance != null && PowerSaving != null
            && !string.Equals(HighPerformance.Description, PowerSaving.Description, System.StringComparison.Ordinal);

        /// <summary>
        /// True while OpenGL is drawing on the high-performance card, and also when there is no second card to be on.
        /// </summary>
        public bool OnHighPerformance => !HasTwoCards || (InUse != null && GraphicsCards.IsSameCard(InUse, HighPerformance, PowerSaving));
    }

    /// <summary>
    /// Reads the machine's graphics cards for the diagnostics through IDXGIFactory6::EnumAdapterByGpuPreference.
    ///
    /// Windows' choice is not necessarily where the program is actually drawing. See ProbeOpenGL.
    /// </summary>
    public static class GraphicsCards {
        public const uint VENDOR_NVIDIA = 0x10DE;
        public const uint VENDOR_AMD = 0x1002;
        public const uint VENDOR_INTEL = 0x8086;

        [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1", ExactSpelling = true)]
        private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

        /// <summary>
        /// Interface IDs passed to COM by ref, so each call copies them into a local first.
        /// </summary>
        private static readonly Guid IID_IDXGIFactory6 = new Guid(awe.jlw(449994));
        private static readonly Guid IID_IDXGIAdapter1 = new Guid(awe.jlw(449935));

        private const int DXGI_GPU_PREFERENCE_MINIMUM_POWER = 1;
        private const int DXGI_GPU_PREFERENCE_HIGH_PERFORMANCE = 2;
        private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 0x2;

        // IUnknown::Release is vtable slot 2; IDXGIFactory6::EnumAdapterByGpuPreference and
        // IDXGIAdapter1::GetDesc1 are read from their vtables by index.
        private const int SLOT_RELEASE = 2;
        /// <summary>
        /// Vtable slot indexes count every inherited method from IUnknown upward; a wrong index
        /// calls a different method with the same arguments.
        /// </summary>
        private const int SLOT_FACTORY_ENUM_ADAPTER_BY_GPU_PREFERENCE = 29;
        private const int SLOT_ADAPTER_GET_DESC1 = 10;

        // HRESULT signed; strings are fixed in-struct WCHAR[128].
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DXGI_ADAPTER_DESC1 {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint VendorId;
            public uint DeviceId;
            public uint SubSysId;
            public uint Revision;
            public UIntPtr DedicatedVideoMemory;
            public UIntPtr DedicatedSystemMemory;
            public UIntPtr SharedSystemMemory;
            public uint AdapterLuidLow;
            public int AdapterLuidHigh;
            public uint Flags;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int EnumAdapterByGpuPreferenceFn(IntPtr factory, uint index, int preference, ref Guid riid, out IntPtr adapter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetDesc1Fn(IntPtr adapter, out DXGI_ADAPTER_DESC1 desc);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate uint ReleaseFn(IntPtr unknown);

        /// <summary>
        /// Reads the object's vtable pointer, then the function pointer at index times pointer
        /// size; with 8-byte pointers slot 10 sits at offset 80.
        /// </summary>
        private static T slot<T>(IntPtr com, int index) where T : Delegate {
            var vtable = Marshal.ReadIntPtr(com);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, index * IntPtr.Size));
        }

        /// <summary>
        /// Null-tolerant, so finally blocks can release pointers that were never filled.
        /// </summary>
        private static void release(IntPtr com) {
            if (com != IntPtr.Zero)
                slot<ReleaseFn>(com, SLOT_RELEASE)(com);
        }

        /// <summary>
        /// Windows' own high-performance and minimum-power candidates, skipping software adapters such as the
        /// Microsoft Basic Render Driver.
        /// </summary>
        public static (GraphicsAdapter HighPerformance, GraphicsAdapter PowerSaving) ByPreference() {
            IntPtr factory = IntPtr.Zero;
            try {
                var iid = IID_IDXGIFactory6;
                int h = CreateDXGIFactory1(ref iid, out factory);
                // A negative HRESULT means failure, including systems without IDXGIFactory6; both
                // cards are then reported as unknown.
                if (h < 0 || factory == IntPtr.Zero)
                    return (null, null);
                return (firstHardware(factory, DXGI_GPU_PREFERENCE_HIGH_PERFORMANCE),
                        firstHardware(factory, DXGI_GPU_PREFERENCE_MINIMUM_POWER));
            }
            catch (Exception e) { Log.Info(awe.jlw(340320) + e.Message); return (null, null); }
            finally { release(factory); }
        }

        /// <summary>
        /// Returns the first non-software adapter in the preference order, or null when there is
        /// none.
        /// </summary>
        private static GraphicsAdapter firstHardware(IntPtr factory, int preference) {
            var enumerate = slot<EnumAdapterByGpuPreferenceFn>(factory, SLOT_FACTORY_ENUM_ADAPTER_BY_GPU_PREFERENCE);
            // Bounded at 16 so a misbehaving enumeration cannot loop forever.
            for (uint i = 0; i < 16; i++) {
                var iid = IID_IDXGIAdapter1;
                if (enumerate(factory, i, preference, ref iid, out var adapter) < 0 || adapter == IntPtr.Zero)     // DXGI_ERROR_NOT_FOUND past the end
                    return null;
                try {
                    // An adapter whose description cannot be read is skipped, not treated as the
                    // end.
                    if (slot<GetDesc1Fn>(adapter, SLOT_ADAPTER_GET_DESC1)(adapter, out var desc) < 0)
                        continue;
                    if ((desc.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0)
                        continue;
                    return new GraphicsAdapter {
                        Description = (desc.Description ?? "").Trim(),
                        VendorId = desc.VendorId,
                        DedicatedMemoryBytes = (long) desc.DedicatedVideoMemory.ToUInt64(),
                    };
                }
                finally {
                    // Released on every path, including the continue branches.
                    release(adapter);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the throwaway context GLSLOpenGL would use, reads its renderer strings and tears it down, on a
        /// background thread of its own.
        ///
        /// Returns null when OpenGL cannot be reached or the probe does not finish within ten seconds.
        /// </summary>
        public static OpenGLRendererInfo ProbeOpenGL() {
            OpenGLRendererInfo info = null;
            // Context creation runs on a thread of its own so a hung driver cannot block the
            // caller beyond the join timeout.
            var t = new Thread(() => {
                GLSLOpenGL gl = null;
                try {
                    gl = new GLSLOpenGL();
                    gl.Create(16, 16, false);
                    info = new OpenGLRendererInfo {
                        Renderer = gl.GetString(GLSLOpenGL.GL_RENDERER) ?? "",
                        Vendor   = gl.GetString(GLSLOpenGL.GL_VENDOR) ?? "",
                        Version  = gl.GetString(GLSLOpenGL.GL_VERSION) ?? "",
                    };
                }
                catch (Exception e) { Log.Info(awe.jlw(449612) + e.Message); }
                finally {
                    try { gl?.Destroy(); } catch { }
                }
            });
            // Background, so a probe that never returns does not keep the process alive at exit.
            t.IsBackground = true;
            t.Name = awe.jlw(382229);
            t.Start();
            // After a timeout the thread keeps running and may still write info, but that value is
            // no longer read.
            if (!t.Join(10000))
                return null;
            return info;
        }

        /// <summary>
        /// Both queries run on every call, and the OpenGL probe can take up to ten seconds.
        /// </summary>
        public static GraphicsCardReport Report() {
            var (high, lowPower) = ByPreference();
            var r = new GraphicsCardReport {
                InUse = ProbeOpenGL(),
                HighPerformance = high,
                PowerSaving = lowPower,
            };
            Log.Info(awe.jlw(382406) + r.InUse?.Renderer + awe.jlw(382371) + r.InUse?.Vendor + awe.jlw(382377) + high + awe.jlw(382016) + lowPower + awe.jlw(383815) + r.OnHighPerformance);
            return r;
        }

        /// <summary>
        /// GL_VENDOR names the vendor, which settles the adapter whenever each vendor's devices are distinct.
        /// </summary>
        public static uint VendorOf(string glVendor) {
            var v = glVendor ?? "";
            bool has(string s) => v.Contains(s, System.StringComparison.OrdinalIgnoreCase);
            if (has(awe.jlw(395699)))                      return VENDOR_NVIDIA;
            if (v.StartsWith(awe.jlw(458323), System.StringComparison.OrdinalIgnoreCase) || has(awe.jlw(458335)) || has(awe.jlw(458244))) return VENDOR_AMD;
            if (has(awe.jlw(450274)))                    return VENDOR_INTEL;
            return 0;
        }

        /// <summary>
        /// Whether <paramref name="gl"/> is running on <paramref name="card"/>. Vendor decides it when the two
        /// cards are different vendors; when they are the same vendor, the model name does.
        /// </summary>
        public static bool IsSameCard(OpenGLRendererInfo gl, GraphicsAdapter card, GraphicsAdapter other) {
            if (gl == null || card == null) return false;
            uint glVendor = VendorOf(gl.Vendor);
            // When the two cards come from different vendors, or there is no other card, the
            // vendor alone decides.
            if (other == null || card.VendorId != other.VendorId)
                return glVendor != 0 && glVendor == card.VendorId;
            // A tie in name score counts as not the same card.
            return nameScore(gl.Renderer, card.Description) > nameScore(gl.Renderer, other.Description);
        }

        /// <summary>
        /// Counts the words of the adapter description the renderer string repeats, ignoring the words every
        /// adapter shares.
        /// </summary>
        private static int nameScore(string renderer, string description) {
            var ignore = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                awe.jlw(450243), awe.jlw(450190), awe.jlw(449881), awe.jlw(449836),
                awe.jlw(450025), awe.jlw(450038), awe.jlw(450047),
            };
            // The description is split on spaces, slashes and parentheses, and each remaining word
            // is looked up as a substring of the renderer, ignoring case.
            return (description ?? "")
                .Split(new[] { ' ', '/', '(', ')' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !ignore.Contains(w))
                .Count(w => (renderer ?? "").IndexOf(w, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
