/*
 * Models when and for how long a StagesSequence plays: a start time of day anchored to midnight,
 * sunrise or sunset, an end rule (Auto from step durations, a manual Duration, or an anchored
 * EndTime), active weekdays, a month/day range, and looping and blackout flags. save and load
 * write and read these as attributes on one XML node, and load assigns them in an order that lets
 * the property setters settle the end mode and sun subscriptions. Each setter ignores unchanged
 * values and raises its own event; anything that can change the run length also goes through
 * fireDurationChanged, which clears the cached DurationMs. Sunrise and sunset events from the
 * DateTimeManager are subscribed only while the start, or the end in EndTime mode, is anchored to
 * them, and are re-subscribed whenever a mode changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

//--- Class Encapsulating a Scehduler Playlist ---//
namespace ELM.Model.Scheduler
{
    //=================================================================================
    //                                    Main Class
    //=================================================================================
    public sealed class ScheduleTrigger
    {
        //---------------------------------------------------------------------------------
		//--- Events
		//---------------------------------------------------------------------------------
		public event EventHandler<bool> IsEnabledChanged;

		//---------------------------------------------------------------------------------
		//--- Variables
		//---------------------------------------------------------------------------------        
		
		// trigger settings
		private TimeSpan m_startTimeRelative = new TimeSpan(0, 0, 0);
		/// <summary>
		/// Starts disabled; the IsEnabled setter raises IsEnabledChanged only when the value
		/// actually changes.
		/// </summary>
		private bool m_isEnabled = false;
		/// <summary>
		/// In Midnight mode m_startTimeRelative is itself the time of day; in Sunrise or Sunset
		/// mode it is an offset added to that day's sun time.
		/// </summary>
		private EStartTimeRelativeMode m_startTimeRelativeMode = EStartTimeRelativeMode.Midnight;
		/// <summary>
		/// Auto takes the run length from the sequence steps; see DurationMs.
		/// </summary>
		private EEndMode m_endMode = EEndMode.Auto;
        /// <summary>
        /// End offset and its anchor are read by EndTime, EndTimeWindowMs and EndsNextDay only in
        /// EndTime mode, and save writes them only in that mode.
        /// </summary>
        private TimeSpan m_endTimeRelative = TimeSpan.Zero;
		private EStartTimeRelativeMode m_endTimeRelativeMode = EStartTimeRelativeMode.Midnight;
		
		// trigger days and dates
		private bool[] m_activeDays = new bool[7];
		/// <summary>
		/// The default date range, January 1 to December 31, covers the whole year.
		/// </summary>
		private int m_startMonth = 1;
		private int m_startDayOfMonth = 1;
		private int m_endMonth = 12;
		private int m_endDayOfMonth = 31;

		// playlist settings
		private bool m_isLooping = true;

        // caches
        private double m_lastComputedDuration = double.MinValue;

		//=================================================================================
		//                                    PUBLIC
		//=================================================================================
		//---------------------------------------------------------------------------------
		//--- Constructor
		//---------------------------------------------------------------------------------
		public ScheduleTrigger(DateTimeManager dateTimeManager, ELM.Model.Sequences.StagesSequence sequence)
        {
            // Both references are kept for the trigger's lifetime: sun times come from the manager
            // and step durations from the sequence.
            m_dateTimeManager = dateTimeManager;
            m_sequence = sequence;

			// A new trigger is active on all seven days; the array is indexed by DayOfWeek, so
			// index 0 is Sunday.
			for (int i = 0; i < m_activeDays.Length; i++)
			{
				m_activeDays[i] = true;
			}
            // Step edits change the computed Auto duration, so they must clear the cache held in
            // m_lastComputedDuration.
            m_sequence.StepsChanged += M_sequence_StepsChanged;
		}

		//---------------------------------------------------------------------------------
		//--- Properties
		//---------------------------------------------------------------------------------
		public bool IsEnabled
		{
			get
			{
				return m_isEnabled;
			}
			set
			{
				// Skips the event on a repeated assignment, so handlers fire once per real change.
				if (m_isEnabled == value) return;

				m_isEnabled = value;

				IsEnabledChanged?.Invoke(this, m_isEnabled);
			}
		}

        private IReadOnlyList<Model.Sequences.StagesSnapshot> Items => m_sequence.Steps;
       
        public Model.Sequences.StagesSequence Sequence => m_sequence;

        public DateTimeManager DateTimeManager => m_dateTimeManager;

        //---------------------------------------------------------------------------------
        //--- 
        //---------------------------------------------------------------------------------
        public void save(System.Xml.XmlNode node)
        {
            // Attributes are written through resource-named keys; load reads the same keys, so a
            // key changed in one place must change in both.
            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemIsEnabled, this.IsEnabled);

            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemStartTime, this.StartTimeRelative.TotalMilliseconds);
            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemStartMode, this.StartTimeRelativeMode.ToString());
            // Only EndTime mode stores the end fields; Auto and Duration leave them out.
            if (m_endMode == EEndMode.EndTime)
            {
                // The computed window is stored under the duration key, so on load
                // ManualDurationMs becomes non-zero before EndMode is set to EndTime.
                XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleDurationMs, this.EndTimeWindowMs);
                XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemEndMode, m_endMode.ToString());
                XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemEndTime, this.EndTimeRelative.TotalMilliseconds);
                XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemEndTimeMode, this.EndTimeRelativeMode.ToString());
            }
            else if (this.ManualDurationMs != 0)
            {
                XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleDurationMs, this.ManualDurationMs);
            }
            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemStartMonth, this.StartMonth);
            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemStartDayOfMonth, this.StartDayOfMonth);
            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemEndMonth, this.EndMonth);
            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemEndDayOfMonth, this.EndDayOfMonth);
            // Saved as seven '0'/'1' characters, Sunday first.
            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemDayOfWeekMask, serializeActiveDays());
            XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleItemIsLooping, this.IsLooping);
            // Written only when true; load falls back to false when the attribute is absent.
            if (BlackoutOnEnd)
                XmlHelpers.setAttribute(node, Properties.Resources.SerializeScheduleBlackoutOnEnd, this.BlackoutOnEnd);
        }

		//---------------------------------------------------------------------------------
        //--- 
		//---------------------------------------------------------------------------------
		public void load(System.Xml.XmlNode node)
		{
			// Any failure inside is rethrown as a new Exception whose message names the sequence
			// and which keeps the original as its inner exception.
			try
			{
				this.StartTimeRelative = TimeSpan.FromMilliseconds(XmlHelpers.getMandatoryAttributeAsDouble(node, Properties.Resources.SerializeScheduleItemStartTime));
				this.ManualDurationMs = (long)XmlHelpers.getOptionalAttributeAsDouble(node, Properties.Resources.SerializeScheduleDurationMs, 0);
				// These four go through setStartDate and setEndDate, so the same-month clamp
				// applies in read order. For example, loading start 3/10 and end 3/5 first sets
				// the start to 3/10; setting the end day to 5 then pulls the start day down to 5.
				this.StartMonth		= XmlHelpers.getOptionalAttributeAsInt(node, Properties.Resources.SerializeScheduleItemStartMonth, this.StartMonth);
				this.StartDayOfMonth = XmlHelpers.getOptionalAttributeAsInt(node, Properties.Resources.SerializeScheduleItemStartDayOfMonth, this.StartDayOfMonth);
				this.EndMonth = XmlHelpers.getOptionalAttributeAsInt(node, Properties.Resources.SerializeScheduleItemEndMonth, this.EndMonth);
				this.EndDayOfMonth = XmlHelpers.getOptionalAttributeAsInt(node, Properties.Resources.SerializeScheduleItemEndDayOfMonth, this.EndDayOfMonth);
                this.IsLooping = XmlHelpers.getOptionalAttributeAsBool(node, Properties.Resources.SerializeScheduleItemIsLooping, this.IsLooping);
                this.BlackoutOnEnd = XmlHelpers.getOptionalAttributeAsBool(node, Properties.Resources.SerializeScheduleBlackoutOnEnd, false);
				// Read as the mask saved by serializeActiveDays.
				string strDaysOfWeek = XmlHelpers.getMandatoryAttributeAsString(node, Properties.Resources.SerializeScheduleItemDayOfWeekMask);
				deserializeActiveDays(strDaysOfWeek);
				this.StartTimeRelativeMode = XmlHelpers.getOptionalAttributeAsEnum<EStartTimeRelativeMode>(node, Properties.Resources.SerializeScheduleItemStartMode, this.m_startTimeRelativeMode);
				// With no end-mode attribute, a non-zero stored duration means Duration and zero
				// means Auto.
				var parsedEnd = XmlHelpers.getOptionalAttributeAsEnum<EEndMode>(node, Properties.Resources.SerializeScheduleItemEndMode,
				                    this.ManualDurationMs == 0 ? EEndMode.Auto : EEndMode.Duration);
				// End offset and anchor are read only for EndTime; in other modes the previous
				// in-memory values stay.
				if (parsedEnd == EEndMode.EndTime)
				{
					this.EndTimeRelative = TimeSpan.FromMilliseconds(XmlHelpers.getOptionalAttributeAsDouble(node, Properties.Resources.SerializeScheduleItemEndTime, 0));
					// The EndTimeRelativeMode setter re-runs updateSunSubscriptions, but the end
					// anchor counts there only once EndMode is EndTime.
					this.EndTimeRelativeMode = XmlHelpers.getOptionalAttributeAsEnum<EStartTimeRelativeMode>(node, Properties.Resources.SerializeScheduleItemEndTimeMode, EStartTimeRelativeMode.Midnight);
				}
				// Assigned after the end fields so that its setter, if the mode changes, re-runs
				// updateSunSubscriptions and onEndChanged with the final values.
				this.EndMode = parsedEnd;

				// Set last, so IsEnabledChanged handlers see every other loaded setting already in
				// place.
				this.IsEnabled = XmlHelpers.getOptionalAttributeAsBool(node, Properties.Resources.SerializeScheduleItemIsEnabled, false);
			}
			catch (Exception err)
			{
				throw new Exception(Properties.Resources.ExceptionMessageSequenceRefLoad + m_sequence.Name, err);
			}
		}

		//---------------------------------------------------------------------------------
		//--- PRIVATE
        //---------------------------------------------------------------------------------
        //---------------------------------------------------------------------------------
        //--- 
        //---------------------------------------------------------------------------------
        private string serializeActiveDays()
		{
			// Builds one character per day, for example "0111110" for Monday to Friday.
			string toReturn = "";
			for (int i = 0; i < m_activeDays.Length; i++)
			{
				toReturn += (m_activeDays[i] == true) ? "1" : "0";
			}
			return toReturn;
		}

		//---------------------------------------------------------------------------------
		//--- 
		//---------------------------------------------------------------------------------
		private void deserializeActiveDays(string strActiveDays)
		{
			// A shorter string updates only the leading days and extra characters are ignored; any
			// character other than '1' marks the day inactive.
			for (int i = 0; i < strActiveDays.Length && i < m_activeDays.Length; i++)
			{
				m_activeDays[i] = strActiveDays[i] == '1';
			}

			// Raised even when no day changed.
			ActiveDaysChanged?.Invoke(this);
		}

        //-----------------------------------------
        //--- START TIME AND DURATION METHODS
        //-----------------------------------------
        public TimeSpan StartTime => this.resolveTimeOfDay(m_startTimeRelative, m_startTimeRelativeMode);

        /// <summary>
        /// Adds the anchor's sun time to the offset and removes whole days. For example, sunset
        /// 20:30 plus 4 h gives 1.00:30, returned as 00:30. A negative sum has Days of 0 and is
        /// returned unchanged.
        /// </summary>
        private TimeSpan resolveTimeOfDay(TimeSpan relative, EStartTimeRelativeMode mode)
        {
            // A Midnight offset is returned as stored, with no wrapping.
            if (mode == EStartTimeRelativeMode.Midnight) return relative;

            TimeSpan test = this.relativeBase(mode) + relative;
            if (test.Days > 0) test = test.Subtract(TimeSpan.FromDays(test.Days));
            return test;
        }

        /// <summary>
        /// Reads the current sun time from the manager on each call, so results follow its latest
        /// values; Midnight yields zero.
        /// </summary>
        private TimeSpan relativeBase(EStartTimeRelativeMode mode)
        {
            if (mode == EStartTimeRelativeMode.Sunrise) return m_dateTimeManager.SunriseTime;
            if (mode == EStartTimeRelativeMode.Sunset) return m_dateTimeManager.SunsetTime;
            return TimeSpan.Zero;
        }

        public TimeSpan StartTimeRelative
        {
            get
            {
                return m_startTimeRelative;
            }
            set
            {
                // Changing the offset alone does not touch the sun subscriptions, since they
                // depend only on the modes.
                if (value == m_startTimeRelative) return;

                m_startTimeRelative = value;

                StartTimeChanged?.Invoke(this);

            }
        }

        public EStartTimeRelativeMode StartTimeRelativeMode
        {
            get
            {
                return m_startTimeRelativeMode;
            }
            set
            {
                if (m_startTimeRelativeMode == value) return;
                // The mode is stored before updateSunSubscriptions reads it, then listeners are
                // told the start moved.
                m_startTimeRelativeMode = value;
                updateSunSubscriptions();
                StartTimeChanged?.Invoke(this);
            }
        }

        // Keeps subscriptions in sync with whether either the trigger's start or end
        // mode actually references the sun.
        private void updateSunSubscriptions()
        {
            // Removing both handlers first keeps repeated calls from attaching the same handler
            // twice; removing a handler that is not attached does nothing.
            m_dateTimeManager.SunriseTimeChanged -= this.M_dateTimeManager_SunriseTimeChanged;
            m_dateTimeManager.SunsetTimeChanged -= this.M_dateTimeManager_SunsetTimeChanged;
            // The end anchor matters only when the end is an explicit time; Auto and Duration
            // ignore it.
            bool hasEndTime = m_endMode == EEndMode.EndTime;
            if (m_startTimeRelativeMode == EStartTimeRelativeMode.Sunrise
                || (hasEndTime && m_endTimeRelativeMode == EStartTimeRelativeMode.Sunrise))
                m_dateTimeManager.SunriseTimeChanged += this.M_dateTimeManager_SunriseTimeChanged;
            if (m_startTimeRelativeMode == EStartTimeRelativeMode.Sunset
                || (hasEndTime && m_endTimeRelativeMode == EStartTimeRelativeMode.Sunset))
                m_dateTimeManager.SunsetTimeChanged += this.M_dateTimeManager_SunsetTimeChanged;
        }

        /// <summary>
        /// The new time passed in is not used; handlers re-read sun times through relativeBase.
        /// </summary>
        private void M_dateTimeManager_SunsetTimeChanged(object sender, TimeSpan a)
        {
            this.onSunTimeChanged(EStartTimeRelativeMode.Sunset);
        }

        private void M_dateTimeManager_SunriseTimeChanged(object sender, TimeSpan a)
        {
            this.onSunTimeChanged(EStartTimeRelativeMode.Sunrise);
        }

        // Sun events affect end-relative triggers as well as start-relative ones —
        // e.g. "on every sunset until the following sunrise" moves in both directions
        // with the recomputed times.
        private void onSunTimeChanged(EStartTimeRelativeMode mode)
        {
            // Start listeners are notified only when the start is anchored to the sun event that
            // moved.
            if (m_startTimeRelativeMode == mode)
                StartTimeChanged?.Invoke(this);
            // In EndTime mode the window depends on both ends, so a move in either one changes the
            // end time and the duration; the duration cache is cleared through
            // fireDurationChanged.
            if (m_endMode == EEndMode.EndTime
                && (m_startTimeRelativeMode == mode || m_endTimeRelativeMode == mode))
            {
                EndTimeChanged?.Invoke(this);
                fireDurationChanged();
            }
        }

        //---------------------------------------------------------------------------------
        //--- END-TIME MODE (how the trigger decides when a run is over)
        //---------------------------------------------------------------------------------
        public delegate void EndModeChangedHandler(ScheduleTrigger trigger);
        public event EndModeChangedHandler EndModeChanged;

        public EEndMode EndMode
        {
            get { return m_endMode; }
            set
            {
                // Equal assignments return early, so no events fire and subscriptions are left as
                // they are.
                if (m_endMode == value) return;
                m_endMode = value;
                // Returning to Auto clears any manual length. That setter sees m_endMode already
                // Auto and raises its own duration and looping events before onEndChanged raises
                // them again.
                if (m_endMode == EEndMode.Auto) ManualDurationMs = 0;
                // Entering or leaving EndTime changes whether the end anchor needs sun events.
                updateSunSubscriptions();
                onEndChanged();
            }
        }

        // True when the trigger's end — and therefore the run's length — is fixed.
        public bool HasFixedLength => m_endMode == EEndMode.EndTime || m_manualDurationMs > 0;

        // The trigger's end time, expressed on the same relative clock as the start.
        public delegate void EndTimeChangedHandler(ScheduleTrigger trigger);
        public event EndTimeChangedHandler EndTimeChanged;

        public TimeSpan EndTimeRelative
        {
            get { return m_endTimeRelative; }
            set
            {
                if (value == m_endTimeRelative) return;
                m_endTimeRelative = value;
                // Goes through onEndChanged, so EndModeChanged fires even though only the time
                // changed.
                onEndChanged();
            }
        }

        public EStartTimeRelativeMode EndTimeRelativeMode
        {
            get { return m_endTimeRelativeMode; }
            set
            {
                if (m_endTimeRelativeMode == value) return;
                m_endTimeRelativeMode = value;
                // Resubscribes before notifying, so handlers that read EndTime already get sun
                // updates for the new anchor.
                updateSunSubscriptions();
                onEndChanged();
            }
        }

        // The trigger's end time as seen by the scheduler.
        public TimeSpan EndTime => this.resolveTimeOfDay(m_endTimeRelative, m_endTimeRelativeMode);

        // The window between trigger start and trigger end (no difference is a full day).
        public long EndTimeWindowMs => windowMs(StartTime, EndTime);

        /// <summary>
        /// Returns the forward distance from start to end within one day, in the range 1 to
        /// MsPerDay.
        /// </summary>
        private static long windowMs(TimeSpan start, TimeSpan end)
        {
            // C# remainder keeps the sign, hence the add-and-mod. For example, start 22:00 and end
            // 02:00 gives -72,000,000, then 14,400,000, which is 4 h.
            long diff = ((long)(end - start).TotalMilliseconds % MsPerDay + MsPerDay) % MsPerDay;
            // Equal start and end mean a whole day rather than an empty run.
            return diff == 0 ? MsPerDay : diff;
        }

        // True when the run crosses midnight under the current end mode.
        public bool EndsNextDay
        {
            get
            {
                // An end at or before the start falls on the next day; equal times count as a full
                // day ending the next day.
                if (m_endMode == EEndMode.EndTime) return this.EndTime <= StartTime;
                // For example, start 23:00 (82,800,000) plus 1 h (3,600,000) reaches 86,400,000
                // and counts as ending the next day.
                if (m_manualDurationMs > 0) return StartTime.TotalMilliseconds + m_manualDurationMs >= MsPerDay;
                return false;
            }
        }

        // The end time (on the relative clock) that corresponds to a run of durationMs.
        public TimeSpan endTimeRelativeForDurationMs(long durationMs)
        {
            // Finds the absolute end as (start + duration) mod one day, subtracts the end anchor's
            // sun time and normalises to 0 to MsPerDay. For example, start 20:00 plus 10 h gives
            // 06:00; with a sunrise anchor of 05:30 the offset is 00:30.
            return TimeSpan.FromMilliseconds(
                (((((long)StartTime.TotalMilliseconds + durationMs) % MsPerDay
                - (long)this.relativeBase(m_endTimeRelativeMode).TotalMilliseconds) % MsPerDay)
                + MsPerDay) % MsPerDay);
        }

        // The run length produced by a given end time (on the relative clock).
        public long durationMsUntil(TimeSpan endTimeRelative)
        {
            // The inverse of endTimeRelativeForDurationMs: it resolves a candidate offset against
            // the current end anchor without storing it.
            return windowMs(StartTime, this.resolveTimeOfDay(endTimeRelative, m_endTimeRelativeMode));
        }

        // Sets the trigger end from a desired run duration, clamped between 1 s and a full day.
        public void setEndTimeFromDurationMs(long durationMs)
        {
            // A full day gives an end offset that resolves to the start time, which windowMs reads
            // back as 86,400,000.
            durationMs = Math.Clamp(durationMs, 1000, MsPerDay);
            // Assigns through the property, so onEndChanged runs only if the offset actually
            // changes.
            this.EndTimeRelative = this.endTimeRelativeForDurationMs(durationMs);
        }

        /// <summary>
        /// One end change affects mode, time, duration and looping, because IsLooping depends on
        /// HasFixedLength, so all four events are raised.
        /// </summary>
        private void onEndChanged()
        {
            EndModeChanged?.Invoke(this);
            EndTimeChanged?.Invoke(this);
            fireDurationChanged();
            IsLoopingChanged?.Invoke(this);
        }

        //---------------------------------------------------------------------------------
        //--- DAY OF WEEK METHODS
        //---------------------------------------------------------------------------------        

        //-----------------------------------------
        //--- START TIME
        //-----------------------------------------
        public delegate void StartTimeChangedHandler(ScheduleTrigger playlist);
        /// <summary>
        /// Raised by the start setters and by sun-time changes when the start is sun-anchored.
        /// </summary>
        public event StartTimeChangedHandler StartTimeChanged;

        //-----------------------------------------
        //--- DAY OF WEEK
        //-----------------------------------------
        public bool[] ActiveDays => m_activeDays;

        //---------------------------------------------------------------------------------
        //--- 
        //---------------------------------------------------------------------------------
        public void setDayActive(int day, bool isActive)
		{
			// The day index is a DayOfWeek value from 0 to 6; any other index throws from the
			// array access.
			m_activeDays[day] = isActive;
			// Raised on every call, even if the day already had that state.
			ActiveDaysChanged?.Invoke(this);
		}

        //---------------------------------------------------------------------------------
        //--- 
        //---------------------------------------------------------------------------------
        public bool isDayOfWeekActive(int day)
		{
			// Uses the same 0 = Sunday indexing as setDayActive and isDateActive.
			return m_activeDays[day];
		}

		//---------------------------------------------------------------------------------
        //--- 
        //---------------------------------------------------------------------------------
        public delegate void ActiveDaysChangedHandler(ScheduleTrigger playlist);
		/// <summary>
		/// Raised by setDayActive and deserializeActiveDays.
		/// </summary>
		public event ActiveDaysChangedHandler ActiveDaysChanged;

		//-----------------------------------------
		//--- DATE TIME RANGE
		//-----------------------------------------
		
		//---------------------------------------------------------------------------------
		//--- Properties
		//---------------------------------------------------------------------------------
		public int StartMonth
		{
			get
			{
				return m_startMonth;
			}
			set
			{
				// Combines the new month with the current day so the same-month clamp in
				// setStartDate applies.
				setStartDate(value, this.StartDayOfMonth);
			}
		}

		//---------------------------------------------------------------------------------
		//--- Properties
		//---------------------------------------------------------------------------------
		public int StartDayOfMonth
		{
			get
			{
				return m_startDayOfMonth;
			}
			set
			{
				// Combines the current month with the new day and lets setStartDate do the
				// clamping.
				setStartDate(this.StartMonth, value);
			}
		}

		//---------------------------------------------------------------------------------
		//--- 
		//---------------------------------------------------------------------------------
		public void setStartDate(int month, int dayOfMonth)
		{
			// Nothing changes and no event fires when both parts are equal.
			if (month != m_startMonth || dayOfMonth != m_startDayOfMonth)
			{
				m_startMonth = month;
				m_startDayOfMonth = dayOfMonth;
				// In a single-month range the end day is pushed up to the start day. For example,
				// with 5/10–5/20, setting the start to 5/25 makes the end 5/25. A start month
				// after the end month is kept as a range that wraps past December.
				if (m_startMonth == m_endMonth && m_startDayOfMonth > m_endDayOfMonth)
				{
					m_endDayOfMonth = m_startDayOfMonth;
				}
				DateChanged?.Invoke(this);
			}
		}

		//---------------------------------------------------------------------------------
		//--- Properties
		//---------------------------------------------------------------------------------
		public int EndMonth
		{
			get
			{
				return m_endMonth;
			}
			set
			{
				// Combines the new month with the current end day before setEndDate clamps.
				setEndDate(value, this.EndDayOfMonth);
			}
		}

		//---------------------------------------------------------------------------------
		//--- Properties
		//---------------------------------------------------------------------------------
		public int EndDayOfMonth
		{
			get
			{
				return m_endDayOfMonth;
			}
			set
			{
				// Combines the current end month with the new day before setEndDate clamps.
				setEndDate(this.EndMonth, value);
			}
		}

		//---------------------------------------------------------------------------------
		//--- 
		//---------------------------------------------------------------------------------
		public void setEndDate(int month, int dayOfMonth)
		{
			if (month != m_endMonth || dayOfMonth != m_endDayOfMonth)
			{
				m_endMonth = month;
				m_endDayOfMonth = dayOfMonth;
				// Mirror of setStartDate: in a single-month range the start day is pulled down to
				// the end day.
				if (m_startMonth == m_endMonth && m_startDayOfMonth > m_endDayOfMonth)
				{
					m_startDayOfMonth = m_endDayOfMonth;
				}
				DateChanged?.Invoke(this);
			}			
		}

		//---------------------------------------------------------------------------------
		//--- 
		//---------------------------------------------------------------------------------
		public void resetDate()
		{
			// Restores the whole-year range directly, bypassing the setters, and always raises
			// DateChanged.
			m_startMonth = 1;
			m_endMonth = 12;
			m_startDayOfMonth = 1;
			m_endDayOfMonth = 31;
			DateChanged?.Invoke(this);
		}

		//-----------------------------------------
		//--- DATES
		//-----------------------------------------

		//---------------------------------------------------------------------------------
		//--- 
		//---------------------------------------------------------------------------------
		public delegate void DateChangedHandler(ScheduleTrigger playlist);
		/// <summary>
		/// Raised by setStartDate, setEndDate and resetDate.
		/// </summary>
		public event DateChangedHandler DateChanged;

		//---------------------------------------------------------------------------------
		//--- 
		//---------------------------------------------------------------------------------
		public bool isDateActive(DateTime now)
		{
			// check if now falls in the date range
			if (StartMonth <= EndMonth)
			{
				// restrict from start to end month
				if (now.Month < StartMonth || now.Month > EndMonth)
				{
					// Non-wrapping range: a month outside start to end is rejected. Only month and
					// day are compared, so the year never matters.
					return false;
				}				
			}
			else
			{
				// restrict from start month to december and from january to end month
				if (now.Month < StartMonth && now.Month > EndMonth)
				{
					// Wrapping range, for example November to February: month 6 is rejected
					// because 6 < 11 and 6 > 2, while January passes.
					return false;
				}
			}

			// Inside the start month, days before the start day are excluded.
			if (now.Month == StartMonth && now.Day < StartDayOfMonth)
			{
				return false;
			}
			// check (now < end Time)			
			if (now.Month == EndMonth && now.Day > EndDayOfMonth)
			{
				// Inside the end month, days after the end day are excluded.
				return false;
			}

			// A single-day range plays regardless of the weekday mask; any other range also needs
			// the day's weekday to be active.
			return (StartMonth == EndMonth && StartDayOfMonth == EndDayOfMonth) || isDayOfWeekActive((int)now.DayOfWeek);
		}

        //-----------------------------------------
        //--- TRANSITION TIMES
        //-----------------------------------------
        private void updateItemsTransitionTime()
        {
        }


        //---------------------------------------------------------------------------------
        //--- Looping
        //---------------------------------------------------------------------------------
        public delegate void IsLoopingChangedHandler(ScheduleTrigger playlist);

        /// <summary>
        /// Raised by IsLooping, ManualDurationMs and onEndChanged.
        /// </summary>
        public event IsLoopingChangedHandler IsLoopingChanged;

        public bool IsLooping
		{
            // A fixed-length trigger always reports looping, whatever the stored flag; the setter
            // compares and stores only the flag.
            get { return this.HasFixedLength || m_isLooping; }
			set
			{
				if (m_isLooping == value)
				{
					return;
				}
				m_isLooping = value;
                // WillPlayAtInfinitum depends on IsLooping, so duration listeners are told before
                // IsLoopingChanged fires.
                fireDurationChanged();
                if (IsLoopingChanged != null)
				{
					// Raised only after the stored flag changes.
					IsLoopingChanged(this);
				}
			}
		}

        //---------------------------------------------------------------------------------
        //--- Blackout After Finishing
        //---------------------------------------------------------------------------------
        public delegate void BlackoutOnEndChangedHandler(ScheduleTrigger playlist);
        public event BlackoutOnEndChangedHandler BlackoutOnEndChanged;

        public bool BlackoutOnEnd
        {
            // Default false; the saved attribute is written only when this is true.
            get { return m_blackoutOnEnd; }
            set
            {
                if (m_blackoutOnEnd == value) return;
                m_blackoutOnEnd = value;
                // Blackout changes WillPlayAtInfinitum, so duration listeners are notified first.
                this.fireDurationChanged();
                BlackoutOnEndChanged?.Invoke(this);
            }
        }

        //---------------------------------------------------------------------------------
        //--- 
        //---------------------------------------------------------------------------------
        public delegate void DurationMsChangedHandler(ScheduleTrigger playlist);
		/// <summary>
		/// Raised through fireDurationChanged, which also clears the cached duration.
		/// </summary>
		public event DurationMsChangedHandler DurationMsChanged;

		public long DurationMs
		{
			get
			{
                // An empty sequence yields 0 in every end mode, before the mode is checked.
                if (m_sequence.Steps.Count == 0)
				{
					return 0;
				}
				
				// The window is recomputed on each read and never cached, since it follows sun
				// times.
				if (m_endMode == EEndMode.EndTime)
                    return EndTimeWindowMs;

                // A stored manual length wins over the step total; this branch is reached only
                // outside EndTime mode.
                if (ManualDurationMs != 0)
                {
                    return ManualDurationMs;
                }

                // cached for all items
                if (m_lastComputedDuration != double.MinValue)
                {
                    // The cached Auto total is reused until fireDurationChanged resets it.
                    return (long)m_lastComputedDuration;
                }
                
				
				// Sums step durations for Auto mode. For example, steps 5000 and 3000 give 8000.
				long totalDurationMs = 0;
                int durationChangedFiredCount = 0;
                foreach (var step in m_sequence.Steps)
				{
					long itemDurationMs = step.DurationMs;

					// if item duration is zero this mean item will play 
					// forever so total duration is not counted.
					if (itemDurationMs == 0)
					{
						// A zero-length step plays indefinitely, so the whole total is reported as
						// 0. For example, steps 5000, 0 and 3000 give 0, and that 0 is cached like
						// any other total.
						totalDurationMs = 0;
						break;
					}

					totalDurationMs += itemDurationMs;
					++durationChangedFiredCount;
				}

				// cache
				m_lastComputedDuration = totalDurationMs;
				// compute time transitions
				updateItemsTransitionTime();

				// The same value now sits in m_lastComputedDuration for later reads.
				return totalDurationMs;
			}
		}

		//---------------------------------------------------------------------------------
		//--- 
		//---------------------------------------------------------------------------------
		public bool WillPlayAtInfinitum
		{
			get
			{
                // With no steps there is nothing to play, so the trigger is not endless.
                if (m_sequence.Steps.Count == 0)
				{
					return false;
				}
				
				// A zero duration can come only from the Auto step sum, because EndTimeWindowMs is
				// never 0; it marks an endless step.
				if (this.DurationMs == 0)
				{
					return true;
				}

                // Otherwise the run is endless only if it has no fixed length, loops, and does not
                // black out at the end.
                return !this.HasFixedLength && IsLooping && !m_blackoutOnEnd;
			}
		}

        //---------------------------------------------------------------------------------
        //--- Manual Duration
        //---------------------------------------------------------------------------------
        public delegate void ManualDurationMsChangedHandler(ScheduleTrigger playlist, long durationMs);
        /// <summary>
        /// Handlers receive the new value together with the trigger.
        /// </summary>
        public event ManualDurationMsChangedHandler ManualDurationMsChanged;

        public long ManualDurationMs
        {
            get { return m_manualDurationMs; }
            set
            {
                if (m_manualDurationMs == value) return;
                // Stored before the mode check, so the events below see the new value.
                m_manualDurationMs = value;

                // Engaging manual duration switches the trigger to a fixed end;
                // clearing it while the end is Duration falls back to Auto.
                EEndMode previousEndMode = m_endMode;
                // For example, setting 60000 while in Auto switches to Duration, and setting 0
                // while in Duration returns to Auto; EndTime mode is left unchanged either way.
                if (value > 0 && m_endMode == EEndMode.Auto)
                    m_endMode = EEndMode.Duration;
                else if (value == 0 && m_endMode == EEndMode.Duration)
                    m_endMode = EEndMode.Auto;

                // Fires ManualDurationMsChanged, then EndModeChanged when the mode moved, then the
                // duration and looping events, since both depend on HasFixedLength.
                ManualDurationMsChanged?.Invoke(this, ManualDurationMs);
                if (previousEndMode != m_endMode) EndModeChanged?.Invoke(this);

                this.fireDurationChanged();

                IsLoopingChanged?.Invoke(this);
            }
        }

        //-----------------------------------------
        //--- EVENTS
        //-----------------------------------------
        //---------------------------------------------------------------------------------
        //--- 
        //---------------------------------------------------------------------------------
        private void fireDurationChanged()
        {
            // double.MinValue marks "not computed"; the next DurationMs read in Auto mode sums the
            // steps again.
            m_lastComputedDuration = double.MinValue;
            DurationMsChanged?.Invoke(this);
        }

        //---------------------------------------------------------------------------------
        //--- Handlers
        //--------------    -------------------------------------------------------------
        private void M_sequence_StepsChanged(object sender, Model.Sequences.StagesSequence.StepsChangedInfo a)
        {
            // Any step change may alter the Auto total, so the cache is cleared and duration
            // listeners are notified.
            this.fireDurationChanged();
        }

        //---------------------------------------------------------------------------------
        //--- Enums
        //---------------------------------------------------------------------------------
        public enum EEndMode : int
        {
            /// <summary>
            /// Length comes from the sum of the sequence's step durations.
            /// </summary>
            Auto = 0,
            /// <summary>
            /// Length comes from ManualDurationMs.
            /// </summary>
            Duration = 1,
            /// <summary>
            /// Length is the window from StartTime to EndTime.
            /// </summary>
            EndTime = 2
        }

        public enum EStartTimeRelativeMode : int
        {
            /// <summary>
            /// Offsets are plain times of day.
            /// </summary>
            Midnight = 0,
            /// <summary>
            /// Offsets are added to the manager's SunriseTime.
            /// </summary>
            Sunrise = 1,
            /// <summary>
            /// Offsets are added to the manager's SunsetTime.
            /// </summary>
            Sunset = 2
        }

        /// <summary>
        /// 86,400,000 ms; all window and offset arithmetic wraps modulo this value.
        /// </summary>
        private const long MsPerDay = 24 * 60 * 60 * 1000;

        /// <summary>
        /// Feeds WillPlayAtInfinitum and is saved only when set.
        /// </summary>
        private bool m_blackoutOnEnd = false;
        /// <summary>
        /// Positive means a fixed length; it stays non-zero after load in EndTime mode, where
        /// DurationMs ignores it.
        /// </summary>
        private long m_manualDurationMs = 0;
        /// <summary>
        /// Set once in the constructor; DurationMs reads its steps and load's error message uses
        /// its name.
        /// </summary>
        private Model.Sequences.StagesSequence m_sequence;
        /// <summary>
        /// Provides the sunrise and sunset times and their change events used by relativeBase and
        /// updateSunSubscriptions.
        /// </summary>
        private DateTimeManager m_dateTimeManager;
    }
}
