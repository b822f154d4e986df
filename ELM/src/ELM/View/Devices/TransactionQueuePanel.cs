using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELM.ViewModel.Devices;

namespace ELM.View.Devices
{
    /// <summary>
    /// Queue panel UI.
    /// </summary>
    public partial class TransactionQueuePanel : UserControl
    {
        public TransactionQueuePanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Toolbar "Clear completed" — but if the queue contains failed
        /// transactions, surface a Yes/No/Cancel prompt. The standard
        /// clear discards done rows silently (preserving failures
        /// for the engineer to review), but record-keeping operators
        /// shouldn't lose failure history by accident. Yes removes
        /// failures as well; the default, No, clears only the finished
        /// entries.
        /// </summary>
        private void clearCompleted_Click(object sender, RoutedEventArgs a)
        {
            TransactionQueueViewModel vm = DataContext as TransactionQueueViewModel;
            if (vm == null)
                return;

            int failed = vm.FailedCount;
            // With no failures there is nothing to lose, so the ordinary clear runs without a
            // prompt.
            if (failed <= 0)
            {
                vm.ClearCompletedCommand.Execute(null);
                return;
            }

            // Defaults to No, so pressing Enter keeps the failures and clears only finished
            // entries.
            var choice = MessageBox.Show(
                Window.GetWindow(this),
                $"The queue contains {failed} failed transaction(s). " +
                "Remove failures along with finished entries?",
                "Clear Queue",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (choice == MessageBoxResult.Cancel)
                return;
            // Any result other than Yes or Cancel, such as No, takes the ordinary clear.
            if (choice == MessageBoxResult.Yes)
                vm.ClearFinishedIncludingFailed();
            else
                vm.ClearCompletedCommand.Execute(null);
        }

        private void queueList_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs a)
        {
            var list = sender as ListView;
            if (list == null)
                return;
            // ContainerFromElement maps the clicked element to its row container and returns null
            // for clicks on empty space or headers.
            var item = ItemsControl.ContainerFromElement(
                list, a.OriginalSource as DependencyObject) as ListViewItem;
            if (item == null)
                return;
            // Keeps an existing multi-selection intact when the right-clicked row is already part
            // of it.
            if (!item.IsSelected)
            {
                list.SelectedItems.Clear();
                item.IsSelected = true;
            }
        }
    }
}
