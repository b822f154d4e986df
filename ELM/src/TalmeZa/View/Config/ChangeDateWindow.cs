/*
 * Shows a modal date picker, centred on screen, owned by the application's main window and preset
 * to a given date. The caller constructs it with the starting date, calls ShowDialog, and reads
 * SelectedDate when the result is true. OK and Cancel set that result and close the window.
 * InitializeComponent loads the XAML and Connect fills the control fields, so those fields can be
 * used only after the constructor's first call.
 */
namespace TalmeZa.View.Config
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Baml2006;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using MahApps.Metro.Controls;
    using System.Windows.Media.Animation;
    using System.Diagnostics.CodeAnalysis;
    using TalmeZa.Model.Licence;

    public class ChangeDateWindow : MetroWindow, IComponentConnector
    {
        internal Label questionBox;
        internal Calendar calendar;
        internal Button okBtn;
        internal Button cancelBtn;
        private bool _contentLoaded;

        // Methods
        public ChangeDateWindow(DateTime date)
        {
            // This must come first, because the calendar and buttons are assigned through Connect
            // while loading and are null before it.
            this.InitializeComponent();

            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            this.Owner = System.Windows.Application.Current.MainWindow;

            calendar.SelectedDate = date;
            calendar.DisplayDate = date;
            calendar.DisplayMode = CalendarMode.Month;
            calendar.SelectionMode = CalendarSelectionMode.SingleDate;
            calendar.SelectedDatesChanged += calendar_SelectedDatesChanged;

            this.okBtn.Click += this.okBtn_Click;
            this.cancelBtn.Click += this.cancelBtn_Click;
        }
        void calendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking the routed selection event handled stops it from bubbling on to ancestor
            // elements that skip handled events.
            e.Handled = true;
        }
        public DateTime SelectedDate 
        {
            get
            {
                // This unwraps the nullable selection, so with no date selected it throws
                // InvalidOperationException.
                return calendar.SelectedDate.Value;
            }
            set
            {
                calendar.SelectedDate = value;
            }
        }
        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns this value to the caller, and true tells it to read SelectedDate.
            this.DialogResult = true;
            this.Close();
        }
        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocator = new Uri("/ELM;component/view/config/changedatewindow.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Each id stands for one named element in the compiled XAML and is stored in the
            // matching field.
            switch (connectionId)
            {
                case 1:
                    this.questionBox = ((Label)(target));
                    return;

                case 2:
                    this.calendar = ((Calendar)(target));
                    return;

                case 3:
                    this.okBtn = ((Button)(target));
                    return;

                case 4:
                    this.cancelBtn = ((Button)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
