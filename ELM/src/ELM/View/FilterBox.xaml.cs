/*
 * Splits the typed text into filter terms and reports them to FilterChanged listeners after a
 * delay. On each edit, extractQuotedFilters first cuts quoted phrases out of the text, and the
 * rest is then split on spaces, so quoted terms always come before plain words. Raising the event
 * goes through one DeferredAction with a 300 ms delay, which calls applyFilters; applyFilters can
 * also be called directly. Ctrl+D and Ctrl+E in the box run Redo and Undo on the active window.
 */
using System;
using System.Windows.Controls;
using SnappyFiltering;
using System.Windows.Input;
using System.Linq;
using System.Collections.Generic;
using System.Windows;

namespace ELM.View
{
    /**
        Text box for a filter.
    */
    public partial class FilterBox: UserControl
    {
        /**
            Event handler: called when the filter is changed.
        */
        public delegate void FilterChangedHandler(FilterBox filterBox, string[] filters);


        /// <summary>
        /// Each edit replaces this array as a whole and never changes it in place, so Filters and
        /// FilterChanged hand out the same array reference.
        /// </summary>
        private string[] m_filters = new string[0];
        private DeferredAction? m_deferredAction = null;


        public FilterBox()
        {
            InitializeComponent();
            filterBox.TextChanged += filterBox_TextChanged;
            filterBox.PreviewKeyDown += filterBox_PreviewKeyDown;
        }

        public string Text
        {
            get => filterBox.Text;
            set => filterBox.Text = value;
        }

        /**
            Returns the list of filters.
            Each filter is one substring.
        */
        public string[] Filters => m_filters;

        /// <summary>
        /// Only the first term is checked, after trimming. A quoted empty phrase such as "" gives
        /// [""] and counts as empty; plain words are never blank because the split drops empty
        /// entries.
        /// </summary>
        public bool IsEmpty => m_filters.Length == 0 || m_filters[0].Trim().Length == 0;


        /**
            Move the keyboard focus into the filter box.
        */
        public void setFocus()
        {
            Keyboard.Focus(filterBox);
            filterBox.Focus();
        }


        /**
            Occurs when the filter has been changed.
        */
        public event FilterChangedHandler? FilterChanged;


        private void filterBox_TextChanged(object sender, TextChangedEventArgs a)
        {
            // Split text into words along spaces.
            string txt = filterBox.Text;
            List<string> filters = new List<string>();

            // Extract quoted filters
            if (txt.Contains('"', StringComparison.Ordinal))
            {
                // For `foo "bar baz" qux` this yields "bar baz" and leaves txt as `foo  qux`,
                // which the split below turns into foo and qux, giving ["bar baz", "foo", "qux"].
                filters.AddRange(extractQuotedFilters(ref txt));
            }

            // Rest of filter string
            filters.AddRange(txt.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries));

            // Get array of filters
            m_filters = filters.ToArray();

            // Apply deferred
            if (m_deferredAction == null)
            {
                m_deferredAction = DeferredAction.Create(
                    delegate() {
                        applyFilters();
                    }
                );
            }
            // The delegate reads m_filters only when it runs, so it sends the terms from the
            // latest edit.
            m_deferredAction.Defer(TimeSpan.FromMilliseconds(300));
        }


        /**
            Find all quoted filter parts in the filter string and remove them from
            the string. Returns a list of quoted filters.
        */
        private List<string> extractQuotedFilters(ref string txt)
        {
            List<string> filters = new List<string>();
            bool found;

            // Each pass removes one quoted pair. The first pass that finds no pair removes the one
            // remaining quote, if any, so the text that comes back holds no quote.
            do
            {
                found = false;

                int pos = txt.IndexOf('"', StringComparison.Ordinal);

                if (pos != -1 && txt.Length > pos+1)
                {
                    int pos2 = txt.IndexOf('"', pos+1);
                    if (pos2 != -1)
                    {
                        // The phrase starts after the last space before the opening quote, so a
                        // word glued to the quote joins it. For `ab"cd" e`, startPos is -1, res is
                        // "abcd" and txt becomes " e". When a space comes right before the quote,
                        // startPos moves onto the quote so the substring starts just after it.
                        int startPos = txt.LastIndexOf(' ', pos);
                        if (startPos == pos - 1)
                        {
                            startPos = pos;
                        }
                        string res = txt.Substring(startPos+1, (pos2-startPos)-1).Replace("\"", "", StringComparison.Ordinal).Trim();

                        filters.Add(res);

                        // A startPos of -1 means the phrase begins at index 0, so Remove takes
                        // pos2+1 characters, up to and including the closing quote.
                        if (startPos == -1)
                        {
                            startPos = 0;
                        }
                        txt = txt.Remove(startPos, pos2-startPos+1);
                        found = true;
                    }
                }

                if (pos != -1 && !found)
                {
                    // Remove single quote
                    txt = txt.Remove(pos, 1);
                }
            } while (found);

            return filters;
        }

        public void applyFilters()
        {
            if (FilterChanged != null) FilterChanged(this, m_filters);
        }

        private void filterBox_PreviewKeyDown(object sender, KeyEventArgs a)
        {
            // Only Ctrl combinations are intercepted; other keys reach the TextBox untouched.
            if ((a.KeyboardDevice.Modifiers & ModifierKeys.Control) > 0)
            {
                // The commands are routed from the active window, not from this box; with no
                // active window, nothing is done.
                Window? p = Application.Current.Windows.OfType<Window>().FirstOrDefault(d => d.IsActive);

                if (p != null)
                {
                    switch (a.Key)
                    {
                        case Key.D:
                            ApplicationCommands.Redo.Execute(null, p);
                            a.Handled = true;
                            break;
                        case Key.E:
                            ApplicationCommands.Undo.Execute(null, p);
                            a.Handled = true;
                            break;
                    }
                }
            }
        }
    }
}
