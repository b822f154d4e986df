/*
 * Shows a topmost modal error report built from the caller's message, the exception chain and
 * system version info. It returns Retry or Abort depending on which button closes it, and the full
 * report text can be copied to the clipboard.
 */
using TalmeZa.Model;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalmeZa.View
{
    /// <summary>
    /// Interaction logic for FatalErrorWindow.xaml
    /// </summary>
    public partial class FatalErrorWindow : Window
    {
        /// <summary>
        /// Defaults to Abort, so closing through the title bar counts as abort.
        /// </summary>
        System.Windows.Forms.DialogResult m_result = System.Windows.Forms.DialogResult.Abort;

        public FatalErrorWindow(string moreInfo, Exception e)
        {
            InitializeComponent();
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            Topmost = true;
            
            string tips = formatException(e);

            SystemInfo info = new SystemInfo();
            tips += "Version info:\r";
            tips += info.ToString();
            // moreInfo is prepended with no separator, so any spacing has to come from the caller.
            description.Text = moreInfo + tips;
            abortBtn.Click += abortBtn_Click;
            retryBtn.Click += retryBtn_Click;
            copyToClipboard.Click += copyToClipboard_Click;
        }

        /// <summary>
        /// Walks e and then each InnerException, outermost first. Non-empty messages are collected
        /// into one line, and every stack trace is gathered separately under a "Developer tips"
        /// heading. A null exception yields an empty string.
        /// </summary>
        public static string formatException(Exception e)
        {
            if (e == null)
                return "";

            string tips = "";
            string errmsg = "";            
            do
            {
                string desc = e.Message;
                if (desc.Length > 0)
                {
                    if (!errmsg.EndsWith("."))
                    {
                        errmsg += desc + ".";
                    }

                    errmsg += " ";
                }

                // A stack trace is appended even when that exception's message is empty.
                tips += e.StackTrace + "\r\r";

                e = e.InnerException;
            }
            while (e != null);

            errmsg += "\r\rDeveloper tips:\r" + tips + "\r\r";

            return errmsg;
        }

        /// <summary>
        /// Blocks until a button or the title bar closes the window.
        /// </summary>
        public System.Windows.Forms.DialogResult show()
        {
            ShowDialog();
            return m_result;
        }

        private void copyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Clipboard.SetText(description.Text);
        }

        private void retryBtn_Click(object sender, RoutedEventArgs e)
        {
            m_result = System.Windows.Forms.DialogResult.Retry;
            Close();
        }

        private void abortBtn_Click(object sender, RoutedEventArgs e)
        {
            m_result = System.Windows.Forms.DialogResult.Abort;
            Close();
        }
    }
}
