/*
 * Wraps MediaSelectorControl in a modal dialog owned by and centred on the main window, with OK,
 * Cancel and an optional clear button. The caller reads SelectedSlotId or SelectedSlotIds once it
 * closes; OK, double-click and clear set DialogResult to true, and Cancel sets it to false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using TalmeZa.Model.Props;
using TalmeZa.Model.Props.Templates;
using TalmeZa.Model.Props.Assemblies;
using TalmeZa.Model.Media;
using TalmeZa.Controller;
using TalmeZa.View;
using MahApps.Metro.Controls;

namespace TalmeZa.View.Media
{
    /// <summary>
    /// Interaction logic for MediaSelectorWindow.xaml
    /// </summary>
    public partial class MediaSelectorWindow : MetroWindow
    {

        public MediaSelectorWindow(MediaManager manager)
        {
            InitializeComponent();
            WindowStartupLocation                   = WindowStartupLocation.CenterOwner;
            okBtn.Click                             += new RoutedEventHandler(okBtn_Click);
            cancelBtn.Click                         += new RoutedEventHandler(cancelBtn_Click);
            clearSelectionBtn.Click                 += new RoutedEventHandler(clearSelectionBtn_Click);
            selectorControl.MediaDoubleClick        += new MediaSelectorControl.MediaDoubleClickHandler(selectorControl_MediaDoubleClick);
            Owner                                   = Application.Current.MainWindow;
            selectorControl.init(manager);
            IsVisibleChanged                        += new DependencyPropertyChangedEventHandler(this.MediaSelectorWindow_IsVisibleChanged);
            // Set after init so the setter also gives the window its single-selection title;
            // callers may switch it on afterwards to allow multiple selections.
            AllowMultipleSelections                 = false;
        }

        public bool                                 AllowMultipleSelections
        {
            get { return selectorControl.AllowMultipleSelections; }
            // The title is chosen from the value read back from the control, so it always matches
            // the mode actually in effect.
            set { selectorControl.AllowMultipleSelections = value; if (AllowMultipleSelections) Title = "Select one or multiple media"; else Title = "Select a media"; }
        }

        public bool                                 ShowClearButton
        {
            get { return clearSelectionBtn.Visibility != Visibility.Hidden; }
            // Hidden rather than Collapsed, so the button keeps its place in the layout when it is
            // not offered.
            set { clearSelectionBtn.Visibility = value?Visibility.Visible : Visibility.Hidden; }
        }

        public int                      SelectedSlotId
        {
            get { return selectorControl.SelectedSlotId; }
            set { selectorControl.SelectedSlotId = value; }
        }

        public List<int>                SelectedSlotIds
        {
            get { return selectorControl.SelectedSlotIds; }
        }

        private void clearSelectionBtn_Click(object sender, RoutedEventArgs e)
        {
            // The selection is cleared before accepting, so the dialog closes with DialogResult
            // true and SelectedSlotId reads -1, which the caller can treat as choosing no media.
            selectorControl.SelectedSlotId              = -1;
            okBtn_Click(null,null);
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult                                = false;
            Close();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult                                = true;
            Close();
        }

        private void selectorControl_MediaDoubleClick()
        {
            // A double-click on an entry accepts the dialog just as the OK button does.
            okBtn_Click(null,null);
        }

        private void MediaSelectorWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible) selectorControl.setFocus();
        }
    }

}
