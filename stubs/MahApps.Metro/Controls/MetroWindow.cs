// Stands in for MahApps.Metro.Controls.MetroWindow: a plain WPF Window with the title-bar switches and right-hand window commands.
using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A WPF window whose title bar can be hidden and which shows its right window commands above
    /// the content. The native caption keeps its own buttons; the Show*Button flags are kept for callers.
    /// </summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty ShowTitleBarProperty = DependencyProperty.Register(
            nameof(ShowTitleBar), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, onChromeChanged));

        public static readonly DependencyProperty UseNoneWindowStyleProperty = DependencyProperty.Register(
            nameof(UseNoneWindowStyle), typeof(bool), typeof(MetroWindow), new PropertyMetadata(false, onChromeChanged));

        public static readonly DependencyProperty ShowMinButtonProperty = DependencyProperty.Register(
            nameof(ShowMinButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowMaxRestoreButtonProperty = DependencyProperty.Register(
            nameof(ShowMaxRestoreButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty ShowCloseButtonProperty = DependencyProperty.Register(
            nameof(ShowCloseButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty RightWindowCommandsProperty = DependencyProperty.Register(
            nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow), new PropertyMetadata(null));

        /// <summary>The window style to go back to once the title bar is shown again.</summary>
        private WindowStyle m_styleWithTitleBar = WindowStyle.SingleBorderWindow;
        private bool m_titleBarHidden;

        static MetroWindow()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MetroWindow), new FrameworkPropertyMetadata(typeof(MetroWindow)));
        }

        public bool ShowTitleBar
        {
            get { return (bool)GetValue(ShowTitleBarProperty); }
            set { SetValue(ShowTitleBarProperty, value); }
        }

        public bool UseNoneWindowStyle
        {
            get { return (bool)GetValue(UseNoneWindowStyleProperty); }
            set { SetValue(UseNoneWindowStyleProperty, value); }
        }

        public bool ShowMinButton
        {
            get { return (bool)GetValue(ShowMinButtonProperty); }
            set { SetValue(ShowMinButtonProperty, value); }
        }

        public bool ShowMaxRestoreButton
        {
            get { return (bool)GetValue(ShowMaxRestoreButtonProperty); }
            set { SetValue(ShowMaxRestoreButtonProperty, value); }
        }

        public bool ShowCloseButton
        {
            get { return (bool)GetValue(ShowCloseButtonProperty); }
            set { SetValue(ShowCloseButtonProperty, value); }
        }

        public WindowCommands RightWindowCommands
        {
            get { return (WindowCommands)GetValue(RightWindowCommandsProperty); }
            set { SetValue(RightWindowCommandsProperty, value); }
        }

        /// <summary>
        /// Without a title bar (or with no window style) the window has no border chrome; showing it
        /// again restores the style the window had before.
        /// </summary>
        private static void onChromeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var w = (MetroWindow)d;
            bool hide = w.UseNoneWindowStyle || !w.ShowTitleBar;
            if (hide && !w.m_titleBarHidden)
            {
                w.m_styleWithTitleBar = w.WindowStyle;
                w.m_titleBarHidden = true;
                w.WindowStyle = WindowStyle.None;
            }
            else if (!hide && w.m_titleBarHidden)
            {
                w.m_titleBarHidden = false;
                w.WindowStyle = w.m_styleWithTitleBar;
            }
        }
    }
}
