/*
 * Code-behind for a playlist editor: the list of items, the weekday checkboxes and the toolbar
 * buttons all act on the PlaylistViewModel found in DataContext. Each time a non-null DataContext
 * arrives, the control takes the main view from that view model and reloads the weekday checkboxes
 * from its model. Picking media and colours goes through modal dialogs, and errors from them are
 * passed to the main view's error handler. Selection is copied into each item's IsSelected flag,
 * drag-and-drop reordering is forwarded to moveItem, and copy, paste and play are handled as
 * routed commands.
 */
using TalmeZa.ViewModel;
using TalmeZa.ViewModel.Scheduler;
using System;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using WPF.JoshSmith.ServiceProviders.UI;
using TalmeZa.ViewModel.Settings;

namespace TalmeZa.View.Scheduler
{
    /// <summary>
    /// Interaction logic for PlaylistControl.xaml
    /// </summary>
    public partial class PlaylistControl : UserControl
    {
        /// <summary>
        /// Static, so one colour dialog object is shared by every PlaylistControl instance.
        /// </summary>
        private static System.Windows.Forms.ColorDialog m_colorWindow = new System.Windows.Forms.ColorDialog();

        /// <summary>
        /// Created on the first non-null DataContext and then kept, so the drop handler is
        /// subscribed only once.
        /// </summary>
        private ListViewDragDropManager<PlaylistItemViewModel> m_dragMgr;
        /// <summary>
        /// Ordered Sunday to Saturday; a box's index k is the day index passed to setDayActive and
        /// isDayOfWeekActive.
        /// </summary>
        private CheckBox[] m_daysBoxes;
        /// <summary>
        /// Taken from the view model when DataContext changes and used by the dialog, delete and
        /// error paths.
        /// </summary>
        private IMainView m_mainView;


        public PlaylistControl()
        {
            this.InitializeComponent();

            this.playlist.MouseDoubleClick += playlist_MouseDoubleClick;
            this.playlist.SelectionChanged += Playlist_SelectionChanged;

            this.addBtn.Click += addBtn_Click;
            this.deleteBtn.Click += deleteBtn_Click;
            this.everydayBtn.Click += everydayBtn_Click;
            this.workweekBtn.Click += workweekBtn_Click;
            this.weekendBtn.Click += weekendBtn_Click;
            this.allYearBtn.Click += allYearBtn_Click;

            // Index 0 is Sunday and index 6 is Saturday, so the weekend and workweek buttons can
            // address those two ends directly.
            m_daysBoxes = new CheckBox[]{sundayBox, mondayBox, tuesdayBox, wenesdayBox, thrusdayBox, fridayBox, saturdayBox};
            for(int k = 0; k < m_daysBoxes.Length;k++)
            {
                m_daysBoxes[k].Click += this.dayBox_Click;
            }

            this.DataContextChanged += PlaylistControl_DataContextChanged;
        }

        void allYearBtn_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.resetStartEndDate();
        }

        void weekendBtn_Click(object sender, RoutedEventArgs e)
        {
            // Clears every day and then checks indexes 0 and 6, leaving only Sunday and Saturday
            // active before all seven states are committed.
            this.setAllDays(false);
            this.sundayBox.IsChecked = true;
            this.saturdayBox.IsChecked = true;
            commitDays();
        }

        void workweekBtn_Click(object sender, RoutedEventArgs e)
        {
            // Checks every day and then unchecks indexes 0 and 6, so Monday to Friday are the
            // active days.
            this.setAllDays(true);
            this.sundayBox.IsChecked = false;
            this.saturdayBox.IsChecked = false;
            commitDays();
        }

        void everydayBtn_Click(object sender, RoutedEventArgs e)
        {
            this.setAllDays(true);
            commitDays();
        }

        void dayBox_Click(object sender, RoutedEventArgs e)
        {
            commitDays();
        }

        private void setAllDays(bool isActive)
        {
            for (int k = 0; k < m_daysBoxes.Length; k++)
            {
                m_daysBoxes[k].IsChecked = isActive;
            }
        }

