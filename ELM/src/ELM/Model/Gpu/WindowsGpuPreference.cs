using System;
using System.Collections.Generic;
using System.Linq;

namespace ELM.Model.Gpu {
    /// <summary>
    /// The text value Windows keeps, one per executable, under
    /// HKEY_CURRENT_USER\Software\Microsoft\DirectX\UserGpuPreferences:
    ///
    ///   GpuPreference=2;DevId=...;LUID=LowPart,HighPart,0x00000000,0x00000000,0x00000000,0x00000000;
    ///
    /// Kept apart from the registry calls so splitting and rewriting the value is testable without a
    /// registry. 0 lets Windows decide, 1 is the low-power GPU, 2 is the high-performance one.
    /// </summary>
    public static class WindowsGpuPreference {
        public const string KEY = "Software\\Microsoft\\DirectX\\UserGpuPreferences";
        private const string NAME = "GpuPreference";

        /// <summary>
        /// These values are what Windows itself stores in GpuPreference.
        /// </summary>
        public const int LET_WINDOWS_DECIDE = 0;
        public const int POWER_SAVING = 1;
        public const int HIGH_PERFORMANCE = 2;

        /// <summary>
        /// The preference Windows holds for this program, or null when it holds none. An entry that is not a
        /// number is treated as absent.
        /// </summary>
        public static int? Parse(string data) {
            foreach (var (name, value) in entries(data)) {
                if (!string.Equals(name, NAME, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Invariant culture so the parse does not depend on the user's locale; a later
                // duplicate name is read only if the earlier one fails to parse.
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out int v))
                    return v;
            }
            return null;
        }

        /// <summary>
        /// <paramref name="data"/> with this program's preference set to <paramref name="preference"/>,
        /// replacing any value already there. Every other entry is kept, including the DevId and LUID Windows
        /// stores alongside it.
        /// </summary>
        public static string With(string data, int preference) {
            // Every copy of the name is removed before one is appended, so the result holds
            // exactly one GpuPreference, at the end.
            var kept = entries(data).Where(e => !string.Equals(e.Name, NAME, StringComparison.OrdinalIgnoreCase)).ToList();
            kept.Add((NAME, preference.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            return format(kept);
        }

        /// <summary>
        /// <paramref name="data"/> without this program's preference, for when the user has chosen to let
        /// Windows decide again. Null when nothing would remain.
        /// </summary>
        public static string Without(string data) {
            var kept = entries(data).Where(e => !string.Equals(e.Name, NAME, StringComparison.OrdinalIgnoreCase)).ToList();
            return kept.Count == 0 ? null : format(kept);
        }

        /// <summary>
        /// <paramref name="choice"/> as the value Windows keeps, or null when there is none and the program's
        /// entry should be removed rather than written.
        /// </summary>
        public static int? PreferenceFor(GraphicsCardChoice choice) {
            switch (choice) {
                case GraphicsCardChoice.PowerSaving:      return POWER_SAVING;
                case GraphicsCardChoice.HighPerformance:  return HIGH_PERFORMANCE;
                // LetWindowsDecide maps to null, which means the entry is removed.
                default:                                  return null;
            }
        }

        /// <summary>
        /// The choice a registry value stands for. An absent or unrecognised value means Windows is letting
        /// itself decide.
        /// </summary>
        public static GraphicsCardChoice ChoiceFor(int? preference) =>
            preference == HIGH_PERFORMANCE ? GraphicsCardChoice.HighPerformance
          : preference == POWER_SAVING     ? GraphicsCardChoice.PowerSaving
          :                                  GraphicsCardChoice.LetWindowsDecide;

        private static IEnumerable<(string Name, string Value)> entries(string data) {
            if (string.IsNullOrWhiteSpace(data))
                yield break;
            // A trailing ';' is usual but not required; an entry without a name is dropped rather than
            // round-tripped.
            foreach (var piece in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                int eq = piece.IndexOf('=');
                var name = (eq < 0 ? piece : piece.Substring(0, eq)).Trim();
                if (name.Length == 0)
                    continue;
                // A piece without '=' keeps its name with an empty value and is written back as
                // "name=".
                yield return (name, eq < 0 ? "" : piece.Substring(eq + 1).Trim());
            }
        }

        private static string format(IEnumerable<(string Name, string Value)> kept) =>
            string.Concat(kept.Select(e => e.Name + awe.jlw(382369) + e.Value + awe.jlw(382383)));
    }
}
