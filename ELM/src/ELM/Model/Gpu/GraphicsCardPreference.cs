using System;
using Microsoft.Win32;

namespace ELM.Model.Gpu {
    /// <summary>
    /// The real store, under HKEY_CURRENT_USER\Software\Microsoft\DirectX\UserGpuPreferences.
    ///
    /// Every other entry in that key belongs to some other program on the machine, so this only reads and
    /// writes the value named after the given executable.
    /// </summary>
    public sealed class RegistryGpuPreferenceStore : IGpuPreferenceStore {
        public string Read(string exePath) {
            using (var key = Registry.CurrentUser.OpenSubKey(WindowsGpuPreference.KEY, false))
                return key?.GetValue(exePath) as string;
        }

        public void Write(string exePath, string data) {
            // Null data means delete this executable's value.
            if (data == null) {
                // Only ever this program's own entry, and the subkey is opened for writing, not created:
                // deleting an entry must not be the thing that first brings this key into existence.
                using (var key = Registry.CurrentUser.OpenSubKey(WindowsGpuPreference.KEY, true))
                    key?.DeleteValue(exePath, false);
                return;
            }
            // Created on demand: a machine with no DirectX per-application settings at all has no such key.
            using (var key = Registry.CurrentUser.CreateSubKey(WindowsGpuPreference.KEY, true))
                key.SetValue(exePath, data, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// The graphics-card choice, against one executable's registry entry.
    /// </summary>
    public sealed class GraphicsCardPreference {
        private readonly IGpuPreferenceStore m_store;
        private readonly string m_exePath;

        public GraphicsCardPreference(IGpuPreferenceStore store, string exePath) {
            // The path is the registry value name, so an empty one would address the key's default
            // value.
            m_store = store ?? throw new ArgumentNullException(nameof(store));
            if (string.IsNullOrEmpty(exePath))
                throw new ArgumentException(awe.jlw(382140), nameof(exePath));
            m_exePath = exePath;
        }

        /// <summary>
        /// What Windows currently holds for this executable, for the diagnostics window.
        /// </summary>
        public GraphicsCardChoice WindowsChoice =>
            WindowsGpuPreference.ChoiceFor(WindowsGpuPreference.Parse(m_store.Read(m_exePath)));

        /// <summary>
        /// Honours a saved choice at startup and returns the choice in force.
        ///
        /// With nothing saved, what Windows already holds is kept; when Windows holds nothing either, the
        /// high-performance card is asked for.
        /// </summary>
        public GraphicsCardChoice ApplyAtStartup(GraphicsCardChoice? saved) {
            var windows = m_store.Read(m_exePath);
            var inForce = WindowsGpuPreference.Parse(windows);

            // On a first run with nothing saved, what Windows holds is adopted; if it holds
            // nothing, high performance is written.
            if (saved == null) {
                if (inForce != null)
                    return WindowsGpuPreference.ChoiceFor(inForce);
                m_store.Write(m_exePath,
                    WindowsGpuPreference.With(windows, WindowsGpuPreference.HIGH_PERFORMANCE));
                return GraphicsCardChoice.HighPerformance;
            }
            // A saved LetWindowsDecide never deletes the entry at startup; only ApplyChange
            // removes it.
            if (WindowsGpuPreference.PreferenceFor(saved.Value) is int p && p != inForce)
                m_store.Write(m_exePath, WindowsGpuPreference.With(windows, p));
            return saved.Value;
        }

        /// <summary>
        /// The user changed the choice. Applies to the next start.
        /// </summary>
        public void ApplyChange(GraphicsCardChoice choice) {
            var windows = m_store.Read(m_exePath);
            var p = WindowsGpuPreference.PreferenceFor(choice);
            // Other entries in this program's value, such as DevId and LUID, survive both
            // branches.
            m_store.Write(m_exePath, p == null ? WindowsGpuPreference.Without(windows)
                                               : WindowsGpuPreference.With(windows, p.Value));
        }
    }
}
