using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ELM.ViewModel.Stage;

namespace ELM.View.Stage
{
    /// <summary>
    /// The stage editor area of the main window: one tab per stage of the StagesViewModel it gets as
    /// data context, each holding a StageView, and a button under them that opens the stage manager.
    /// The main window reaches the selected stage through it.
    /// </summary>
    public class StagesView : UserControl
    {
        public StagesView()
        {
            m_tabs = new TabControl();
            var manageBtn = new Button { Content = "Manage Stages" };
            manageBtn.Click += manageBtn_Click;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { manageBtn } };
            Grid.SetRow(buttons, 1);
            grid.Children.Add(m_tabs);
            grid.Children.Add(buttons);
            Content = grid;
            DataContextChanged += StagesView_DataContextChanged;
        }

        /// <summary>
        /// Called before the data context is set, so every StageView made afterwards knows its
        /// main view.
        /// </summary>
        public void init(IMainView mainView)
        {
            m_mainView = mainView;
            foreach (TabItem tab in m_tabs.Items)
            {
                ((StageView)tab.Content).MainView = mainView;
            }
        }

        /// <summary>
        /// Opens the recent projects, most recent first, under the given button; picking one loads it.
        /// </summary>
        public static void showRecentProjectsContextMenu(IMainView mainView, FrameworkElement target)
        {
            var menu = new ContextMenu { PlacementTarget = target };
            foreach (string path in mainView.RecentProjects)
            {
                var item = new MenuItem { Header = path };
                item.Click += (s, e) => mainView.load(path);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        public StageViewModel getSelectedViewModel()
        {
            return (m_tabs.SelectedItem as TabItem)?.DataContext as StageViewModel;
        }

        public void setSelectedViewModel(StageViewModel viewModel)
        {
            foreach (TabItem tab in m_tabs.Items)
            {
                if (tab.DataContext == viewModel)
                {
                    m_tabs.SelectedItem = tab;
                    return;
                }
            }
        }

        public void undo()
        {
            getSelectedViewModel()?.undo();
        }

        public void redo()
        {
            getSelectedViewModel()?.redo();
        }

        public void onKeyDown(KeyEventArgs e)
        {
            ((m_tabs.SelectedItem as TabItem)?.Content as StageView)?.onKeyDown(e);
        }

        private void StagesView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_viewModel != null)
            {
                m_viewModel.Stages.CollectionChanged -= Stages_CollectionChanged;
            }
            m_viewModel = DataContext as StagesViewModel;
            if (m_viewModel != null)
            {
                m_viewModel.Stages.CollectionChanged += Stages_CollectionChanged;
            }
            rebuildTabs();
        }

        private void manageBtn_Click(object sender, RoutedEventArgs e)
        {
            if (m_viewModel == null || m_mainView == null)
            {
                return;
            }
            // One manager at a time: a second click focuses the open one.
            if (m_manager != null)
            {
                ViewConstants.makeSureWindowIsFocused(m_manager);
                return;
            }
            // Cleared on Closed, so the next click opens a fresh window.
            m_manager = new StagesManagerWindow(m_viewModel, m_mainView);
            m_manager.Closed += (s, a) => m_manager = null;
            m_manager.Show();
        }

        private void Stages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            rebuildTabs();
        }

        /// <summary>
        /// Any change of the stage list rebuilds the tabs; the selected stage is kept by its view
        /// model.
        /// </summary>
        private void rebuildTabs()
        {
            var keep = getSelectedViewModel();
            m_tabs.Items.Clear();
            if (m_viewModel == null)
            {
                return;
            }
            foreach (StageViewModel stage in m_viewModel.Stages)
            {
                var view = new StageView { DataContext = stage, MainView = m_mainView };
                var tab = new TabItem { DataContext = stage, Content = view };
                tab.SetBinding(HeaderedContentControl.HeaderProperty, nameof(StageViewModel.Name));
                m_tabs.Items.Add(tab);
            }
            if (keep != null)
            {
                setSelectedViewModel(keep);
            }
            else if (m_tabs.Items.Count > 0)
            {
                m_tabs.SelectedIndex = 0;
            }
        }

        private readonly TabControl m_tabs;
        private StagesViewModel m_viewModel;
        private IMainView m_mainView;
        private StagesManagerWindow m_manager;
    }
}
