/*
 * Shows media slots in a list box and lets the user pick one slot or, in multiple mode, check
 * several. Each slot is wrapped in a view model whose IsSelected flag carries the multiple-mode
 * choice. Changing the flag on one highlighted row copies the same value to every other
 * highlighted row, unless a bulk menu action is running. init must run before the selection
 * properties are used, because it supplies the items and the selection mode.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model.Media;
using ELM.View.Utils;

namespace ELM.View.Media;

public partial class MediaSelectorControl : UserControl
{
    public delegate void MediaDoubleClickHandler();
    /// <summary>
    /// Raised only in single-selection mode, when a row is double-clicked with the left button.
    /// </summary>
    public event MediaDoubleClickHandler? MediaDoubleClick;
    string m_instructionText = awe.jlw(64296);

    public string InstructionText
    {
        get => m_instructionText;
        set => m_instructionText = value;
    }

    public bool AllowMultipleSelections => mediaList.SelectionMode == SelectionMode.Multiple;

    List<ToggleButton> m_outputTypeButtons = [];

    public MediaSelectorControl()
    {
        InitializeComponent();
        mediaList.MouseDoubleClick += mediaList_MouseDoubleClick;
        mediaList.SelectionChanged += mediaList_SelectionChanged;
    }

    public void setFocus()
    {
        // Queued rather than called directly, so focus is applied after work already pending on
        // the UI thread.
        Dispatcher.BeginInvoke(() => { mediaList.Focus(); });
    }

    public void init(MediaManager manager, IEnumerable<MediaSlot> slots, bool allowMultipleSelections)
    {
        m_manager = manager;

        List<SlotViewModel> items = [];

        foreach (MediaSlot slot in slots)
        {
            SlotViewModel m = new(slot, allowMultipleSelections);
            // Subscribed so that a flag change on one highlighted row can be copied to the other
            // highlighted rows.
            m.IsSelectedChanged += ViewModel_IsSelectedChanged;
            items.Add(m);
        }

        mediaList.ItemsSource = items;
        mediaList.SelectionMode = allowMultipleSelections ? SelectionMode.Multiple : SelectionMode.Single;
        selectAllMenuItem.IsEnabled = deselectAllMenuItem.IsEnabled = invertSelectionMenuItem.IsEnabled = allowMultipleSelections;
        // Restores the last slot remembered by any instance, since m_lastSelectedId is static; the
        // value is matched against slot ids.
        SelectedSlotId = m_lastSelectedId;
    }

    private void ViewModel_IsSelectedChanged(object? sender, bool state)
    {
        // Only rows that are also highlighted in the list box pass their change on; a change on an
        // unhighlighted row stays local.
        if (!mediaList.SelectedItems.Contains(sender))
            return;

        // Bulk menu actions set each row themselves, so passing changes on is suppressed;
        // otherwise inverting would overwrite rows with one value.
        if (m_updatingSelecton)
            return;

        // Rows already in this state return early in the setter, so the nested events this raises
        // stop after one pass.
        foreach (SlotViewModel m in mediaList.SelectedItems.Cast<SlotViewModel>())
            m.IsSelected = state;
    }

    public int SelectedSlotId
    {
        get
        {
            int id = -1;

            if (mediaList.SelectedItem is SlotViewModel m)
                id = m.Slot.Id;

            return id;
        }
        set
        {
            // The value is matched against slot ids, so -1 clears the selection.
            mediaList.SelectedItem = mediaList.Items.Cast<SlotViewModel>().FirstOrDefault(s => s.Slot.Id == value);
            mediaList.ScrollIntoView(mediaList.SelectedItem);
        }
    }

    public IEnumerable<int> SelectedSlotIds
    {
        // Reads the checkbox flags, not the list box highlight, and is evaluated again on each
        // enumeration.
        get => from m in mediaList.Items.Cast<SlotViewModel>() where m.IsSelected select m.Slot.Id;
        set
        {
            // The highlight is cleared first so that setting flags below is not passed on through
            // ViewModel_IsSelectedChanged; ids with no matching slot are ignored.
            mediaList.SelectedItems.Clear();
            foreach (SlotViewModel m in mediaList.Items.Cast<SlotViewModel>())
                m.IsSelected = false;
            foreach (int slotId in value)
                if (mediaList.Items.Cast<SlotViewModel>().FirstOrDefault(s => s.Slot.Id == slotId) is SlotViewModel item)
                    item.IsSelected = true;
        }
    }

    private bool m_updatingSelecton;

    private void selectAll_Click(object sender, RoutedEventArgs e)
    {
        m_updatingSelecton = true;
        foreach (SlotViewModel item in mediaList.Items.Cast<SlotViewModel>())
            item.IsSelected = true;
        m_updatingSelecton = false;
    }

    private void deselectAll_Click(object sender, RoutedEventArgs e)
    {
        m_updatingSelecton = true;
        foreach (SlotViewModel item in mediaList.Items.Cast<SlotViewModel>())
            item.IsSelected = false;
        m_updatingSelecton = false;
    }

    private void invertSelection_Click(object sender, RoutedEventArgs e)
    {
        m_updatingSelecton = true;
        foreach (SlotViewModel item in mediaList.Items.Cast<SlotViewModel>())
            item.IsSelected = !item.IsSelected;
        m_updatingSelecton = false;
    }

    private void mediaList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        // Ignores double clicks whose source is not inside a row, such as empty space in the list.
        if (!ViewUtils.AnyParent(e.OriginalSource as DependencyObject, b => b is ListBoxItem))
            return;

        if (AllowMultipleSelections)
        {
            // Clicks on a checkbox are left to the checkbox; a double click elsewhere on the row
            // flips the highlighted row's flag.
            if (ViewUtils.AnyParent(e.OriginalSource as DependencyObject, c => c is CheckBox)) return;

            if (mediaList.SelectedItem == null) return;

            if (mediaList.SelectedItem is SlotViewModel m)
                m.IsSelected = !m.IsSelected;
        }
        else
        {
            MediaDoubleClick?.Invoke();
        }
    }

    /// <summary>
    /// Static, so the remembered slot is shared by all instances and outlives each window; it is
    /// written only in multiple-selection mode.
    /// </summary>
    static int m_lastSelectedId;

    private void mediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!AllowMultipleSelections)
            return;
        if (mediaList.SelectedItem != null)
            m_lastSelectedId = (mediaList.SelectedItem as SlotViewModel).Slot.Id;
    }

    MediaManager m_manager;

    /// <summary>
    /// Wraps one slot for display and computes its formatted id, name and thumbnail once, when
    /// constructed; the name is empty and the thumbnail null when the slot has no source.
    /// </summary>
    private class SlotViewModel(MediaSlot slot, bool m_allowMultipleSelections) : ObservableObject
    {
        public bool AllowMultipleSelections => m_allowMultipleSelections;
        public string Id => m_id;

        public string Name => m_name;

        public event EventHandler<bool>? IsSelectedChanged;

        public bool IsSelected
        {
            get => m_isSelected;
            set
            {
                if (m_isSelected == value)
                    return;
                m_isSelected = value;
                IsSelectedChanged?.Invoke(this, value);
                OnPropertyChanged(awe.jlw(63948));
            }
        }

        public ImageSource? Thumbnail => m_thumbnail;

        public MediaSlot Slot => m_slot;

        bool m_isSelected;

        string m_id = ViewConstants.formatMediaIdStr(slot.Id);
        string m_name = slot.Source != null ? slot.Source.Name : "";
        ImageSource? m_thumbnail = slot.Source != null ? ViewConstants.imageForMediaSlot(slot) : null;
        MediaSlot m_slot = slot;
    }
}