        /// <summary>
        /// Writes the state of all seven boxes to the model by index, not just the one that
        /// changed. The boxes are therefore the source of truth after every click.
        /// </summary>
        private void commitDays()
        {
            for(int k = 0; k < m_daysBoxes.Length;k++)
            {
                ViewModel.Model.setDayActive(k, m_daysBoxes[k].IsChecked.Value);
            }
        }

        /// <summary>
        /// Copies the model's day flags back into the boxes so they match a newly assigned view
        /// model.
        /// </summary>
        private void refreshDaysFromViewModel()
        {
            for(int k = 0; k < m_daysBoxes.Length;k++)
            {
                m_daysBoxes[k].IsChecked = ViewModel.Model.isDayOfWeekActive(k);
            }
        }

        /// <summary>
        /// Null whenever DataContext is not a PlaylistViewModel; Playlist_SelectionChanged checks
        /// for this case.
        /// </summary>
        private TalmeZa.ViewModel.Scheduler.PlaylistViewModel ViewModel
        {
            get
            {
                return this.DataContext as TalmeZa.ViewModel.Scheduler.PlaylistViewModel;
            }
        }

        private void PlayItemExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.playSelectedItem();
            e.Handled = true;
        }

        private void PlayItemCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The play command is enabled only while at least one row is selected.
            e.CanExecute = playlist.SelectedItems.Count > 0;
            e.Handled = true;
        }



        private void playlist_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            this.playSelectedItem();
        }

        private void playSelectedItem()
        {
            // A double-click on empty space leaves SelectedItem null, so nothing is played.
            if (playlist.SelectedItem == null)
            {
                return;
            }

            this.ViewModel.play(playlist.SelectedItem as PlaylistItemViewModel);
        }

        private void PlaylistControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                if (m_dragMgr == null)
                {
                    m_dragMgr = new ListViewDragDropManager<PlaylistItemViewModel>(playlist);
                    m_dragMgr.ShowDragAdorner = true;
                    m_dragMgr.DragAdornerOpacity = 0.7;
                    m_dragMgr.ProcessDrop += m_dragMgr_ProcessDrop;
                }

                // The main view is refreshed on every new view model, even though the drag manager
                // is created only once.
                m_mainView = this.ViewModel.MainView;

                this.refreshDaysFromViewModel();
            }
        }

        void m_dragMgr_ProcessDrop(object sender, ProcessDropEventArgs<PlaylistItemViewModel> e)
        {
            this.ViewModel.moveItem(e.DataItem, e.OldIndex, e.NewIndex);
        }

        private void changeMediaBtn_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its PlaylistItemViewModel in Tag, which is how the handler
            // knows which item to change.
            PlaylistItemViewModel playlistItem = (((FrameworkElement) sender).Tag as PlaylistItemViewModel);
            try
            {
                

                var form = new View.Media.MediaSelectorWindow(m_mainView.Console.MediaManager);
                // Opens the selector with the item's current media slot preselected; single
                // selection and no clear button.
                form.SelectedSlotId = playlistItem.Model.Media.Id;
                form.ShowClearButton = false;
                // Cancelling the dialog leaves the item's media unchanged.
                if(!form.ShowDialog().Value)
                {
                    return;
                }

                var slot = m_mainView.Console.MediaManager.getSlot(form.SelectedSlotId);
                playlistItem.Model.Media = slot;
            }
            catch(Exception ex)
            {
                m_mainView.EventHandler.onError("Error changing playlist item media", ex);
            }
        }

        private void changeColorFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            PlaylistItemViewModel playlistItem = ((sender as FrameworkElement).Tag as PlaylistItemViewModel);
            try
            {
                
                m_colorWindow.FullOpen = true;
                // Converts the item's filter colour into a System.Drawing colour for the WinForms
                // dialog. For example, R=255, G=128, B=0 opens the dialog on orange.
                m_colorWindow.Color = System.Drawing.Color.FromArgb((int) playlistItem.Model.ColorFilter.R, (int)playlistItem.Model.ColorFilter.G, (int)playlistItem.Model.ColorFilter.B);
                
                if (m_colorWindow.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // FromRgb gives a fully opaque WPF colour, so only the red, green and blue
                // channels picked in the dialog reach the item.
                System.Windows.Media.Color color = System.Windows.Media.Color.FromRgb(m_colorWindow.Color.R, m_colorWindow.Color.G, m_colorWindow.Color.B);
                playlistItem.setColorFilter(color);

            }
            catch(Exception ex)
            {
                m_mainView.EventHandler.onError("Error changing item media color filter", ex);
            }
        }


        private async void deleteBtn_Click(object sender, RoutedEventArgs e)
        {
            if (playlist.SelectedItems.Count == 0)
            {
                return;
            }

            // The prompt includes the count and a pluralized noun for that count.
            bool ok = await m_mainView.showConfirmMessage("Delete Items", "Do you really want to delete " + playlist.SelectedItems.Count + ViewConstants.pluralize(" playlist item", playlist.SelectedItems.Count) + " ?", "Delete");
            if (!ok)
            {
                return;
            }

            // The selection is copied into a new list first, because deleting items can change
            // SelectedItems while it is being enumerated.
            foreach (PlaylistItemViewModel item in new List<PlaylistItemViewModel>(playlist.SelectedItems.OfType<PlaylistItemViewModel>()))
            {
                ViewModel.deletItem(item);
            }

        }

        private void Playlist_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            if (ViewModel == null)
            {
                return;
            }

            // Clears every item's flag and then sets it only on rows still selected, so items that
            // were deselected lose the flag.
            foreach (PlaylistItemViewModel item in ViewModel.Items)
            {
                item.IsSelected = false;
            }

            foreach (object selItem in playlist.SelectedItems)
            {
                ((PlaylistItemViewModel)selItem).IsSelected = true;
            }

        }

        private void addBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var form = new View.Media.MediaSelectorWindow(m_mainView.Console.MediaManager);
                form.ShowClearButton = false;
                // Several slots can be picked at once, and each becomes a new playlist item in the
                // order SelectedSlotIds yields them.
                form.AllowMultipleSelections = true;

                if (!form.ShowDialog().Value)
                {
                    return;
                }

                foreach (int selectedSlotId in form.SelectedSlotIds)
                {
                    var slot = m_mainView.Console.MediaManager.getSlot(selectedSlotId);
                    this.ViewModel.addItem(slot);
                }
            }
            catch(Exception ex)
            {
                m_mainView.EventHandler.onError("Error adding playlist item", ex);
            }
           
        }


        /// <summary>
        /// SelectedItems follows the order in which rows were picked, so the items are re-sorted by
        /// their position in the list. Selecting row 5 and then row 2 yields [row 2, row 5].
        /// </summary>
        private List<PlaylistItemViewModel> getOrderedSelectedPlaylistItems()
        {
            return new List<PlaylistItemViewModel>(playlist.SelectedItems.Cast<PlaylistItemViewModel>().OrderBy(item => playlist.Items.IndexOf(item)));
        }

        private void PlaylistCopyExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            
                if (playlist.SelectedItems.Count > 0)
                {
                    this.ViewModel.copyItems(getOrderedSelectedPlaylistItems());
                    e.Handled = true;
                }
        }

        private void PlaylistCopyCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = playlist.SelectedItems.Count > 0;
            e.Handled = true;
        }

        public void PlaylistPasteExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The event is marked handled only when paste returned at least one item; otherwise it
            // keeps routing.
            e.Handled = this.ViewModel.paste().Count > 0;
        }

        public void PlaylistPasteCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Paste is offered only when the clipboard holds data in this format.
            e.CanExecute = System.Windows.Clipboard.ContainsData("lighjams-led-playlist-items");
            e.Handled = true;
        }

    }
}
