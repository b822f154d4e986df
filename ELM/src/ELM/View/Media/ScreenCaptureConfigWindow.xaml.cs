using System.Drawing;
using System.Windows;
using MahApps.Metro.Controls;

namespace ELM.View.Media
{
    /// <summary>
    /// Lets the user set the screen area and rate of a screen capture; the caller reads
    /// DPIIndependentPos and FPS after OK.
    /// </summary>
    public partial class ScreenCaptureConfigWindow : MetroWindow
    {
        public ScreenCaptureConfigWindow(Rectangle position)
        {
            InitializeComponent();
            if (Application.Current != null && Application.Current.MainWindow != this)
            {
                Owner = Application.Current.MainWindow;
            }
            xBox.Value = position.X;
            yBox.Value = position.Y;
            widthBox.Value = position.Width;
            heightBox.Value = position.Height;
            okBtn.Click += okBtn_Click;
        }

        public int FPS
        {
            get { return (int)fpsBox.Value; }
            set { fpsBox.Value = value; }
        }

        /// <summary>
        /// The chosen area in screen pixels, as the capture reads the screen.
        /// </summary>
        public Rectangle DPIIndependentPos
        {
            get { return new Rectangle((int)xBox.Value, (int)yBox.Value, (int)widthBox.Value, (int)heightBox.Value); }
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
