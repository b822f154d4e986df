/*
 * Shows an image slot in the media library: its source name, the directory of its file, and its
 * pixel size once that size is known. The constructor subscribes to the source's DimensionsChange
 * event and calls the handler once so the size box is filled at once. The configure button opens a
 * context menu whose items hand the slot to the library control to change, rename or duplicate it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using ELM.Model;
using ELM.Model.Media;

namespace ELM.View.Media
{
    /// <summary>
    /// Interaction logic for ImageSlotControl.xaml
    /// </summary>
    public partial class ImageSlotControl : UserControl
    {
        private MediaLibraryControl m_libraryControl;
        private MediaSource m_source;
        MediaSlot m_slot;

        public ImageSlotControl(MediaSlot slot, MediaLibraryControl libraryControl)
        {
            InitializeComponent();
            m_libraryControl = libraryControl;

            m_slot = slot;
            m_source = slot.Source;
            // The event can arrive again later as the source learns its size, so the label is kept
            // current.
            m_source.DimensionsChange += M_source_DimensionsChange;

            nameBox.Text = m_source.Name;
            // Only the containing directory is shown here; the file's name appears in the name
            // box.
            pathBox.Text = Path.GetDirectoryName(m_source.FilePath);
            nameBox.ToolTip = nameBox.Text;
            pathBox.ToolTip = pathBox.Text;

            configureBtn.Click += ConfigureBtn_Click;
            Loaded += ImageSlotControl_Loaded;

            M_source_DimensionsChange(m_source);
        }

        /// <summary>
        /// When raised off the UI thread, the handler queues itself onto the dispatcher and
        /// returns, so the text box is only touched on the UI thread.
        /// </summary>
        private void M_source_DimensionsChange(MediaSource source)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)delegate () { M_source_DimensionsChange(source); });
                return;
            }


            // A width of 0 means the size is not known yet, so the box keeps its text; a 1920 by
            // 1080 source shows "1920x1080".
            if (source.Dimensions.Width != 0)
                dimensionBox.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}x{1}", source.Dimensions.Width, source.Dimensions.Height);
        }

        /// <summary>
        /// Context menus are attached on Loaded, when this control can look up its resources.
        /// </summary>
        private void ImageSlotControl_Loaded(object sender, RoutedEventArgs a)
        {
            nameBox.ContextMenu = this.FindResource("nameBoxContextMenu") as ContextMenu;
            pathBox.ContextMenu = this.FindResource("pathBoxContextMenu") as ContextMenu;
        }

        private void ConfigureBtn_Click(object sender, RoutedEventArgs a)
        {
            configureBtn.ContextMenu.IsOpen = true;
        }

        private void changeMediaMenuItem_Click(object sender, RoutedEventArgs a)
        {
            m_libraryControl.updateMediaFile(m_slot);
        }

        private void renameMediaMenuItem_Click(object sender, RoutedEventArgs a)
        {
            m_libraryControl.renameMediaFile(m_slot);
        }
        private void duplicateMediaMenuItem_Click(object sender, RoutedEventArgs a)
        {
            m_libraryControl.duplicateSlot(m_slot);
        }

    }
}
