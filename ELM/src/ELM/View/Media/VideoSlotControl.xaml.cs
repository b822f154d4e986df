/*
 * Shows one media slot as a library entry with its name, size, duration, folder and audio
 * indicator, all read once from the slot's source in the constructor. For a playing video,
 * refreshValues moves the position slider and time text to the current position, and dragging the
 * slider seeks the video. The m_isUpdatingTime flag keeps those two paths from feeding into each
 * other. Menu actions pass this slot to the owning MediaLibraryControl.
 */
using System.Windows;
using System.Windows.Controls;

using ELM.Model;
using ELM.Model.Media;

namespace ELM.View.Media;

public partial class VideoSlotControl : UserControl
{
    public VideoSlotControl(MediaSlot slot, MediaLibraryControl libraryControl)
    {
        InitializeComponent();
        m_slot = slot;
        m_libraryControl = libraryControl;
        var media  = slot.Source;
        nameBox.Text         = media.Name;
        dimensionBox.Text    = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} x {1} pixels", media.Dimensions.Width, media.Dimensions.Height);
        durationBox.Text     = ViewConstants.formatDurationHoursMinutesSeconds(media.DurationMs);
        pathBox.Text         = System.IO.Path.GetDirectoryName(media.FilePath)!;
        audioBox.Visibility = media.HasAudio ? Visibility.Visible : Visibility.Hidden;
        // The slider works as a fraction of the duration, from 0 to 1.
        timeSlider.Minimum   =  0.0;
        timeSlider.Maximum   =  1.0;
        timeSlider.ValueChanged     += timeSlider_ValueChanged;
        nameBox.ToolTip      =  nameBox.Text;
        pathBox.ToolTip      =  pathBox.Text;
        // Rename and transcode availability is decided once here and is not rechecked later.
        var transcodable = canTranscode(media);
        renameMediaMenuItem.IsEnabled = transcodeMenuItem.IsEnabled = transcodable;
        configureBtn.Click   += ConfigureBtn_Click;
        Loaded               += VideoSlotControl_Loaded;
    }

    /// <summary>
    /// True only for a file-type source whose file currently exists on disk.
    /// </summary>
    public static bool canTranscode(MediaSource source) => System.IO.File.Exists(source.FilePath) && source.SubType == MediaSourceSubType.file;

    public void refreshValues()
    {
        if (m_slot.Source is VideoMediaSource video)
        {
            // The duration check keeps the division below from dividing by zero.
            if (video.IsPlaying && video.DurationMs > 0)
            {
                timeContainer.Visibility    = Visibility.Visible;
                timeBox .Text    = ViewConstants.formatTimeHoursMinutesSeconds(video.PositionMs);
                // Setting the slider raises ValueChanged. The flag makes that handler return at
                // once instead of seeking. For example, 30000 of 120000 ms gives 0.25.
                m_isUpdatingTime = true;
                timeSlider.Value = (double)video.PositionMs / video.DurationMs;
                m_isUpdatingTime = false;
            }
            else
            {
                timeContainer.Visibility = Visibility.Hidden;
            }
        }
    }

    private bool m_isUpdatingTime;

    private void timeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double>? a)
    {
        if (m_isUpdatingTime)
        {
            return;
        }
        if (m_slot.Source is VideoMediaSource video)
        {
            // Maps the fraction back to milliseconds and truncates, so 0.25 of 120000 ms seeks to
            // 30000. The refresh then updates the time text.
            video.PositionMs = (int)(timeSlider.Value * video.DurationMs);
            refreshValues();
        }
    }

    private void VideoSlotControl_Loaded(object sender, RoutedEventArgs a)
    {
        // Resources are looked up on Loaded, when the control is in the tree and lookup can also
        // reach its ancestors.
        nameBox.ContextMenu = FindResource("NameItemContextMenu") as ContextMenu;
        pathBox.ContextMenu = FindResource("PathItemContextMenu") as ContextMenu;
    }

    private void ConfigureBtn_Click(object sender, RoutedEventArgs a)
    {
        // A left click on the button opens the button's own context menu.
        configureBtn.ContextMenu.IsOpen = true;
    }

    private void changeMediaMenuItem_Click(object sender, RoutedEventArgs a)
    {
        // This and the menu handlers below hand the slot to the library control, which carries out
        // the action.
        m_libraryControl.updateMediaFile(m_slot);
    }

    private void renameMediaMenuItem_Click(object sender, RoutedEventArgs a)
    {
        m_libraryControl.renameMediaFile(m_slot);
    }

    private void transcodeBtn_Click(object sender, RoutedEventArgs a)
    {
        m_libraryControl.transcodeVideo(m_slot);
    }

    private void duplicateMediaMenuItem_Click(object sender, RoutedEventArgs a)
    {
        m_libraryControl.duplicateSlot(m_slot);
    }

    private MediaSlot m_slot;

    private MediaLibraryControl m_libraryControl;
}
