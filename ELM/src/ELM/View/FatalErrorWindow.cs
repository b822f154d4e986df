/*
 * Shows a topmost window with a caller message, an exception summary and the current system
 * properties. The user can copy this text to the clipboard. show blocks until the window closes
 * and returns Retry or Abort as a Windows Forms DialogResult.
 */
using ELM.Model;
using System.Windows;

namespace ELM.View
{
    public partial class FatalErrorWindow : Window
    {
        /// <summary>
        /// Stays Abort unless Retry is clicked, so closing the window any other way also reports
        /// Abort.
        /// </summary>
        System.Windows.Forms.DialogResult m_result = System.Windows.Forms.DialogResult.Abort;

        public FatalErrorWindow(string moreInfo, System.Exception e)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Topmost = true;

            string s = formatException(e);
            SystemInfo info = new SystemInfo();

            s += "=== Current system properties ===" + "\r\n";
            s += info.ToString();

            // moreInfo is prefixed with no separator between it and the exception text.
            description.Text = moreInfo + s;
            abortBtn.Click += abortBtn_Click;
            retryBtn.Click += retryBtn_Click;
            copyToClipboard.Click += copyToClipboard_Click;
        }

        /// <summary>
        /// Walks from the outer exception through each InnerException. Each non-empty message is
        /// appended with a period and line break, while stack traces are collected separately, each
        /// followed by a dash line. An outer "A" wrapping "B" gives "A.", "B.", the CALLS header,
        /// then both traces. Null returns an empty string.
        /// </summary>
        public static string formatException(System.Exception e)
        {
            if (e == null)
                return "";

            string callstack = "";
            string exceptionInfo = "";

            do
            {
                string s = e.Message;

                if (s.Length > 0)
                {
                    if (!exceptionInfo.EndsWith(".", System.StringComparison.Ordinal))
                        exceptionInfo += s + ".";

                    exceptionInfo += "\r\n";
                }

                callstack += e.StackTrace + " ----- \r\n";
                e = e.InnerException;
            }
            while (e != null);

            exceptionInfo += "\r\n ==== CALLS ==== \r\n" + callstack + " ----- \r\n";

            return exceptionInfo;
        }

        public System.Windows.Forms.DialogResult show()
        {
            ShowDialog();
            return m_result;
        }

        private void copyToClipboard_Click(object sender, RoutedEventArgs a)
        {
            Clipboard.SetDataObject(description.Text);
        }

        private void retryBtn_Click(object sender, RoutedEventArgs a)
        {
            m_result = System.Windows.Forms.DialogResult.Retry;
            Close();
        }

        private void abortBtn_Click(object sender, RoutedEventArgs a)
        {
            m_result = System.Windows.Forms.DialogResult.Abort;
            Close();
        }
    }
}
