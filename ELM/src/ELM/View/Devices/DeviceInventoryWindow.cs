/*
 * Shows a device inventory control in a floating window bound to a caller-supplied view model,
 * which becomes the control's DataContext; the window parents itself to the main window when one
 * exists and disposes the view model on close.
 */
using System;
using System.Windows;
using ELM.ViewModel.Devices;
using MahApps.Metro.Controls;

namespace ELM.View.Devices
{
    /// <summary>
    /// Floating MetroWindow hosting a <see cref="DeviceInventoryControl"/>.
    /// The window owns the passed ViewModel and disposes it on close.
    /// </summary>
    public partial class DeviceInventoryWindow : MetroWindow, IInventoryTestWindow
    {
        private readonly DeviceInventoryViewModel m_vm;

        public DeviceInventoryWindow(DeviceInventoryViewModel vm)
        {
            if (vm == null)
                throw new ArgumentNullException(nameof(vm));

            InitializeComponent();

            m_vm = vm;
            inventoryControl.DataContext = m_vm;

            Window main = Application.Current != null ? Application.Current.MainWindow : null;
            // A window cannot be its own owner, so this check skips that case when this window is
            // the main window.
            if (main != null && !ReferenceEquals(main, this))
                Owner = main;

            Closed += onClosed;
        }

        public void ApplyTestState(string filter, string group)
        {
            if (m_vm == null)
                return;

            if (!string.IsNullOrEmpty(group))
            {
                DeviceGrouping parsed;
                // Case is ignored; a name that does not parse leaves the current grouping
                // unchanged.
                if (Enum.TryParse(group, true, out parsed))
                    m_vm.Grouping = parsed;
            }

            // Null keeps the current filter, while an empty string clears it.
            if (filter != null)
                m_vm.FilterText = filter;

            m_vm.RefreshCommand.Execute(null);
        }

        private void onClosed(object sender, EventArgs a)
        {
            Closed -= onClosed;

            if (m_vm != null)
                m_vm.Dispose();
        }
    }
}
