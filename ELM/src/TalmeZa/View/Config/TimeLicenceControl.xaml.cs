/*
 * Shows one time licence as a card with its description and status, its creation, start and end
 * dates, and whether it is in use, plus a button to move its start date. The constructor loads the
 * XAML, subscribes to the licence's InUseChange event and calls update, which rewrites every field
 * from the licence. The same update runs on each in-use change and after a start-date change. The
 * owner must call release before discarding the card so the licence stops holding and notifying
 * it. The start date is picked in a ChangeDateWindow and confirmed through the main view when it
 * is today or earlier.
 */
namespace TalmeZa.View.Config
{
    using TalmeZa.Model.Licence;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Baml2006;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using MahApps.Metro.Controls;
    using System.Windows.Media.Animation;
    using System.Diagnostics.CodeAnalysis;

    public class TimeLicenceControl : UserControl, IComponentConnector
    {
        private IMainView m_view = null;
        private TimeLicence m_licence = null;

        internal Border inUseBorder;
        internal Border notInUseBorder;
        internal Border hoverBorder;
        internal TextBlock descriptionBox;
        internal Label createdAtBox;
        internal Label fromAtBox;
        internal Button changeFromBtn;
        internal Label toAtBox;
        private bool _contentLoaded;

        public TimeLicenceControl(TimeLicence licence, IMainView view)
        {
            this.InitializeComponent();

            this.m_licence = licence;
            this.m_view = view;

            // The licence's event keeps a reference to this control until release removes the
            // handler.
            m_licence.InUseChange += licence_InUseChange;

            this.changeFromBtn.Click += changeFromBtn_Click;

            update();
        }
        public void release()
        {
            m_licence.InUseChange -= licence_InUseChange;
        }
        void update()
        {
            string description = m_licence.Description + " " + m_licence.Status;
            // The universe limit is appended only when MaxLEDs is below Int32.MaxValue.
            if (m_licence.MaxLEDs < Int32.MaxValue)
                description += ". Maximum " + m_licence.MaxUniverses + " universes.";

            this.descriptionBox.Text = description;
            this.descriptionBox.ToolTip = description;

            this.createdAtBox.Content = m_licence.CreatedAt.ToLongDateString();
            this.fromAtBox.Content = m_licence.From.ToLongDateString();
            // A permanent licence shows fixed text instead of its To date.
            if (m_licence.IsPermanent)
                this.toAtBox.Content = "Your computer's death"; 
            else
                this.toAtBox.Content = m_licence.To.ToLongDateString();

            // Hidden rather than Collapsed keeps the button's space in the layout.
            if (m_licence.CanChangeFrom)
                this.changeFromBtn.Visibility = Visibility.Visible;
            else
                this.changeFromBtn.Visibility = Visibility.Hidden;
            
            // Exactly one of the two borders is visible at a time, chosen by IsInUse.
            if (m_licence.IsInUse)
            {
                this.notInUseBorder.Visibility = Visibility.Collapsed;
                this.inUseBorder.Visibility = Visibility.Visible;
            }
            else
            {
                this.inUseBorder.Visibility = Visibility.Collapsed;
                this.notInUseBorder.Visibility = Visibility.Visible;
            }
        }

        void licence_InUseChange(Licence licence)
        {
            update();
        }

        async private void changeFromBtn_Click(object sender, RoutedEventArgs e)
        {
            ChangeDateWindow form = new ChangeDateWindow(m_licence.From);
            // Cancel, or closing the window, gives a false result and leaves the licence
            // unchanged.
            if (!form.ShowDialog().Value)
                return;

            // Only the date part is compared, so the time of day doesn't matter. Today and past
            // dates each need confirmation, while a future date is applied without asking. For
            // example, if today is the 10th and the 9th is chosen, Compare is negative and the
            // past-date prompt is shown.
            if (form.SelectedDate.Date == DateTime.Today)
            {
               if (! await m_view.showConfirmMessage("Activate license",
                    "Use the licence today? You'll not be able to change it back.",
                    "Activate"))
                    return;
            }
            else if (DateTime.Compare(form.SelectedDate.Date, DateTime.Today) < 0)
            {
                if (!await m_view.showConfirmMessage("Activate PAST license",
                     "Use the licence in the PAST? You'll not be able to change it back.",
                     "Activate"))
                    return;
            }

            // The full selected value is stored, then update refreshes the card, including whether
            // the button stays visible.
            m_licence.From = form.SelectedDate;

            update();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);

            // FindResource throws if the HoverOn storyboard is not found in the resources.
            this.BeginStoryboard((Storyboard)this.FindResource("HoverOn"));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            this.BeginStoryboard((Storyboard)this.FindResource("HoverOff"));
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocator = new Uri("/ELM;component/view/config/timelicencecontrol.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.inUseBorder = ((Border)(target));
                    return;

                case 2:
                    this.notInUseBorder = ((Border)(target));
                    return;

                case 3:
                    this.hoverBorder = ((Border)(target));
                    return;

                case 4:
                    this.descriptionBox = ((TextBlock)(target));
                    return;

                case 5:
                    this.createdAtBox = ((Label)(target));
                    return;

                case 6:
                    this.fromAtBox = ((Label)(target));
                    return;

                case 7:
                    this.changeFromBtn = ((Button)(target));
                    return;

                case 8:
                    this.toAtBox = ((Label)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
