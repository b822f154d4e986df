/*
 * Modal date picker around a single-date Calendar in month mode, centred on the main window. The
 * constructor takes the initial date, and callers may bound the visible range with
 * DisplayDateStart and DisplayDateEnd. They read SelectedDate after ShowDialog returns true from
 * OK; Cancel returns false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ELM.View.Config {
    public partial class ChangeDateWindow : MahApps.Metro.Controls.MetroWindow {
        public ChangeDateWindow(DateTime date) {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = Application.Current.MainWindow;

            calendar.SelectedDate = date;
            calendar.DisplayDate = date;
            calendar.DisplayMode = CalendarMode.Month;
            calendar.SelectionMode = CalendarSelectionMode.SingleDate;
            calendar.SelectedDatesChanged += calendar_SelectedDatesChanged;
            okBtn.Click += okBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
        }

        public DateTime? DisplayDateStart {
            get { return calendar.DisplayDateStart; }
            set { calendar.DisplayDateStart = value; }
        }

        public DateTime? DisplayDateEnd {
            get { return calendar.DisplayDateEnd; }
            set { calendar.DisplayDateEnd = value; }
        }

        /// <summary>
        /// The Calendar keeps the mouse captured after a date is clicked. Releasing it lets the
        /// next click reach OK or Cancel at once.
        /// </summary>
        private void calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs a) {
            Mouse.Capture(null);
        }

        /// <summary>
        /// Reads .Value, so it throws if the calendar has no selected date.
        /// </summary>
        public DateTime SelectedDate {
            get { return calendar.SelectedDate.Value; }
            set { calendar.SelectedDate = value; }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs a) {
            DialogResult = false;
            Close();
        }

        private void okBtn_Click(object sender, RoutedEventArgs a) {
            DialogResult = true;
            Close();
        }
    }
}
