// Stands in for MahApps.Metro.Controls.MetroWindow: a plain WPF Window with the title-bar switches and right-hand window commands.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A WPF window whose title bar can be hidden and which shows its right window commands above
    /// the content. The Show*Button flags take the buttons off the native caption.
    /// </summary>
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty ShowTitleBarProperty = DependencyProperty.Register(
            nameof(ShowTitleBar), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, onChromeChanged));

        public static readonly DependencyProperty UseNoneWindowStyleProperty = DependencyProperty.Register(
            nameof(UseNoneWindowStyle), typeof(bool), typeof(MetroWindow), new PropertyMetadata(false, onChromeChanged));

        public static readonly DependencyProperty ShowMinButtonProperty = DependencyProperty.Register(
            nameof(ShowMinButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, onCaptionButtonsChanged));

        public static readonly DependencyProperty ShowMaxRestoreButtonProperty = DependencyProperty.Register(
            nameof(ShowMaxRestoreButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, onCaptionButtonsChanged));

        public static readonly DependencyProperty ShowCloseButtonProperty = DependencyProperty.Register(
            nameof(ShowCloseButton), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true, onCaptionButtonsChanged));

        public static readonly DependencyProperty RightWindowCommandsProperty = DependencyProperty.Register(
            nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow), new PropertyMetadata(null));

        private const int GWL_STYLE = -16;
        private const long WS_SYSMENU = 0x80000;
        private const long WS_MINIMIZEBOX = 0x20000;
        private const long WS_MAXIMIZEBOX = 0x10000;

        /// <summary>The window style to go back to once the title bar is shown again.</summary>
        private WindowStyle m_styleWithTitleBar = WindowStyle.SingleBorderWindow;
        private bool m_titleBarHidden;
        /// <summary>Caption style bits this window took off and may put back.</summary>
        private long m_removedStyleBits;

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

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            applyCaptionButtons();
        }

        private static void onCaptionButtonsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((MetroWindow)d).applyCaptionButtons();
        }

        /// <summary>
        /// Takes off the caption buttons switched off, and puts back only those it took off, so the
        /// buttons a ResizeMode leaves out stay out. The close button goes with the system menu, as
        /// the native caption has no other switch for it.
        /// </summary>
        private void applyCaptionButtons()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                return;
            }
            long style = GetWindowLongPtr(handle, GWL_STYLE).ToInt64();
            style = switchBit(style, WS_MINIMIZEBOX, ShowMinButton);
            style = switchBit(style, WS_MAXIMIZEBOX, ShowMaxRestoreButton);
            style = switchBit(style, WS_SYSMENU, ShowCloseButton);
            SetWindowLongPtr(handle, GWL_STYLE, new IntPtr(style));
        }

        private long switchBit(long style, long bit, bool show)
        {
            if (!show && (style & bit) != 0)
            {
                m_removedStyleBits |= bit;
                return style & ~bit;
            }
            if (show && (m_removedStyleBits & bit) != 0)
            {
                m_removedStyleBits &= ~bit;
                return style | bit;
            }
            return style;
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    }
}
