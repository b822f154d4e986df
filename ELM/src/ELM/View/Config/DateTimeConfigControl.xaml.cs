/*
 * Edits the location and scheduler settings and shows sunrise, sunset and the model's current date
 * and time. init wires the toggles, button and preset list, ties a one-second label refresh to
 * visibility, and ends with setModel. setModel fills the boxes from the models and only then
 * attaches their change handlers. User edits go straight into DateTimeManager and SequenceManager,
 * while model events are sent through UiDispatch before they touch controls. The added days, hours
 * and minutes and the date picker together set the model's AddedMinutes.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace ELM.View.Config
{
    public partial class DateTimeConfigControl : UserControl
    {
        public DateTimeConfigControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True only while DatePicker_SelectedDateChanged writes addDaysBox. This lets
        /// addDaysBox_ValueChanged keep the picked date instead of clearing it.
        /// </summary>
        private bool m_isDatePickerSelection;
        private IMainView m_view;
        private ELM.Model.DateTimeManager m_dateTimeManager;
        private ELM.Model.Sequences.SequenceManager m_sequenceManager;
        /// <summary>
        /// Its ticks only refresh the date and time labels. The timer runs while the control is
        /// visible.
        /// </summary>
        private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Sets up the timer and the toggle, button and preset handlers, then hands the models to
        /// setModel, which loads them into the controls.
        /// </summary>
        public void init(IMainView view, ELM.Model.DateTimeManager dateTimeManager, ELM.Model.Sequences.SequenceManager sequenceManager)
        {
            m_view = view;

            m_refreshTimer.Interval = 1000;
            m_refreshTimer.Tick += m_refreshTimer_Tick;

            activeBox.Toggled += ActiveBox_Click;
            stopDuringDayLight.Toggled += StopDuringDayLight_Click;

            restartSchedulerBtn.Click += RestartSchedulerBtn_Click;

            populatePositionPresets();
            positionPresetBox.SelectionChanged += positionPresetBox_SelectionChanged;


            this.IsVisibleChanged += DateTimeConfigControl_IsVisibleChanged;
            setModel(dateTimeManager, sequenceManager);
        }

        /// <summary>
        /// The boxes are filled before their ValueChanged handlers are attached, so loading the
        /// stored values neither writes them back to the model nor recomputes sunrise and sunset.
        /// </summary>
        private void setModel(ELM.Model.DateTimeManager manager, ELM.Model.Sequences.SequenceManager sequenceManager)
        {
            m_dateTimeManager = manager;
            m_sequenceManager = sequenceManager;
            latitudeBox.Value = (decimal)manager.Latitude;
            longitudeBox.Value = (decimal)manager.Longitude;
            sunriseOffsetBox.Value = (decimal)manager.MinutesOffsetToSunrise;
            sunsetOffsetBox.Value = (decimal)manager.MinutesOffsetToSunset;
            // The preset SelectionChanged handler is already attached by init. A matching preset
            // therefore writes its coordinates into the boxes, but their ValueChanged handlers are
            // not attached yet, so the model is not written.
            selectCorrespondingPreset();
            activeBox.IsOn = sequenceManager.IsSchedulerActive;
            stopDuringDayLight.IsOn = sequenceManager.StopSchedulerDuringDaylight;
            sequenceManager.IsSchedulerActiveChanged += Console_IsSchedulerActiveChanged;
            sequenceManager.StopSchedulerDuringDaylightChanged += SequenceManager_StopSchedulerDuringDaylightChanged;
            m_dateTimeManager.SunsetTimeChanged += M_dateTimeManager_SunsetTimeChanged;
            m_dateTimeManager.SunriseTimeChanged += M_dateTimeManager_SunriseTimeChanged;
            latitudeBox.ValueChanged += latitudeBox_ValueChanged;
            longitudeBox.ValueChanged += longitudeBox_ValueChanged;
            sunriseOffsetBox.ValueChanged += sunriseOffsetBox_ValueChanged;
            sunsetOffsetBox.ValueChanged += sunsetOffsetBox_ValueChanged;

            addDaysBox.ValueChanged += addDaysBox_ValueChanged;
            datePicker.SelectedDateChanged += DatePicker_SelectedDateChanged;
            // Hours and minutes share the days handler because all three feed one AddedMinutes
            // total.
            addHoursBox.ValueChanged += addDaysBox_ValueChanged;
            addMinutesBox.ValueChanged += addDaysBox_ValueChanged;
            resetAddedTimeBtn.Click += resetAddedTimeBtn_Click;
        }

        private void M_dateTimeManager_SunriseTimeChanged(object sender, TimeSpan e)
        {
            // The event is forwarded through UiDispatch before the labels are touched, since the
            // model raises it outside the control's own handlers.
            ELM.Model.Threading.UiDispatch.CheckBeginInvokeOnUI(() => updateSunRiseAndSunSet());
        }

        private void M_dateTimeManager_SunsetTimeChanged(object sender, TimeSpan e)
        {
            ELM.Model.Threading.UiDispatch.CheckBeginInvokeOnUI(() => updateSunRiseAndSunSet());
        }

        private void Console_IsSchedulerActiveChanged(object sender, bool e)
        {
            ELM.Model.Threading.UiDispatch.CheckBeginInvokeOnUI(() => activeBox.IsOn = e);
        }

        private void SequenceManager_StopSchedulerDuringDaylightChanged(object sender, bool e)
        {
            ELM.Model.Threading.UiDispatch.CheckBeginInvokeOnUI(() => stopDuringDayLight.IsOn = e);
        }

        /// <summary>
        /// Keeps the preset list in step with typed coordinates. A changed selection runs
        /// positionPresetBox_SelectionChanged, which copies the preset's coordinates back into the
        /// boxes.
        /// </summary>
        private void selectCorrespondingPreset()
        {
            positionPresetBox.SelectedItem = ELM.Model.GeoPositionPresets.FindByCoordinates(m_dateTimeManager.Latitude, m_dateTimeManager.Longitude);
        }

        private void sunsetOffsetBox_ValueChanged(NumericEntryControl control)
        {
            m_dateTimeManager.MinutesOffsetToSunset = (int)control.Value;
        }

        private void sunriseOffsetBox_ValueChanged(NumericEntryControl control)
        {
            m_dateTimeManager.MinutesOffsetToSunrise = (int)control.Value;
        }

        private void resetAddedTimeBtn_Click(object sender, RoutedEventArgs a)
        {
            addMinutesBox.Value = 0;
            addHoursBox.Value = 0;
            addDaysBox.Value = 0;
            // Each box reset that changes a value goes through addDaysBox_ValueChanged and
            // recomputes AddedMinutes. Clearing the picker is ignored by its own handler, because
            // the date is then null.
            datePicker.SelectedDate = null;
        }


        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!datePicker.SelectedDate.HasValue)
            {
                return;
            }

            // Both sides are dates, so the delta is whole days. For example, picking the day after
            // tomorrow gives 2, so addDaysBox becomes 2 while hours and minutes are kept.
            var delta = datePicker.SelectedDate - DateTime.Now.Date;
            var days = (int)delta.Value.TotalDays;
            // The flag brackets the assignment so that the resulting addDaysBox_ValueChanged does
            // not clear the date just picked.
            m_isDatePickerSelection = true;
            addDaysBox.Value = days;
            m_isDatePickerSelection = false;
        }

        private void addDaysBox_ValueChanged(NumericEntryControl control)
        {
            // Days, hours and minutes are summed into minutes. For example, 1 day, 2 hours and 30
            // minutes gives 1440 + 120 + 30 = 1590.
            m_dateTimeManager.AddedMinutes = (int)(addDaysBox.Value * 1440 + addHoursBox.Value * 60 + addMinutesBox.Value);
            updateSunRiseAndSunSet();
            updateNowBox();

            // A manual edit of any of the three boxes clears the picker, because the total shift
            // no longer corresponds to the picked date alone.
            if (!m_isDatePickerSelection)
            {
                datePicker.SelectedDate = null;
            }
        }

        private void DateTimeConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Refreshes at once when shown, because the timer's first tick comes only after a
            // second.
            if (this.IsVisible)
            {
                m_refreshTimer.Start();
                updateSunRiseAndSunSet();
                updateNowBox();
            }
            else
            {
                m_refreshTimer.Stop();
            }
        }

        private void m_refreshTimer_Tick(object sender, EventArgs e)
        {
            updateNowBox();
        }

        private void longitudeBox_ValueChanged(NumericEntryControl control)
        {
            m_dateTimeManager.Longitude = (double)longitudeBox.Value;
            updateSunRiseAndSunSet();
            selectCorrespondingPreset();
        }

        private void latitudeBox_ValueChanged(NumericEntryControl control)
        {
            m_dateTimeManager.Latitude = (double)latitudeBox.Value;
            updateSunRiseAndSunSet();
            selectCorrespondingPreset();
        }

        private void StopDuringDayLight_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the active toggle, changing this setting marks the main view as modified.
            m_sequenceManager.StopSchedulerDuringDaylight = stopDuringDayLight.IsOn;
            m_view.HasBeenModified = true;
        }

        private void ActiveBox_Click(object sender, RoutedEventArgs e)
        {
            m_sequenceManager.IsSchedulerActive = activeBox.IsOn;
        }

        private void RestartSchedulerBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting false then true cycles the scheduler through the IsSchedulerActive setter,
            // even when it was already active.
            m_sequenceManager.IsSchedulerActive = false;
            m_sequenceManager.IsSchedulerActive = true;
        }

        private void updateSunRiseAndSunSet()
        {
            // Any exception from the computation is swallowed, and the labels keep their previous
            // text.
            try
            {
                m_dateTimeManager.computeTodaySunRiseAndSunSet(out DateTime sunRise, out DateTime sunSet);

                sunriseBox.Content = sunRise.ToShortTimeString();
                sunsetBox.Content = sunSet.ToShortTimeString();
            }
            catch
            {
            }
        }

        private void updateNowBox()
        {
            // Shows the model's DateTime, which can differ from the system clock, rather than
            // DateTime.Now.
            var now = m_dateTimeManager.DateTime;
            dateBox.Content = now.ToLongDateString();
            timeBox.Content = now.ToLongTimeString();
        }

        private void positionPresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a preset leaves the coordinates unchanged. A preset writes
            // both boxes, and their ValueChanged handlers then update the model and the sunrise
            // and sunset labels.
            if (positionPresetBox.SelectedItem is ELM.Model.GeoPositionPreset preset)
            {
                latitudeBox.Value = (decimal)preset.Latitude;
                longitudeBox.Value = (decimal)preset.Longitude;
            }
        }

        private void populatePositionPresets()
        {
            positionPresetBox.ItemsSource = ELM.Model.GeoPositionPresets.All;
        }
    }
}
