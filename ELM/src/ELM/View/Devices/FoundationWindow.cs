using System;
using System.Windows;
using ELM.Model.Devices;
using ELM.Model.Transactions;
using ELM.ViewModel.Devices;
using MahApps.Metro.Controls;

namespace ELM.View.Devices
{
    /// <summary>
    /// Floating MetroWindow containing two panels:
    ///   - <see cref="DeviceInventoryControl"/>: the device inventory.
    ///   - <see cref="TransactionQueuePanel"/>: the transaction queue.
    /// </summary>
    public partial class FoundationWindow : MetroWindow, IInventoryTestWindow
    {
        private readonly DeviceInventoryViewModel m_inventoryVm;
        private readonly TransactionQueueViewModel m_queueVm;
        /// <summary>
        /// True only on the parameterless path, where this window created the registry, queue and
        /// ViewModels and so must dispose them.
        /// </summary>
        private readonly bool m_ownsState;

        /// <summary>
        /// Standalone path: builds its own synthetic registry + queue. NOT used
        /// in the production path — SimpleViewer routes Devices/Queue through
        /// <see cref="FoundationWindow(DeviceInventoryViewModel, TransactionQueueViewModel)"/>
        /// so the toolbar's Discover/Poll and the window share state.
        /// </summary>
        public FoundationWindow()
        {
            InitializeComponent();

            DeviceRegistry registry = new DeviceRegistry();
            FoundationDemoSeeder.SeedDevices(registry, 4, 50);

            TransactionQueue queue = new TransactionQueue();
            FoundationDemoSeeder.EnqueueFakeTransactions(queue, 50, 4);
            // The queue is started before being handed to its ViewModel, so the seeded
            // transactions are already processing when the panel appears.
            queue.Start();

            m_inventoryVm = new DeviceInventoryViewModel(registry, allowSeeding: true);
            m_queueVm = new TransactionQueueViewModel(queue, serviceEnabled: true);
            m_ownsState = true;

            wire();
        }

        /// <summary>
        /// Production path: SimpleViewer constructs the ViewModels (so the
        /// toolbar and the window share one source of truth) and passes them
        /// in. The window does NOT own queue/registry disposal in this mode.
        /// </summary>
        public FoundationWindow(DeviceInventoryViewModel inventoryVm, TransactionQueueViewModel queueVm)
        {
            InitializeComponent();

            m_inventoryVm = inventoryVm;
            m_queueVm = queueVm;
            m_ownsState = false;

            wire();
        }

        private void wire()
        {
            inventoryControl.DataContext = m_inventoryVm;
            queuePanel.DataContext = m_queueVm;

            Window main = Application.Current != null ? Application.Current.MainWindow : null;
            if (main != null && !ReferenceEquals(main, this))
                Owner = main;

            Closed += onClosed;
        }

        /// <summary>
        /// Test/helper path: applies API-driven filter and group mode to the
        /// inventory and triggers a refresh.
        /// </summary>
        public void ApplyTestState(string filter, string group)
        {
            if (m_inventoryVm == null)
                return;

            if (!string.IsNullOrEmpty(group))
            {
                DeviceGrouping parsed;
                if (Enum.TryParse(group, true, out parsed))
                    m_inventoryVm.Grouping = parsed;
            }

            if (filter != null)
                m_inventoryVm.FilterText = filter;

            m_inventoryVm.RefreshCommand.Execute(null);
        }

        private void onClosed(object sender, EventArgs a)
        {
            Closed -= onClosed;

            // Only dispose ViewModels this window created. The shared-VM
            // construction path is owned by SimpleViewer — disposing those
            // ViewModels here would break the toolbar's Discover/Poll buttons.
            if (m_ownsState)
            {
                try
                {
                    // Queue disposal failures are swallowed so both ViewModels still get disposed.
                    if (m_queueVm != null && m_queueVm.Queue != null)
                        m_queueVm.Queue.Dispose();
                }
                catch { }

                if (m_queueVm != null)
                    m_queueVm.Dispose();
                if (m_inventoryVm != null)
                    m_inventoryVm.Dispose();
            }
        }
    }
}
