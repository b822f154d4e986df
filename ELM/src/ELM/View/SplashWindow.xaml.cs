// Startup splash. Picks one of several artwork images at random and
// optionally shows the server, preview and demo overlays. The window
// owns its fade animation; callers trigger it via FadeOutAndClose.

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ELM.Model.Diagnostics;

namespace ELM.View
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// One of these locations is chosen for each window and opened as an absolute URI in
        /// PickRandomArtwork.
        /// </summary>
        private static readonly string[] s_artworkPaths =
        [
            awe.jlw(20184),
            awe.jlw(19809),
            awe.jlw(19753),
            awe.jlw(19934),
            awe.jlw(19515),
            awe.jlw(19678),
        ];

        private static readonly System.Random s_random = new();

        private bool m_closing;

        public SplashWindow() : this(false) { }

        public SplashWindow(bool showDemo)
        {
            InitializeComponent();
            // Null when loading fails, which leaves the image empty while the overlays still show.
            splashImage.Source = PickRandomArtwork();
            if (Model.Constants.IS_SERVER)
            {
                serverTag.Visibility = Visibility.Visible;
            }
            if (Model.Constants.IS_PREVIEW)
            {
                previewTag.Visibility = Visibility.Visible;
            }
            if (showDemo)
            {
                demoOverlay.Visibility = Visibility.Visible;
            }
        }

        private static ImageSource? PickRandomArtwork()
        {
            // Next(n) returns a value from 0 to n - 1, so any of the six paths can be chosen.
            var index = s_random.Next(s_artworkPaths.Length);
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit, and Freeze makes the bitmap
                // immutable so it can be shared across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(s_artworkPaths[index], UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception e)
            {
                // The failure is logged with the path and null is returned, so a bad image does
                // not prevent the splash from opening.
                Log.Error(awe.jlw(20366) + s_artworkPaths[index] + awe.jlw(20095), e);
                return null;
            }
        }

        public void FadeOutAndClose()
        {
            // Repeated calls neither restart the fade nor attach a second Close handler.
            if (m_closing)
            {
                return;
            }
            m_closing = true;
            // Fades from the current opacity to 0 over 350 ms, and the window closes only when the
            // animation completes.
            var animation = new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(350));
            animation.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, animation);
        }
    }
}
