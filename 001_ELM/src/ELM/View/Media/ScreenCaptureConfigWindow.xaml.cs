using System.Globalization;
using System.Windows;

using MahApps.Metro.Controls;

namespace ELM.View.Media;

/// <summary>
/// Asks for the screen area (in screen pixels) and the frame rate a screen capture or colour analyser
/// reads; callers read DPIIndependentPos and FPS back after the dialog closes.
/// </summary>
public partial class ScreenCaptureConfigWindow : MetroWindow
{
    public ScreenCaptureConfigWindow(System.Drawing.Rectangle area)
    {
        InitializeComponent();
        DPIIndependentPos = area;
        xBox.Text = area.X.ToString(CultureInfo.InvariantCulture);
        yBox.Text = area.Y.ToString(CultureInfo.InvariantCulture);
        widthBox.Text = area.Width.ToString(CultureInfo.InvariantCulture);
        heightBox.Text = area.Height.ToString(CultureInfo.InvariantCulture);
        okBtn.Click += okBtn_Click;
        cancelBtn.Click += (s, a) => Close();
        Loaded += (s, a) => fpsBox.Text = FPS.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The capture rate; set by the caller before the dialog opens.</summary>
    public int FPS { get; set; }

    /// <summary>The chosen area in screen pixels.</summary>
    public System.Drawing.Rectangle DPIIndependentPos { get; private set; }

    /// <summary>A field that is no number keeps its previous value.</summary>
    private static int read(System.Windows.Controls.TextBox box, int previous) =>
        int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : previous;

    private void okBtn_Click(object sender, RoutedEventArgs a)
    {
        var p = DPIIndependentPos;
        DPIIndependentPos = new System.Drawing.Rectangle(read(xBox, p.X), read(yBox, p.Y), read(widthBox, p.Width), read(heightBox, p.Height));
        FPS = read(fpsBox, FPS);
        DialogResult = true;
        Close();
    }
}
