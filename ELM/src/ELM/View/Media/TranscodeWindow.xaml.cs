/*
 * Collects video transcode options in a dialog, and the caller reads them through properties after
 * the dialog closes. The choices are destination path, width and height with auto switches, frame
 * interpolation, contrast, brightness, grayscale and audio removal. Width changes and the
 * auto-width switch both run VideoMediaSource.validateVideoWidth, which shows an error and
 * disables OK when the width is out of range. Three static fields carry the remove-audio,
 * grayscale and interpolation choices over to later instances, and they are saved only when OK is
 * pressed.
 */
using System.Globalization;

using System.Windows;

using ELM.Model.Media;

using MahApps.Metro.Controls;

namespace ELM.View.Media;

public partial class TranscodeWindow : MetroWindow
{
    public TranscodeWindow()
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner                 = Application.Current.MainWindow;
        destPathBtn.Click += destPathBtn_Click;
        okBtn.Click += okBtn_Click;
        cancelBtn.Click += cancelBtn_Click;
        autoWidthBox.Click += autoWidthBox_Click;
        autoHeightBox.Click += autoHeightBox_Click;
        videoWidthBox.ValueChanged             += VideoWidthBox_ValueChanged;
        // Restores the choices remembered from the last dialog confirmed with OK.
        removeAudioBox.IsChecked               =  m_lastRemoveAudio;
        grayscaleBox.IsChecked                 =  m_grayscale;
        interpolateBox.SelectedIndex           =  m_interpolateFpsSelectedIndex;
        IsVisibleChanged                       += TranscodeWindow_IsVisibleChanged;
        videoWidthBox.setFocus();

        // Both handlers ignore their arguments, so calling them with nulls brings container
        // visibility in line with the checkbox states. The width handler also runs the first
        // validation.
        autoWidthBox_Click(null, null);
        autoHeightBox_Click(null, null);
    }

    public bool IsDestPathADirectory { get; set; } = false;

    /// <summary>
    /// The control argument is unused, and the method is also called with null. With auto width on,
    /// validation is skipped and OK stays enabled.
    /// </summary>
    private void VideoWidthBox_ValueChanged(NumericEntryControl control)
    {
        if (!AutoWidth)
        {
            // The out values give the allowed range shown in the error text.
            if (!VideoMediaSource.validateVideoWidth((int)videoWidthBox.Value, out var lowest, out var highest))
            {
                widthErrorBox.Visibility = Visibility.Visible;
                widthErrorBox.Text = "Video width must be between " + lowest + " and " + highest + " pixels";
                okBtn.IsEnabled    = false;
                return;
            }
        }
        widthErrorBox.Visibility = Visibility.Hidden;
        okBtn.IsEnabled          = true;
    }

    private void autoHeightBox_Click(object sender, RoutedEventArgs a)
    {
        if (autoHeightBox.IsChecked == true)
        {
            // Hidden, rather than Collapsed, keeps the layout space of the height fields.
            heightContainer.Visibility = Visibility.Hidden;
        }
        else
        {
            heightContainer.Visibility = Visibility.Visible;
        }
    }

    private void autoWidthBox_Click(object sender, RoutedEventArgs a)
    {
        if (autoWidthBox.IsChecked == true)
        {
            widthContainer.Visibility = Visibility.Hidden;
        }
        else
        {
            widthContainer.Visibility = Visibility.Visible;
        }
        // Toggling auto width changes whether the entered width matters, so validation runs again.
        VideoWidthBox_ValueChanged(null);
    }

    public string DestPath
    {
        get { return destPath.Text; }
        set { destPath.Text = value; }
    }

    public int VideoWidth
    {
        get { return (int)videoWidthBox.Value; }
        set { videoWidthBox.Value = value; }
    }

    public int VideoHeight
    {
        get { return (int)videoHeightBox.Value; }
        set { videoHeightBox.Value = value; }
    }
    /// <summary>
    /// An indeterminate (null) checkbox counts as false.
    /// </summary>
    public bool AutoHeight => autoHeightBox.IsChecked == true;

    public bool AutoWidth => autoWidthBox.IsChecked == true;

    /// <summary>
    /// Expects the selected item to be a FrameworkElement whose Tag holds an integer string, parsed
    /// culture-independently.
    /// </summary>
    public int InterpolateFPS
    {
        get
        {
            var item = interpolateBox.SelectedItem as System.Windows.FrameworkElement;
            return int.Parse(item.Tag as string, CultureInfo.InvariantCulture);
        }
    }

    public double Contrast => (double)contrastBox.Value;
    public double Brightness => (double)brightnessBox.Value;

    public bool Grayscale => grayscaleBox.IsChecked == true;

    public bool RemoveAudio => removeAudioBox.IsChecked == true;

    private void cancelBtn_Click(object sender, RoutedEventArgs a)
    {
        // Cancel reports false explicitly and does not store any of the current choices.
        DialogResult = false;
        Close();
    }

    private void okBtn_Click(object sender, RoutedEventArgs a)
    {
        DialogResult = true;
        // The remembered statics are updated only here, so a cancelled dialog does not change the
        // defaults.
        m_lastRemoveAudio = RemoveAudio;
        m_grayscale = Grayscale;
        m_interpolateFpsSelectedIndex = interpolateBox.SelectedIndex;
        Close();
    }

    private void TranscodeWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
    {
        if (IsVisible)
        {
            // Moves focus to the width entry each time the window becomes visible again.
            videoWidthBox.setFocus();
        }
    }

    private void destPathBtn_Click(object sender, RoutedEventArgs a)
    {
        // The flag chooses between a folder picker and a save-file picker, and either picker
        // starts from the current DestPath.
        if (IsDestPathADirectory)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = DestPath;
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;
            DestPath = dialog.SelectedPath;
        }
        else
        {
            var file = ViewConstants.browseForFileSave(Localizer.T("MediaTranscode", "Transcode media"), ".mp4", "Video files", DestPath);
            // A null result leaves DestPath unchanged.
            if (file == null)
                return;
            DestPath = file;
        }
    }
    /// <summary>
    /// These statics are shared by every instance for the lifetime of the application, and audio
    /// removal starts out checked.
    /// </summary>
    private static bool m_lastRemoveAudio = true;
    private static bool m_grayscale = false;
    
    private static int  m_interpolateFpsSelectedIndex = 0;
}
