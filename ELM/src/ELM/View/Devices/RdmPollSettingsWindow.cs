using System.Windows;
using ELM.ViewModel.Devices;
using MahApps.Metro.Controls;

namespace ELM.View.Devices
{
    /// <summary>
    /// Dialog that edits the per-rig <see cref="ELM.Model.Devices.RdmPollConfig"/>.
    /// Cancel discards changes; OK writes the snapshot back to the store.
    /// </summary>
    public partial class RdmPollSettingsWindow : MetroWindow
    {
        /// <summary>
        /// May be null; the dialog then edits a default config and OK writes nothing.
        /// </summary>
        private readonly ELM.Model.Devices.RdmPollConfigStore m_store;
        private readonly ELM.Model.Devices.RdmPollConfig m_original;
        private readonly ELM.ViewModel.Devices.RdmPollSettingsViewModel m_vm;

        public RdmPollSettingsWindow(ELM.Model.Devices.RdmPollConfigStore store)
        {
            InitializeComponent();
            m_store = store;
            // Kept as a baseline for comparison on OK, so the store is untouched until apply runs.
            m_original = store != null ? store.Snapshot() : new ELM.Model.Devices.RdmPollConfig();
            m_vm = new ELM.ViewModel.Devices.RdmPollSettingsViewModel(m_original);
            DataContext = m_vm;

            okBtn.Click += (a, b) =>
            {
                apply();
                // Setting DialogResult also closes a window shown through ShowDialog; Cancel
                // relies on IsCancel and never calls apply.
                DialogResult = true;
                Close();
            };
        }

        /// <summary>
        /// Writes an edit back to the store and marks the show modified.
        /// <para>
        /// A no-op when nothing changed, so pressing OK without edits neither
        /// overwrites the stored configuration nor dirties the show.
        /// </para>
        /// <para>
        /// Telemetry fires on actual changes only as well, and only for the
        /// scheduled polling toggle.
        /// </para>
        /// </summary>
        private void apply()
        {
            if (m_store == null)
                return;

            ELM.Model.Devices.RdmPollConfig fresh = m_vm.ToConfig();

            // Field-by-field comparison against the snapshot; a field added to RdmPollConfig has
            // to be added here too, or edits to it alone will not be saved.
            bool changed = fresh.Enabled != m_original.Enabled
                || fresh.ScheduledPollingEnabled != m_original.ScheduledPollingEnabled
                || fresh.IntervalSeconds != m_original.IntervalSeconds
                || fresh.MonitoringWindowEnabled != m_original.MonitoringWindowEnabled
                || fresh.WindowStartMinutes != m_original.WindowStartMinutes
                || fresh.WindowEndMinutes != m_original.WindowEndMinutes
                || fresh.RediscoverWhileMonitoring != m_original.RediscoverWhileMonitoring
                || fresh.HoldOutputWhileMonitoring != m_original.HoldOutputWhileMonitoring
                || fresh.CancelQueuedOnStop != m_original.CancelQueuedOnStop;
            if (!changed)
                return;

            m_store.Config = fresh;

            // Toggling Enabled or changing the interval is saved but not tracked.
            if (fresh.ScheduledPollingEnabled != m_original.ScheduledPollingEnabled)
            {
                ELM.Model.Diagnostics.Analytics.Analytics.Track("RdmRigPollChanged",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["Enabled"] = fresh.ScheduledPollingEnabled,
                    });
            }

            // The show is marked modified only when the config actually changed and only if the
            // main window is an IMainView.
            IMainView mv = Application.Current?.MainWindow as IMainView;
            if (mv != null)
                mv.HasBeenModified = true;
        }
    }
}
