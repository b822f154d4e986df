/*
 * Shows a live media slot: its name, its size when known, and, only for an NDI source, delay and
 * black-threshold controls that write straight back to the source. The constructor loads all
 * displayed values once; the size then follows the source's DimensionsChange event, and name,
 * options and menu-item visibility are reloaded each time the control becomes visible. The
 * configure button opens a context menu whose items replace, configure or duplicate the slot.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ELM.Model.Media;
using System.Globalization;

namespace ELM.View.Media
{
    /// <summary>
    /// Interaction logic for LiveSlotControl.xaml
    /// </summary>
    public partial class LiveSlotControl : UserControl
    {
        private MediaSlot m_slot;
        MediaLibraryControl m_mediaLibrary;
        public LiveSlotControl(MediaSlot slot, MediaLibraryControl mediaLibrary)
        {
            InitializeComponent();
            m_slot = slot;
            m_mediaLibrary = mediaLibrary;
            updateDimensions();
            updateName();
            updateOptions();

            configureBtn.Click += ConfigureBtn_Click;
            slot.Source.DimensionsChange += Source_DimensionsChange;
            Loaded += LiveSlotControl_Loaded;
            IsVisibleChanged += LiveSlotControl_IsVisibleChanged;
        }

        private void ConfigureBtn_Click(object sender, RoutedEventArgs a)
        {
            configureBtn.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Runs only when the control becomes visible, so the menu items and values match whichever
        /// slot it shows now.
        /// </summary>
        private void LiveSlotControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
        {
            if (IsVisible)
            {
                // Each menu item is shown only when the library or the source allows that action.
                changeMediaMenuItem.Visibility = ViewConstants.visibilityToBool(m_mediaLibrary.canReplaceMedia(m_slot));
                configureMenuItem.Visibility = ViewConstants.visibilityToBool(m_slot.Source.CanConfigure);
                //We need to do this so it doesn't show old values when reordering slots
                updateOptions();
                updateName();
            }

        }

        /// <summary>
        /// Loads the NDI options from the source, or hides them for any other source. It is called
        /// more than once, so it detaches its handlers first and attaches them again at the end,
        /// which keeps one subscription of each and stops the loading itself from writing values
        /// back to the source.
        /// </summary>
        private void updateOptions()
        {
            blackTresholdXBtn.Click -= BlackTresholdXBtn_Click;
            delayBox.ValueChanged -= DelayBox_ValueChanged;

            NDIMediaSource ndiSource = m_slot.Source as NDIMediaSource;
            if (ndiSource == null)
            {
                delayContainer.Visibility = Visibility.Collapsed;
                blackTresholdXBtn.Visibility = Visibility.Collapsed;
            }
            else
            {
                delayContainer.Visibility = Visibility.Visible;
                // The delay is shown in whole milliseconds, so a 40.7 ms delay appears as 40.
                delayBox.Value = (int)ndiSource.Delay.TotalMilliseconds;

                blackTresholdXBtn.Visibility = Visibility.Visible;
                blackTresholdXBtn.IsChecked = ndiSource.BlackThreshold;
            }

            blackTresholdXBtn.Click += BlackTresholdXBtn_Click;
            delayBox.ValueChanged += DelayBox_ValueChanged;
        }

        private void LiveSlotControl_Loaded(object sender, RoutedEventArgs a)
        {
            nameBox.ContextMenu = this.FindResource("nameBoxContextMenu") as ContextMenu;
        }
        /// <summary>
        /// This control is visible only for an NDI source, so the cast matches the source whenever
        /// a click can reach it.
        /// </summary>
        private void BlackTresholdXBtn_Click(object sender, RoutedEventArgs a)
        {
            (m_slot.Source as NDIMediaSource).BlackThreshold = blackTresholdXBtn.IsChecked.Value;
        }

        /// <summary>
        /// The box holds whole milliseconds, so a value of 40 sets the source's delay to 40 ms.
        /// </summary>
        private void DelayBox_ValueChanged(NumericEntryControl control)
        {
            (m_slot.Source as NDIMediaSource).Delay = TimeSpan.FromMilliseconds((int)delayBox.Value);
        }

        private void updateName()
        {
            nameBox.Text = m_slot.Source.Name;
            nameBox.ToolTip = nameBox.Text;
        }

        private void Source_DimensionsChange(MediaSource source)
        {
            updateDimensions();
        }
        /// <summary>
        /// Marshals itself onto the UI thread when called from another thread, as the
        /// DimensionsChange handler can be.
        /// </summary>
        private void updateDimensions()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)delegate () { updateDimensions(); });
                return;
            }

            MediaSource source = m_slot.Source;
            System.Drawing.Size dimensions = source.Dimensions;
            // With no known width, the size box is hidden and the name widens to span both grid
            // columns.
            if (dimensions.Width == 0)
            {
                dimensionBox.Visibility = Visibility.Collapsed;
                nameBox.SetValue(Grid.ColumnSpanProperty, 2);
                return;
            }

            dimensionBox.Visibility = Visibility.Visible;
            dimensionBox.Text = string.Format(CultureInfo.CurrentCulture, "{0}x{1}", source.Dimensions.Width, source.Dimensions.Height);
            // When a size is shown, the name shrinks back to one column to make room for it.
            nameBox.SetValue(Grid.ColumnSpanProperty, 1);

        }

        private void configureMenuItem_Click(object sender, RoutedEventArgs a)
        {
            m_slot.Source.configure();
            // The name is read again because configuring can change it.
            updateName();
        }

        private void changeMediaMenuItem_Click(object sender, RoutedEventArgs a)
        {
            m_mediaLibrary.replaceMedia(m_slot);
        }

        private void duplicateMediaMenuItem_Click(object sender, RoutedEventArgs a)
        {
            m_mediaLibrary.duplicateSlot(m_slot);
        }

    }
}
