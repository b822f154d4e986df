/*
 * Thin view over CapabilitySimulatorViewModel. init builds the view model from the console and
 * main view and makes it the DataContext. Every button handler and Loaded forward to it, and each
 * checks for a missing view model, so anything that happens before init does nothing.
 */
using ELM.ViewModel.Config;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ELM.View.Config {
    public partial class CapabilitySimulatorControl : UserControl {
        private CapabilitySimulatorViewModel m_viewModel;
        private IMainView m_view;

        internal CapabilitySimulatorViewModel ViewModel {
            get { return m_viewModel; }
        }

        public CapabilitySimulatorControl() {
            InitializeComponent();

            runBtn.Click += runBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
            refreshNicsBtn.Click += (s, a) => { m_viewModel?.refreshNics(); };
            Loaded += CapabilitySimulatorControl_Loaded;
        }

        public void init(ELM.Model.Console console, IMainView view) {
            m_view = view;
            m_viewModel = new CapabilitySimulatorViewModel(console, view);
            this.DataContext = m_viewModel;
        }

        private void CapabilitySimulatorControl_Loaded(object sender, RoutedEventArgs a) {
            m_viewModel?.onLoaded();
        }

        /// <summary>
        /// async void because it is an event handler; awaiting runAsync lets the UI thread keep
        /// processing while the run is in progress.
        /// </summary>
        private async void runBtn_Click(object sender, RoutedEventArgs a) {
            if (m_viewModel != null) {
                await m_viewModel.runAsync();
            }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs a) {
            m_viewModel?.cancel();
        }

        /// <summary>
        /// The link is opened through the main view instead of being followed by the hyperlink
        /// itself.
        /// </summary>
        private void hubLink_RequestNavigate(object sender, RequestNavigateEventArgs a) {
            m_view?.openWebLink(a.Uri.AbsoluteUri);
        }
    }
}
