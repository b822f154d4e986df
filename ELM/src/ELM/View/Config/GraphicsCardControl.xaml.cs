/*
 * Each time the control becomes visible, it creates a graphics-card view model if none is bound
 * and reloads it asynchronously. Because the handler is async void, load failures are caught and
 * logged as warnings rather than reaching the dispatcher.
 */
using ELM.ViewModel.Config;
using System.Windows;
using System.Windows.Controls;


namespace ELM.View.Config {

    public partial class GraphicsCardControl : UserControl {

        public GraphicsCardControl() {
            InitializeComponent();
            IsVisibleChanged += onIsVisibleChanged;
        }

        private async void onIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a) {
            if (IsVisible) {
                var viewModel = DataContext as GraphicsCardViewModel;

                if (viewModel == null) {
                    viewModel = new GraphicsCardViewModel();
                    DataContext = viewModel;
                }

                try {
                    await viewModel.loadAsync();
                } catch (System.Exception e) {
                    ELM.Model.Diagnostics.Log.Warn(awe.jlw(49613) + e.Message);
                }
            }
        }
    }
}
