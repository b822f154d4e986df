using System.Windows;
using System.Windows.Controls;

namespace ELM.View
{
    /// <summary>
    /// Minimize and close buttons for a tool window whose title bar is hidden; the window is the
    /// control's DataContext.
    /// </summary>
    public class ToolWindowButtons : StackPanel
    {
        public ToolWindowButtons()
        {
            Orientation = Orientation.Horizontal;
            var minimizeBtn = new Button { Content = "_", Width = 30, Margin = new Thickness(2) };
            var closeBtn = new Button { Content = "X", Width = 30, Margin = new Thickness(2) };
            minimizeBtn.Click += (s, a) => { if (DataContext is Window w) { w.WindowState = WindowState.Minimized; } };
            closeBtn.Click += (s, a) => { if (DataContext is Window w) { w.Close(); } };
            Children.Add(minimizeBtn);
            Children.Add(closeBtn);
        }
    }
}
