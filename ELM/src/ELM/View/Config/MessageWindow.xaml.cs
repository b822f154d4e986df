/*
 * Shows a rolling log of numbered messages, newest first, in a list box capped at MAX_MESSAGES
 * entries. Calls made on the UI thread are written to the list at once, while calls from other
 * threads are posted through the dispatcher into m_queuedMessages, which a 300 ms timer drains
 * while the live toggle is on. Both paths share m_messageIndex, so every entry gets the next
 * number and Clear restarts the count at 1. Escape closes the window, Ctrl+C copies the selected
 * entry, and closing stops the timer and disposes the tool-window helper.
 */
using ELM.Model.Diagnostics;
using ELM.Model.Media;
using ELM.Model;
using MahApps.Metro.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace ELM.View.Config
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : MetroWindow
    {
        // toolwindow
        private ViewConstants.ToolWindowHelper m_toolWindow;
        /// <summary>
        /// Caps both the visible list and the queue of pending messages.
        /// </summary>
        const int MAX_MESSAGES = 100;

        /// <summary>
        /// Number given to the next entry shown; it also advances for queued messages that get
        /// discarded.
        /// </summary>
        private int m_messageIndex = 1;
        /// <summary>
        /// A WinForms timer raises Tick on the thread that created it, here the UI thread, so the
        /// tick handler can touch the queue and the list box directly.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Filled only through dispatcher callbacks and emptied by the timer tick.
        /// </summary>
        private List<string> m_queuedMessages = new List<string>();

        public MessageWindow(IMainView mainView)
        {
            InitializeComponent();

            // toolwindow
            m_toolWindow = new ViewConstants.ToolWindowHelper(mainView, this);

            m_refreshTimer.Interval = 300;
            m_refreshTimer.Tick += m_refreshTimer_Tick;
            m_refreshTimer.Start();
            // Live starts on so queued messages appear without user action.
            liveBtn.IsOn = true;

            this.clearBtn.Click += ClearBtn_Click;
            this.Closing += MessageWindow_Closing;
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // A key already handled by a child control is not reused for close or copy.
            if (e.Handled)
            {
                return;
            }

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
                return;
            }

            if (e.Key == System.Windows.Input.Key.C && e.KeyboardDevice.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                if (listBox.SelectedItem != null)
                {
                    try
                    {
                        // Any clipboard failure is swallowed, so the key press never raises.
                        Clipboard.SetDataObject(listBox.SelectedItem);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void MessageWindow_Closing(object sender, System.ComponentModel.CancelEventArgs a)
        {
            m_toolWindow.Dispose();

            m_refreshTimer.Stop();
        }

        private void m_refreshTimer_Tick(object sender, EventArgs a)
        {
            // While live is off the queue is kept, and addMessage stops adding once it holds
            // MAX_MESSAGES.
            if (! liveBtn.IsOn)
            {
                return;
            }

            // Keeps only the newest MAX_MESSAGES and skips the numbers of the dropped ones, e.g.
            // 130 queued with index 7 discards 30, sets the index to 37 and shows the rest as 37
            // to 136.
            if (m_queuedMessages.Count > MAX_MESSAGES)
            {
                int discard_cnt = m_queuedMessages.Count - MAX_MESSAGES;
                m_messageIndex += discard_cnt;
                m_queuedMessages.RemoveRange(0, discard_cnt);
            }

            foreach (string message in m_queuedMessages)
            {
                logMessage(message);
            }
            m_queuedMessages.Clear();
        }

        public void addMessage(string message)
        {
            // On the UI thread the message is shown immediately, bypassing the queue and the live
            // toggle.
            if (this.Dispatcher.CheckAccess())
            {
                logMessage(message);
                return;
            }

            // Beyond the cap a message from another thread is dropped without using a number.
            if (m_queuedMessages.Count < MAX_MESSAGES)
            {
                // being told from other threads, marshell out
                this.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        m_queuedMessages.Add(message);
                    },
                    null);
            }
        }

        private void logMessage(String message)
        {
            // New entries go in at index 0, so the last item is the oldest one and is removed
            // first.
            if (listBox.Items.Count >= MAX_MESSAGES)
            {
                // too many
                listBox.Items.RemoveAt(listBox.Items.Count - 1);
            }

            // An entry looks like "[5]: text", formatted with invariant culture.
            listBox.Items.Insert(0, String.Format(System.Globalization.CultureInfo.InvariantCulture, "[{0}]: {1}", m_messageIndex, message));
            m_messageIndex++;
        }

        private void ClearBtn_Click(object sender, RoutedEventArgs a)
        {
            m_messageIndex = 1;
            listBox.Items.Clear();
        }
    }
}
