/*
 * The placeholder for a media slot that has no source yet. Its select button asks the library
 * control which kind of media to create and passes the answer to onSelected, which maps a numeric
 * code to the matching library or local creation method. If that request throws, the error is
 * reported and a context-menu fallback opens instead. Menu items carry the same codes as strings
 * in their Tag, so both paths meet in onSelected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using ELM.Model.Media;

namespace ELM.View.Media
{
    /// <summary>
    /// Interaction logic for EmptySlotControl.xaml
    /// </summary>
    public partial class EmptySlotControl : UserControl
    {
        private MediaSlot m_slot;
        private MediaLibraryControl m_libraryControl;

        public EmptySlotControl(MediaSlot slot, MediaLibraryControl libraryControl)
        {
            InitializeComponent();
            selectBtn.Click += SelectBtn_Click;
            m_libraryControl = libraryControl;
            m_slot = slot;

            // The slot id is formatted with the invariant culture so the automation id stays the
            // same under any locale.
            AutomationProperties.SetAutomationId(selectBtn, "EmptySlotControl-SelectBtn-" + slot.Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private void SelectBtn_Click(object sender, RoutedEventArgs a)
        {
            try
            {
                int mediaType = m_libraryControl.selectMedia(m_slot);


                // A negative result creates nothing; otherwise, for example, 8 becomes "8" and
                // onSelected calls selectDMXMap.
                if (mediaType >= 0)
                {
                    onSelected(mediaType.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                m_libraryControl.MainView.EventHandler.onError(Localizer.errorTitle("media-selection", "media"), ex);
                // If the library selection fails, the user can still choose a media type from the
                // context menu.
                openLegacyTypeMenu();
            }
        }
        /// <summary>
        /// Opens the newItemMenu resource on the select button and wires each MenuItem's Click to
        /// this control for as long as the menu is open.
        /// </summary>
        private void openLegacyTypeMenu()
        {
            ContextMenu menu = this.FindResource("newItemMenu") as ContextMenu;
            // If the Tag still points at a control, that control's Click and Closed handlers are
            // detached first, so one menu instance never feeds a choice into two slots.
            if (menu.Tag != null)
            {
                (menu.Tag as EmptySlotControl).NewItemMenu_Closed(menu, null);
            }

            selectBtn.ContextMenu = menu;
            menu.PlacementTarget = selectBtn;
            menu.Placement = PlacementMode.Relative;
            // NewItemMenu_Closed gets only the menu as sender, so the Tag records which control
            // owns the open menu.
            menu.Tag = this; //We want to access this information on menu closed, but is not accesible in any way

            foreach (var child in menu.Items)
            {
                if (child is MenuItem)
                {
                    (child as MenuItem).Click += NewItemClick_Click;
                }
            }


            menu.IsOpen = true;
            menu.Closed += NewItemMenu_Closed;
        }

        /// <summary>
        /// Reverses what openLegacyTypeMenu attached, so reopening the menu does not stack
        /// duplicate Click handlers.
        /// </summary>
        private void NewItemMenu_Closed(object sender, RoutedEventArgs a)
        {
            ContextMenu menu = sender as ContextMenu;

            menu.Tag = null;
            foreach (var child in menu.Items)
            {
                if (child is MenuItem)
                {
                    (child as MenuItem).Click -= NewItemClick_Click;
                }
            }

            menu.Closed -= NewItemMenu_Closed;

        }

        private void NewItemClick_Click(object sender, RoutedEventArgs a)
        {
            onSelected((sender as MenuItem).Tag as string);
        }
        /// <summary>
        /// The tag is a decimal code parsed with the invariant culture; a null tag does nothing,
        /// and a code that has no case falls through without any action.
        /// </summary>
        private void onSelected(string tag)
        {
            if (tag == null)
                return;
            switch (Convert.ToInt32(tag, System.Globalization.CultureInfo.InvariantCulture))
            {
                case 0: selectFiles(); break;
                case 1: m_libraryControl.selectCaptureDevice(m_slot); break;
                case 2: m_libraryControl.selectNetworkCamera(m_slot, LiveMediaSource.IPCameraStreamType.mjpeg); break;
                case 3: m_libraryControl.selectNetworkCamera(m_slot, LiveMediaSource.IPCameraStreamType.jpeg); break;
                case 4: selectText(); break;
                case 5: m_libraryControl.selectAnimations(m_slot, false); break;
                case 11: m_libraryControl.selectAnimations(m_slot, true); break;
                case 6: m_libraryControl.selectSpout(m_slot); break;
                case 7: m_libraryControl.selectNDI(m_slot); break;
                case 8: m_libraryControl.selectDMXMap(m_slot); break;
                case 9: m_libraryControl.selectScreenCapture(m_slot); break;
                case 10: m_libraryControl.selectColorAnalyzer(m_slot); break;
            }
        }

        /// <summary>
        /// Opens the multi-file picker for this slot's id; errors are reported rather than thrown.
        /// </summary>
        private void selectFiles()
        {
            try
            {
                m_libraryControl.MediaManager.selectMultipleMediaFiles(m_slot.Id, m_libraryControl.MainView);
            }
            catch (Exception a)
            {
                m_libraryControl.MainView.EventHandler.onError(Localizer.errorTitle("Media-selection-", "media"), a);
            }
        }

        private void selectText()
        {
            try
            {
                // A null path ends the method without changing the slot.
                string path = TextMediaSource.configure(String.Empty, "New Text");
                if (path == null)
                    return;

                // The configured text source is attached to this slot by its returned path.
                m_slot.setSourceFromPath(path, String.Empty, null, MediaSlot.ESourceChangeReason.updated, null);
            }
            catch (Exception a)
            {
                m_libraryControl.MainView.EventHandler.onError(Localizer.errorTitle("Media-selection", "text-configure"), a);
            }
        }
    }
}
