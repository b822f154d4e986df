/*
 * Stage tab control kept in step with the main view's current stage. When the control becomes
 * visible, it selects the current stage's tab, or the first tab if nothing ends up selected. While
 * the control is visible, each tab change is written back to the main view. init must supply the
 * main view before the control is shown.
 */
using System.Windows;
using System.Windows.Controls;
using TalmeZa.ViewModel.Stage;

namespace TalmeZa.View.Live
{
    /// <summary>
    /// Interaction logic for OverallLiveControl.xaml
    /// </summary>
    public partial class OverallLiveControl : UserControl
    {
        IMainView m_mainView;

        public OverallLiveControl()
        {
            InitializeComponent();

            tabControl.SelectionChanged += tabControl_SelectionChanged;
            IsVisibleChanged += OverallLiveControl_IsVisibleChanged;
        }

        public void init(IMainView mainView)
        {
            m_mainView = mainView;
        }

        private void OverallLiveControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_mainView == null)
            {
                return;
            }

            if (IsVisible)
            {
                StageViewModel vm = m_mainView.CurStage;

                if (vm != null)
                {
                    tabControl.SelectedItem = vm;
                }

                if (tabControl.SelectedItem == null && tabControl.Items.Count > 0)
                {
                    tabControl.SelectedIndex = 0;
                }
            }
        }

        private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made while hidden are not written back, so they cannot replace the
            // main view's current stage.
            if (IsVisible)
            {
                m_mainView.CurStage = tabControl.SelectedItem as StageViewModel;
            }
        }
    }
}
