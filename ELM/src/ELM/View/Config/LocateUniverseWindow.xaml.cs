/*
 * Shows a list of universe configurations and keeps the OutputManager's LocatingUniverse set to
 * the buffer of whichever entry is selected. Closing the window clears LocatingUniverse, disposes
 * the tool window helper and saves the window position.
 */
using ELM.ViewModel.Config;
using ELM.Model.Output;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for LocateUniverseWindow.xaml
    /// </summary>
    public partial class LocateUniverseWindow : MahApps.Metro.Controls.MetroWindow
    {

        private ViewConstants.ToolWindowHelper m_toolWindow;
        private OutputManager m_manager;

        /// <summary>
        /// Static, so the position is shared across every instance: it is restored in the
        /// constructor and saved on close.
        /// </summary>
        private static ViewConstants.WindowPosition m_position = new ViewConstants.WindowPosition();

        public LocateUniverseWindow(
            OutputManager manager,
            List<UniversesConfigViewModel.UniverseConfigViewModel> universes,
            IMainView mainView)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            m_toolWindow = new ViewConstants.ToolWindowHelper(mainView, this);
            m_position.restore(this);
            m_manager = manager;
            universeList.SelectionChanged += UniverseList_SelectionChanged;
            DataContext = universes;
            Closing += LocateUniverseWindow_Closing;
            universeList.Focus();
        }

        private void LocateUniverseWindow_Closing(object? sender, CancelEventArgs a)
        {
            // If an earlier Closing handler cancelled the close, the window stays open, so nothing
            // is torn down.
            if (a.Cancel)
            {
                return;
            }
            m_toolWindow.Dispose();
            m_position.save(this);
            m_manager.LocatingUniverse = null;
            // Focus goes back to the main window only when this window was active.
            if (IsActive)
            {
                Application.Current.MainWindow.Focus();
            }
        }

        private void UniverseList_SelectionChanged(object? sender, SelectionChangedEventArgs a)
        {
            // Stays null when nothing is selected, which clears LocatingUniverse.
            UniverseBuffer? b = null;
            if (universeList.SelectedItem is UniversesConfigViewModel.UniverseConfigViewModel c)
            {
                // The buffers are fetched by universe type, then indexed by the universe number.
                b = m_manager.universeBuffersFor(c.Model.UniverseType)[c.Model.Universe];
            }
            m_manager.LocatingUniverse = b;
        }
    }
}
