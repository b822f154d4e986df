using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ELM.ViewModel.Stage;

namespace ELM.View.Stage
{
    /// <summary>
    /// The 3D area of the main window: one tab per 3D stage group of the StagesViewModel it gets as
    /// data context, each holding a Stage3DView.
    /// </summary>
    public class Stage3DsView : UserControl
    {
        public Stage3DsView()
        {
            m_tabs = new TabControl();
            Content = m_tabs;
            DataContextChanged += Stage3DsView_DataContextChanged;
        }

        /// <summary>
        /// The 3D view models carry the main view themselves, so the host keeps nothing of it.
        /// </summary>
        public void init(IMainView mainView)
        {
        }

        /// <summary>
        /// The 3D views take no keys of their own: the key goes on unhandled.
        /// </summary>
        public void onKeyDown(KeyEventArgs e)
        {
        }

        private void Stage3DsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_viewModel != null)
            {
                m_viewModel.Stage3Ds.CollectionChanged -= Stage3Ds_CollectionChanged;
            }
            m_viewModel = DataContext as StagesViewModel;
            if (m_viewModel != null)
            {
                m_viewModel.Stage3Ds.CollectionChanged += Stage3Ds_CollectionChanged;
            }
            rebuildTabs();
        }

        private void Stage3Ds_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            rebuildTabs();
        }

        private void rebuildTabs()
        {
            var keep = (m_tabs.SelectedItem as TabItem)?.DataContext;
            m_tabs.Items.Clear();
            if (m_viewModel == null)
            {
                return;
            }
            foreach (Stages3DViewModel stage in m_viewModel.Stage3Ds)
            {
                var tab = new TabItem { DataContext = stage, Content = new Stage3DView { DataContext = stage } };
                tab.SetBinding(HeaderedContentControl.HeaderProperty, nameof(Stages3DViewModel.Name));
                m_tabs.Items.Add(tab);
                if (stage == keep)
                {
                    m_tabs.SelectedItem = tab;
                }
            }
            if (m_tabs.SelectedItem == null && m_tabs.Items.Count > 0)
            {
                m_tabs.SelectedIndex = 0;
            }
        }

        private readonly TabControl m_tabs;
        private StagesViewModel m_viewModel;
    }
}
