/*
 * A playlist panel bound to a StagePlaylistsViewModel taken from its DataContext. The list is
 * sorted live by days order, then start time, then name. The control keeps a playlist selected and
 * shows the detail control only while there is a selection. While visible, a timer calls the view
 * model's refresh every 500 ms. Buttons add and delete playlists, and routed-command handlers
 * play, stop, copy and paste them by calling the view model.
 */
namespace TalmeZa.View.Scheduler {
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using System.Linq;
    using System.Collections.Generic;

    using TalmeZa.ViewModel.Scheduler;

    /**
     * Interaction logic for the stageplaylistscontrol widget
     */
    public partial class StagePlaylistsControl : UserControl {
        public StagePlaylistsControl() {
            InitializeComponent();

            addPlaylistBtn.Click += addPlaylistBtn_Click;
            deletePlaylistBtn.Click += deletePlaylistBtn_Click;
            playlists.SelectionChanged += playlists_SelectionChanged;
            playlists.MouseDoubleClick += playlists_MouseDoubleClick;
            
            // The timer is only started and stopped in StagePlaylistsControl_IsVisibleChanged, so
            // refreshing stops while the control is hidden.
            m_refreshTimer = new DispatcherTimer(DispatcherPriority.Input);
            m_refreshTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            IsVisibleChanged += StagePlaylistsControl_IsVisibleChanged;

            DataContextChanged += StagePlaylistsControl_DataContextChanged;
        }

        /// <summary>
        /// Moves the collection handler from the old view model to the new one, so only the current
        /// playlists collection can change the selection.
        /// </summary>
        private void StagePlaylistsControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (e.OldValue != null) {
                var old = e.OldValue as StagePlaylistsViewModel;
                if (old != null) {
                    old.Playlists.CollectionChanged -= Playlists_CollectionChanged;
                }
            }
            if (e.NewValue != null) {
                var current = e.NewValue as StagePlaylistsViewModel;
                if (current != null) {
                    current.Playlists.CollectionChanged += Playlists_CollectionChanged;
                }

                // Delay until after the view has shown the binded content
                Dispatcher.BeginInvoke(new Action(() => {
                    playlists.Items.SortDescriptions.Clear();
                    playlists.Items.SortDescriptions.Add(new SortDescription("DaysOrder", ListSortDirection.Ascending));
                    playlists.Items.SortDescriptions.Add(new SortDescription("StartTimeMs", ListSortDirection.Ascending));
                    playlists.Items.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                    playlists.Items.IsLiveSorting = true;

                    selectDefaultPlaylist();
                }));
            }
        }

