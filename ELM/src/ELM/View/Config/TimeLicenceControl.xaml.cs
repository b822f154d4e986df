/*
 * A WPF control that shows one time-limited licence and redraws it with update whenever the
 * licence raises InUseChange or its start date is changed here. The constructor subscribes to that
 * event, and release removes the subscription; until then the licence holds a reference to the
 * control. The change button opens a date dialog and, for today or a past date, asks the main view
 * for confirmation before writing the new From date. Entering and leaving with the mouse start two
 * storyboards from the control's resources.
 */
using System;
using System.Windows.Input;
using ELM.Model.Licence;

namespace ELM.View.Config
{
    /// <summary>
    /// A single time-limited licence entry. Shows the licence description,
    /// created/from/to dates and a "Change..." button to shift the licence
    /// start date (only shown when the licence allows changing it).
    /// </summary>
    public partial class TimeLicenceControl
    {
        private IMainView m_view;
        private TimeLicence m_licence;

        public TimeLicenceControl(TimeLicence licence, IMainView view)
        {
            InitializeComponent();
            m_licence = licence;
            m_view = view;

            // This handler keeps the control reachable from the licence until release is called.
            licence.InUseChange += licence_InUseChange;
            changeFromBtn.Click += changeFromBtn_Click;

            // Draws the initial state so the control is correct before any event fires.
            update();
        }

        public void release()
        {
            m_licence.InUseChange -= licence_InUseChange;
        }

        private void update()
        {
            // The status is appended with a space only when it is non-empty, so description "Pro"
            // with status "expired" gives "Pro expired".
            string description = m_licence.Description + ((m_licence.Status != "") ? " " + m_licence.Status : "");
            // Any MaxLEDs below int.MaxValue counts as limited and shows the universe count;
            // int.MaxValue means unlimited.
            if (m_licence.MaxLEDs < int.MaxValue)
            {
                description += " " + m_licence.MaxUniverses.ToString() + " " + Localizer.T("Universes", "Universen");
            }
            else
            {
                description += " " + Localizer.T("Unlimited Universes", "Unbegrenzte Universen");
            }

            descriptionBox.Text = description;
            descriptionBox.ToolTip = description;
            createdAtBox.Content = m_licence.CreatedAt.ToLongDateString();
            fromAtBox.Content = m_licence.From.ToLongDateString();
            // Permanent licences show no end date, so the from/to block and the created label are
            // collapsed.
            if (m_licence.IsPermanent)
            {
                toAtBox.Content = Localizer.T("Never", "Niemals");
                fromToContainer.Visibility = System.Windows.Visibility.Collapsed;
                createdOnLabel.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                toAtBox.Content = m_licence.To.ToLongDateString();
            }
            changeFromBtn.Visibility = m_licence.CanChangeFrom ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Hidden rather than Collapsed keeps both borders' space in the layout, so switching
            // state doesn't shift the content.
            if (m_licence.isActive)
            {
                notInUseBorder.Visibility = System.Windows.Visibility.Hidden;
                inUseBorder.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                inUseBorder.Visibility = System.Windows.Visibility.Hidden;
                notInUseBorder.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// The licence argument is ignored; the control always redraws the licence it was built
        /// with.
        /// </summary>
        private void licence_InUseChange(Model.Licence.Licence licence)
        {
            update();
        }

        private async void changeFromBtn_Click(object sender, System.Windows.RoutedEventArgs a)
        {
            // The dialog starts on the current start date, and DisplayDateStart stops the calendar
            // from showing days before now.
            ChangeDateWindow d = new ChangeDateWindow(m_licence.From);
            d.DisplayDateStart = DateTime.Now;
            if (d.ShowDialog().Value)
            {
                // Choosing today or an earlier date needs confirmation; declining returns before
                // From is written, so the old date is kept. Future dates are applied without
                // asking.
                if (d.SelectedDate.Date == DateTime.Today)
                {
                    if (!await m_view.showConfirmMessage(
                        "Switch licence to inactive",
                        "You changed the date to today. That will deactivate the licence the next time you restart the software. Are you sure you want to change it?",
                        "Yes",
                        "No keep change"))
                        return;
                }
                else if (d.SelectedDate.Date < DateTime.Today)
                {
                    if (!await m_view.showConfirmMessage(
                        "Switch licence to inactive",
                        "You changed the date in the past. You will not be able to use this licence. Are you sure you want to change it?",
                        "Yes",
                        "No keep change"))
                        return;
                }

                // update runs straight after the change because setting From here is not shown to
                // raise InUseChange.
                m_licence.From = d.SelectedDate;
                update();
            }

        }

        /// <summary>
        /// The storyboards are looked up by key each time, and FindResource throws if a key is
        /// missing.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("MouseOverAnim"));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            BeginStoryboard((System.Windows.Media.Animation.Storyboard)FindResource("MouseInverseAnim"));
        }

    }
}
