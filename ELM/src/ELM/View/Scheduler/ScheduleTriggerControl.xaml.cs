/*
 * Lets the user edit a schedule trigger's active weekdays and its start and end dates, and writes
 * each change straight into the view model's Model. Seven checkboxes mirror the model's day flags
 * by index. Preset buttons first set the boxes and then commit all seven. The view model's clock
 * runs only while the control is visible and bound.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ELM.ViewModel.Scheduler;
using ELM.View.Config;

namespace ELM.View.Scheduler;

public partial class ScheduleTriggerControl : UserControl
{

    public ScheduleTriggerControl()
    {
        InitializeComponent();

        everydayBtn.Click   += everydayBtn_Click;
        workweekBtn.Click   += workweekBtn_Click;
        weekendBtn.Click    += weekendBtn_Click;
        oneDayBtn.Click     += OneDayBtn_Click;
        allYearBtn.Click    += allYearBtn_Click;
        selectStartDateBtn.Click += SelectStartDateBtn_Click;
        selectEndDateBtn.Click   += SelectEndDateBtn_Click;

        // Index 0 is Sunday and index 6 is Saturday; these indices go unchanged to
        // isDayOfWeekActive and setDayActive.
        m_daysBoxes = new CheckBox[] { sundayBox, mondayBox, tuesdayBox, wenesdayBox, thrusdayBox, fridayBox, saturdayBox };
        foreach (CheckBox cb in m_daysBoxes)
            cb.Click += dayBox_Click;

        DataContextChanged += PlaylistControl_DataContextChanged;
        IsVisibleChanged += ScheduleTriggerControl_IsVisibleChanged;
    }

    private void ScheduleTriggerControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
            ViewModel?.startClock();
        else
            ViewModel?.stopClock();
    }

    /// <summary>
    /// The old view model's clock is stopped first, so a replaced view model stops ticking even
    /// while the control stays visible.
    /// </summary>
    private void PlaylistControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        (e.OldValue as ScheduleTriggerViewModel)?.stopClock();
        if (ViewModel == null)
            return;
            
        if (IsVisible)
            ViewModel.startClock();
            
        // The checkboxes are not data-bound, so they must be reloaded for each new view model.
        refreshDaysFromViewModel();
    }

    private void refreshDaysFromViewModel()
    {
        for (int i = 0; i < m_daysBoxes.Length; ++i)
            m_daysBoxes[i].IsChecked = ViewModel!.Model.isDayOfWeekActive(i);
    }

    private void SelectStartDateBtn_Click(object sender, RoutedEventArgs e)
    {
        // Day 1 is the fallback when StartDay does not exist in that month, for example day 30 in
        // February, where the DateTime constructor throws.
        DateTime date = new DateTime(CurrentYear, ViewModel!.Model.StartMonth, 1);
        try { date = new DateTime(CurrentYear, ViewModel!.Model.StartMonth, ViewModel!.StartDay); } catch { /* use default */ }

        var picker = new ChangeDateWindow(date);
        picker.DisplayDateStart = new DateTime(CurrentYear, 1, 1);
        // Only the month and day are kept, so the picker offers this year and next year.
        picker.DisplayDateEnd = new DateTime(CurrentYear + 1, 12, 31);
        // Cancelling the dialog leaves the model unchanged.
        if (!picker.ShowDialog()!.Value)
            return;
        ViewModel!.Model.setStartDate(picker.SelectedDate.Month, picker.SelectedDate.Day);
    }

    private void SelectEndDateBtn_Click(object sender, RoutedEventArgs e)
    {
        // An end month before the start month means the range wraps past New Year. For example, a
        // start in November and an end in February shows the end in the next year.
        int yearOffset = ViewModel!.Model.EndMonth < ViewModel!.Model.StartMonth ? 1 : 0;
        DateTime date = new DateTime(CurrentYear + yearOffset, ViewModel!.Model.EndMonth, 1);
        try { date = new DateTime(CurrentYear + yearOffset, ViewModel!.Model.EndMonth, ViewModel!.EndDay); } catch { /* use default */ }

        var picker = new ChangeDateWindow(date);
        // The end cannot be picked before the first day of the start month.
        picker.DisplayDateStart = new DateTime(CurrentYear, ViewModel!.Model.StartMonth, 1);
        picker.DisplayDateEnd = new DateTime(CurrentYear + 1, 12, 31);
        if (!picker.ShowDialog()!.Value)
            return;
        ViewModel!.Model.setEndDate(picker.SelectedDate.Month, picker.SelectedDate.Day);
    }

    private void OneDayBtn_Click(object sender, RoutedEventArgs e)
    {
        // Makes the range a single day by moving the end onto the start.
        ViewModel!.Model.setEndDate(ViewModel!.Model.StartMonth, ViewModel!.Model.StartDayOfMonth);
    }

    private void allYearBtn_Click(object sender, RoutedEventArgs e)
    {
        ViewModel!.resetStartEndDate();
    }

    private void weekendBtn_Click(object sender, RoutedEventArgs e)
    {
        // Weekend leaves only Sunday and Saturday checked.
        setAllDays(false);
        sundayBox.IsChecked = true;
        saturdayBox.IsChecked = true;
        commitDays();
    }

    private void workweekBtn_Click(object sender, RoutedEventArgs e)
    {
        // Workweek leaves Monday to Friday checked.
        setAllDays(true);
        sundayBox.IsChecked = false;
        saturdayBox.IsChecked = false;
        commitDays();
    }

    private void everydayBtn_Click(object sender, RoutedEventArgs e)
    {
        setAllDays(true);
        commitDays();
    }

    private void dayBox_Click(object sender, RoutedEventArgs e)
    {
        commitDays();
    }

    private void setAllDays(bool value)
    {
        for (int i = 0; i < m_daysBoxes.Length; ++i)
            m_daysBoxes[i].IsChecked = value;
    }

    private void commitDays()
    {
        // All seven flags are rewritten, not just the box that was clicked. Each box must hold
        // true or false here.
        for (int i = 0; i < m_daysBoxes.Length; ++i)
            ViewModel!.Model.setDayActive(i, m_daysBoxes[i].IsChecked!.Value);
    }

    /// <summary>
    /// Prefers the model's DateTimeManager time when there is one, and falls back to the system
    /// clock.
    /// </summary>
    private int CurrentYear => ViewModel?.Model.DateTimeManager?.DateTime.Year ?? DateTime.Now.Year;

    /// <summary>
    /// This is null unless the DataContext is a ScheduleTriggerViewModel. The click handlers
    /// dereference it without a check.
    /// </summary>
    private ScheduleTriggerViewModel? ViewModel => DataContext as ScheduleTriggerViewModel;

    private CheckBox[] m_daysBoxes = null!;

}