        /// <summary>
        /// Only additions change the selection, and only the first new item is selected. The call
        /// is queued so the item is already in the list view when it is selected.
        /// </summary>
        private void Playlists_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add) {
                Dispatcher.BeginInvoke(new Action(() => {
                    playlists.SelectedItem = e.NewItems[0] as PlaylistViewModel;
                }));
            }
        }

        private void playlists_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            playSelectedItem();
        }

        private void playSelectedItem() {
            if (playlists.SelectedItem == null) {
                return;
            }

            ViewModel.play(playlists.SelectedItem as PlaylistViewModel);
        }

        /// <summary>
        /// Becoming visible restarts the refresh timer and restores a selection. Becoming hidden
        /// stops the timer.
        /// </summary>
        private void StagePlaylistsControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (IsVisible) {
                m_refreshTimer.Start();

                selectDefaultPlaylist();

                Focus();
            } else {
                m_refreshTimer.Stop();
            }
        }

        /// <summary>
        /// Acts only when nothing is selected and the list is not empty. For example, if
        /// CurPlaylist is null or not in the list, the assignment leaves SelectedItem null and the
        /// first item in sorted order is selected.
        /// </summary>
        private void selectDefaultPlaylist() {
            if (playlists.SelectedItem == null && playlists.Items.Count > 0) {
                playlists.SelectedItem = ViewModel.CurPlaylist;
                if (playlists.SelectedItem == null) {
                    playlists.SelectedIndex = 0;
                }
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e) {
            ViewModel.refresh();
        }

        private void playlists_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            playlistControl.Visibility = playlists.SelectedItem != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The confirmation is awaited, and any exception from the dialog or the deletion is
        /// reported through onError. After a deletion the selection moves to the first playlist in
        /// sorted order.
        /// </summary>
        private async void deletePlaylistBtn_Click(object sender, RoutedEventArgs e) {
            if (playlists.SelectedItem == null) {
                return;
            }
            try {
                var playlist = playlists.SelectedItem as PlaylistViewModel;
                bool confirm = await ViewModel.MainView.showConfirmMessage("Delete " + playlist.Name, "Are you sure you want to delete the playlist " + playlist.Name + "?", "Delete");
                if (confirm) {
                    ViewModel.deletePlaylist(playlists.SelectedItem as PlaylistViewModel);
                    playlists.SelectedIndex = 0;
                }
            } catch (Exception ex) {
                ViewModel.MainView.EventHandler.onError("Error deleting playlist", ex);
            }
        }

        private void addPlaylistBtn_Click(object sender, RoutedEventArgs e) {
            try {
                int id;
                // findUniqueItemName gets every current playlist name, so the new name starts from
                // "Playlist" and does not clash with any of them.
                ViewModel.addPlaylist(ViewConstants.findUniqueItemName("Playlist", ViewModel.Playlists.Select(p => p.Name), out id));
            } catch (Exception ex) {
                ViewModel.MainView.EventHandler.onError("Error adding playlist", ex);
            }
        }

        /// <summary>
        /// Null when the DataContext is not a StagePlaylistsViewModel.
        /// </summary>
        private StagePlaylistsViewModel ViewModel {
            get {
                return DataContext as StagePlaylistsViewModel;
            }
        }

        private System.Windows.Threading.DispatcherTimer m_refreshTimer;

        private void PlayItemExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            playSelectedItem();
            e.Handled = true;
        }

        private void PlayItemCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            e.CanExecute = playlists.SelectedItems.Count > 0;
            e.Handled = true;
        }

        private void StopItemExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            ViewModel.stop();
            e.Handled = true;
        }

        private void StopItemCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            // Stop is enabled only while a playlist is current.
            e.CanExecute = ViewModel.CurPlaylist != null;
            e.Handled = true;
        }

        /// <summary>
        /// Only the primary SelectedItem is copied, even when several items are selected. The local
        /// list hides the field, so the field is reached through this.playlists.
        /// </summary>
        private void PlaylistCopyExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            if (playlists.SelectedItems.Count > 0) {
                var playlists = new List<PlaylistViewModel>();
                playlists.Add(this.playlists.SelectedItem as PlaylistViewModel);

                ViewModel.copyItems(playlists);

                // When nothing is selected, Handled stays false and the command keeps routing.
                e.Handled = true;
            }
        }

        private void PlaylistCopyCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            e.CanExecute = playlists.SelectedItems.Count > 0;
            e.Handled = true;
        }

        private void PlaylistPasteExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            // The command counts as handled only when paste returned at least one playlist.
            e.Handled = ViewModel.paste().Count > 0;
        }

        private void PlaylistPasteCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            // Paste is enabled only when the clipboard holds data in the playlist format.
            e.CanExecute = Clipboard.ContainsData("torririo-led-playlists");
            e.Handled = true;
        }

        private void CopyExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            PlaylistCopyExecuted(sender, e);
        }

        private void CopyCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            // The generic Copy is enabled whenever any playlist exists. With no selection, though,
            // PlaylistCopyExecuted copies nothing.
            e.CanExecute = ViewModel.Playlists.Count > 0;
            e.Handled = true;
        }

        private void PasteExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e) {
            if (Clipboard.ContainsData("torririo-led-playlists")) {
                PlaylistPasteExecuted(sender, e);
            }
        }

        /// <summary>
        /// Handled is left unset here, so the query keeps routing to ancestor elements.
        /// </summary>
        private void PasteCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e) {
            e.CanExecute = Clipboard.ContainsData("torririo-led-playlists");
        }
    }
}
