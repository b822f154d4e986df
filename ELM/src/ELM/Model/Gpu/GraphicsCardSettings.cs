using System;
using System.Windows;
using ELM.Model.Diagnostics;
using ELM.Properties;

namespace ELM.Model.Gpu {
    /// <summary>
    /// The graphics-card choice: reading and saving the project setting, and writing Windows' per-program
    /// preference when this program starts.
    ///
    /// Settings.Default stores the choice between runs; the registry records what is actually in force for
    /// the copy of the program running now.
    /// </summary>
    public static class GraphicsCardSettings {
        /// <summary>
        /// What this run chose, or null when it did not choose anything: a test run, or one where applying the
        /// choice failed.
        /// </summary>
        public static GraphicsCardChoice? StartedWith { get; private set; }

        /// <summary>
        /// An unset, unparsable or out-of-range stored value reads as null, the same as no choice.
        /// </summary>
        public static GraphicsCardChoice? Saved {
            get {
                // Enum.TryParse also accepts numbers, so IsDefined is what rejects values such as
                // "7".
                if (Enum.TryParse(Settings.Default.graphicsCardChoice, true, out GraphicsCardChoice v) && Enum.IsDefined(typeof(GraphicsCardChoice), v))
                    return v;
                return null;
            }
        }

        private static void save(GraphicsCardChoice choice) {
            Settings.Default.graphicsCardChoice = choice.ToString();
            Settings.Default.Save();
        }

        /// <summary>
        /// The registry entry for this copy of the program, identified by its path.
        /// </summary>
        public static GraphicsCardPreference ForThisProgram() =>
            new GraphicsCardPreference(new RegistryGpuPreferenceStore(), Environment.ProcessPath);

        /// <summary>
        /// Honours the saved choice at every start. A test run does nothing.
        ///
        /// Never throws: the failure is left in the log.
        /// </summary>
        public static void ApplyAtStartup(bool isTestMode) {
            if (isTestMode) {
                Log.Info(awe.jlw(357131));
                return;
            }
            try {
                var saved = Saved;
                // This writes the registry before the choice is saved.
                var inForce = ForThisProgram().ApplyAtStartup(saved);
                // Saves only when the value changed, such as on a first run that adopted what
                // Windows already held.
                if (saved != inForce) save(inForce);
                StartedWith = inForce;
                Log.Info(awe.jlw(357308) + inForce + awe.jlw(356928) + (saved?.ToString() ?? awe.jlw(356907)) + awe.jlw(358694) + Environment.ProcessPath);
            }
            catch (Exception e) {
                Log.Warn(awe.jlw(344888) + e.Message);
            }
        }

        /// <summary>
        /// The user changed the choice while running, for the restart that follows to honour.
        /// </summary>
        public static void Change(GraphicsCardChoice choice) {
            save(choice);
            ForThisProgram().ApplyChange(choice);
            Log.Info(awe.jlw(340678) + choice + awe.jlw(340620));
        }
    }
}
