/*
 * Edits a DateTimeManager's position, sunrise and sunset offsets, and a time shift made of days,
 * hours and minutes. Each change is written to the manager at once, and the computed sunrise,
 * sunset and current date and time are shown again. A list of city presets fills the latitude and
 * longitude boxes, and the preset matching the current position is selected whenever either
 * coordinate changes; a date picker is another way to set the day shift. init must be called once
 * before use: it wires the timer, presets and visibility handling, then hands over to setModel,
 * which loads the values and attaches the edit handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalmeZa.Model;

namespace TalmeZa.View.Config {
  public partial class DateTimeConfigControl : UserControl {

    /// <summary>
    /// Named coordinate pair listed in the preset box; ToString supplies the name the combo box
    /// shows.
    /// </summary>
    private class PositionPreset {
      public string name;
      public double lat;
      public double lon;
      public PositionPreset(string name, double lat, double lon) {
        this.name = name; this.lat = lat; this.lon = lon;
      }
      public override string ToString() {
        return name;
      }
    }
    /// <summary>
    /// True only while DatePicker_SelectedDateChanged writes addDaysBox, telling
    /// addDaysBox_ValueChanged not to clear the picker selection that caused the change.
    /// </summary>
    private bool m_isDatePickerSelection;
    /// <summary>
    /// Runs only while the control is visible, ticking every 1000 ms to refresh the current date
    /// and time labels.
    /// </summary>
    private System.Windows.Forms.Timer m_refreshTimer = new System.Windows.Forms.Timer();
    private List<PositionPreset> m_presets = new List<PositionPreset>();
    private IMainView m_view;
    private DateTimeManager m_manager;

    public DateTimeConfigControl() {
      InitializeComponent();
    }

    public void init(IMainView view, DateTimeManager manager) {
      m_view = view;
      m_refreshTimer.Interval = 1000;
      m_refreshTimer.Tick += m_refreshTimer_Tick;

      populatePositionPresets();
      positionPresetBox.SelectionChanged += positionPresetBox_SelectionChanged;

      IsVisibleChanged += DateTimeConfigControl_IsVisibleChanged;
      setModel(manager);
    }

    private void setModel(DateTimeManager manager) {
      m_manager = manager;

      latitudeBox.Value = (decimal)manager.Latitude;
      longitudeBox.Value = (decimal)manager.Longitude;
      sunriseOffsetBox.Value = manager.MinutesOffsetToSunrise;
      sunsetOffsetBox.Value = manager.MinutesOffsetToSunset;

      selectCorrespondingPreset();

      // Handlers are attached only after the boxes are filled, so the assignments above reach none
      // of this class's handlers and do not write back to the manager.
      latitudeBox.ValueChanged += latitudeBox_ValueChanged;
      longitudeBox.ValueChanged += longitudeBox_ValueChanged;
      sunriseOffsetBox.ValueChanged += sunriseOffsetBox_ValueChanged;
      sunsetOffsetBox.ValueChanged += sunsetOffsetBox_ValueChanged;
      addDaysBox.ValueChanged += addDaysBox_ValueChanged;
      datePicker.SelectedDateChanged += DatePicker_SelectedDateChanged;
      // Hours and minutes share the days handler, which reads all three boxes at once to rebuild
      // the total shift.
      addHoursBox.ValueChanged += addDaysBox_ValueChanged;
      addMinutesBox.ValueChanged += addDaysBox_ValueChanged;
      resetAddedTimeBtn.Click += resetAddedTimeBtn_Click;
    }



    private void selectCorrespondingPreset() {
      // Uses exact double comparison; when no preset matches, SelectedItem becomes null and the
      // box shows no selection.
      positionPresetBox.SelectedItem = m_presets.FirstOrDefault(p => p.lat == m_manager.Latitude && p.lon == m_manager.Longitude);
    }

    private void sunsetOffsetBox_ValueChanged(NumericEntryControl control) {
      m_manager.MinutesOffsetToSunset = (int)control.Value;
      updateSunRiseAndSunSet();
    }

    private void sunriseOffsetBox_ValueChanged(NumericEntryControl control) {
      m_manager.MinutesOffsetToSunrise = (int)control.Value;
      updateSunRiseAndSunSet();
    }

    private void resetAddedTimeBtn_Click(object sender, RoutedEventArgs e) {
      addMinutesBox.Value = 0;
      addHoursBox.Value = 0;
      addDaysBox.Value = 0;
      // Clearing the picker raises SelectedDateChanged, which returns at once on null.
      datePicker.SelectedDate = null;
    }

    private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e) {
      if (datePicker.SelectedDate == null) return;
      // The selected date is at midnight and is compared with today's midnight, so the difference
      // is whole days. Picking the day after tomorrow gives 2, and a past date gives a negative
      // count.
      var daysTillSelected = (int)((DateTime)datePicker.SelectedDate - DateTime.Now.Date).TotalDays;
      m_isDatePickerSelection = true;
      addDaysBox.Value = daysTillSelected;
      m_isDatePickerSelection = false;
    }

    private void addDaysBox_ValueChanged(NumericEntryControl control) {
      // Total shift in minutes: 2 days, 3 hours and 15 minutes give 2*1440 + 3*60 + 15 = 3075.
      m_manager.AddedMinutes = (int)(addDaysBox.Value * 24 * 60 + addHoursBox.Value * 60 + addMinutesBox.Value);
      updateSunRiseAndSunSet();
      updateNowBox();
      // A manual edit of any shift box no longer matches a picked date, so the picker is cleared;
      // a change that came from the picker keeps it.
      if (!m_isDatePickerSelection) datePicker.SelectedDate = null;
    }

    private void DateTimeConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      if (IsVisible) {
        // The labels are also refreshed right away on showing, because the timer's first tick
        // comes a second later.
        m_refreshTimer.Start();
        updateSunRiseAndSunSet();
        updateNowBox();
      } else
        m_refreshTimer.Stop();
    }

    private void m_refreshTimer_Tick(object sender, EventArgs e) {
      updateNowBox();
    }

    private void longitudeBox_ValueChanged(NumericEntryControl control) {
      m_manager.Longitude = (double)longitudeBox.Value;
      updateSunRiseAndSunSet();
      selectCorrespondingPreset();
    }

    private void latitudeBox_ValueChanged(NumericEntryControl control) {
      m_manager.Latitude = (double)latitudeBox.Value;
      updateSunRiseAndSunSet();
      selectCorrespondingPreset();
    }

    private void updateSunRiseAndSunSet() {
      // Any exception from the computation or formatting leaves the sunrise and sunset labels
      // showing their previous text.
      try {
        DateTime sunrise, sunset;
        m_manager.computeTodaySunRiseAndSunSet(out sunrise, out sunset);
        sunriseBox.Content = ViewConstants.formatTimeHoursMinutesSeconds(sunrise.TimeOfDay.TotalMilliseconds);
        sunsetBox.Content = ViewConstants.formatTimeHoursMinutesSeconds(sunset.TimeOfDay.TotalMilliseconds);
      } catch {
      }
    }

    private void updateNowBox() {
      dateBox.Content = m_manager.DateTime.ToLongDateString();
      timeBox.Content = ViewConstants.formatTimeHoursMinutesSeconds(m_manager.DateTime.TimeOfDay.TotalMilliseconds);
    }

    private void positionPresetBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      var preset = positionPresetBox.SelectedItem as PositionPreset;
      if (preset != null) {
        // preset is held in a local, so the longitude still comes from it even if the latitude
        // change clears the selection in between.
        latitudeBox.Value = (decimal)preset.lat;
        longitudeBox.Value = (decimal)preset.lon;
      }
    }

    private void populatePositionPresets() {
      var presets = new List<PositionPreset>();
      presets.Add(new PositionPreset("Berlin", 52.5233, 13.4127));
      presets.Add(new PositionPreset("Canberra", -35.2828, 149.1314));
      presets.Add(new PositionPreset("Frankfurt", 50.1167, 8.6833));
      presets.Add(new PositionPreset("Houston", 29.7631, -95.3631));
      presets.Add(new PositionPreset("London", 51.5171, -0.1062));
      presets.Add(new PositionPreset("Los Angeles", 34.0522, -118.2428));
      presets.Add(new PositionPreset("Montreal", 45.5081, -73.5550));
      presets.Add(new PositionPreset("New York", 40.7142, -74.0064));
      presets.Add(new PositionPreset("Paris", 48.8742, 2.3470));
      presets.Add(new PositionPreset("San Francisco", 37.7750, -122.4183));
      presets.Add(new PositionPreset("Sao Paulo", -23.5000, -46.6167));
      presets.Add(new PositionPreset("Shangai", 31.2000, 121.5000));
      presets.Add(new PositionPreset("Stockholm", 59.3300, 18.0700));
      presets.Add(new PositionPreset("Tokyo", 35.6833, 139.7667));
      presets.Add(new PositionPreset("Vancouver", 49.2505, -123.1119));
      // Kept for lookups by selectCorrespondingPreset.
      m_presets = presets;
      foreach (var preset in presets) positionPresetBox.Items.Add(preset);

    }

  }
}
