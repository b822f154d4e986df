/*
 * A text box control that splits its text on spaces into filter terms and passes them to
 * FilterChanged subscribers. Each text change updates Filters at once but hands the notification
 * to a DeferredAction with a 300 ms delay. Ctrl+Z and Ctrl+Y are sent to the main window's undo
 * and redo commands instead of the text box's own.
 */
using SnappyFiltering;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalmeZa.View
{
    /// <summary>
    /// Interaction logic for FilterBox.xaml
    /// </summary>
    public partial class FilterBox : UserControl
    {
        public FilterBox()
        {
            InitializeComponent();

            filterBox.TextChanged += filterBox_TextChanged;
            filterBox.PreviewKeyDown += filterBox_PreviewKeyDown;
        }

        public delegate void FilterChangedHandler(FilterBox filterBox, string[] filters);
        public event FilterChangedHandler FilterChanged;

        public string Text
        {
            get
            {
                return filterBox.Text;
            }

            set
            {
                filterBox.Text = value;
            }
        }

        /// <summary>
        /// Split on single spaces, so repeated spaces give empty entries: "a  b" becomes ["a", "",
        /// "b"].
        /// </summary>
        string[] m_filters = new string[] { };
        public string[] Filters
        {
            get
            {
                return m_filters;
            }
        }

        /// <summary>
        /// Only the first term is examined. Empty text splits into one empty string, which counts
        /// as empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return m_filters.Length == 0 || m_filters[0].Trim().Length == 0;
            }
        }

        public void setFocus()
        {
            System.Windows.Input.Keyboard.Focus(filterBox);
            filterBox.Focus();
        }

        /// <summary>
        /// Created lazily on the first text change and reused for every later change.
        /// </summary>
        DeferredAction m_deferredAction;

        void filterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            m_filters = filterBox.Text.Split(new char[] { ' ' });

            if (m_deferredAction == null)
            {
                m_deferredAction = DeferredAction.Create(() =>
                {
                    applyFilters();
                });
            }

            // Each change defers the applyFilters call by 300 ms through the shared
            // DeferredAction.
            m_deferredAction.Defer(TimeSpan.FromMilliseconds(300));
        }

        /// <summary>
        /// Public so callers can push the current terms immediately; it does nothing when there are
        /// no subscribers.
        /// </summary>
        public void applyFilters()
        {
            if (FilterChanged != null)
                FilterChanged(this, m_filters);
        }

        /// <summary>
        /// Handled in the preview phase so it runs before the text box reacts. Marking the event
        /// handled stops the text box's built-in undo and redo.
        /// </summary>
        void filterBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.KeyboardDevice.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.Z:
                        ApplicationCommands.Undo.Execute(null, Application.Current.MainWindow);
                        e.Handled = true;
                        break;
                    case Key.Y:
                        ApplicationCommands.Redo.Execute(null, Application.Current.MainWindow);
                        e.Handled = true;
                        break;
                }
            }
        }
    }
}
