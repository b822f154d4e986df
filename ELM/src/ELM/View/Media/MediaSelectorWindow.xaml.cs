/*
 * Hosts the selector control in a modal dialog owned by the main window, passes its selection
 * properties through, and closes with a true or false dialog result. The window position is
 * restored before the control is filled and saved on closing, and a static field shares it across
 * all instances.
 */
using System.ComponentModel;
using System.Windows;
using ELM.Model.Media;

namespace ELM.View.Media;

public partial class MediaSelectorWindow
{
    static ViewConstants.WindowPosition m_position = new();

    public MediaSelectorWindow(MediaManager manager, IEnumerable<MediaSlot> slots, bool allowMultipleSelections)
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        okBtn.Click += okBtn_Click;

        cancelBtn.Click += cancelBtn_Click;

        clearSelectionBtn.Click += clearSelectionBtn_Click;

        selectorControl.MediaDoubleClick += selectorControl_MediaDoubleClick;

        Owner = Application.Current.MainWindow;

        m_position.restore(this);

        selectorControl.init(manager, slots, allowMultipleSelections);

        IsVisibleChanged += MediaSelectorWindow_IsVisibleChanged;

        if (allowMultipleSelections)
            Title = Localizer.T(awe.jlw(64093), awe.jlw(64252));
        else
            Title = Localizer.T(awe.jlw(63792), awe.jlw(63760));
    }

    public bool ShowClearButton
    {
        get => clearSelectionBtn.Visibility != Visibility.Collapsed;
        set => clearSelectionBtn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public int SelectedSlotId
    {
        get => selectorControl.SelectedSlotId;
        set => selectorControl.SelectedSlotId = value;
    }

    public IEnumerable<int> SelectedSlotIds
    {
        get => selectorControl.SelectedSlotIds;
        set => selectorControl.SelectedSlotIds = value;
    }

    private void clearSelectionBtn_Click(object sender, RoutedEventArgs e)
    {
        // Setting -1 matches no slot, which clears the single selection; the dialog then closes as
        // accepted, so the caller reads -1 as the chosen id.
        selectorControl.SelectedSlotId = -1;
        okBtn_Click(null, null);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        m_position.save(this);
        base.OnClosing(e);
    }

    private void cancelBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void okBtn_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void selectorControl_MediaDoubleClick()
    {
        // In single-selection mode a double click accepts the dialog the same way the OK button
        // does.
        okBtn_Click(null, null);
    }

    private void MediaSelectorWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Focus is requested each time the window becomes visible, so keyboard input goes straight
        // to the list.
        if (IsVisible)
            selectorControl.setFocus();
    }
}
