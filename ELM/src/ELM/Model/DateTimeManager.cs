/*
 * Keeps a clock shifted by AddedMinutes, together with today's sunrise and sunset for the
 * configured coordinates, computed with SolarTimes and moved by their own minute offsets. Once
 * start is called, a WinForms timer calls updateTime every second. updateTime stores the shifted
 * time, recomputes the sun times when the day of year changes, then raises TimeUpdated. Changes to
 * the coordinates, offsets, added minutes or the system time also trigger a recompute. The sunrise
 * and sunset events fire only when the value actually changes. Failures in the sun computation
 * become warnings in Status instead of exceptions.
 */
using Innovative.SolarCalculator;
using Microsoft.Win32;
using System.Xml;
using System.Windows.Forms;


namespace ELM.Model
{

    /// <summary>
    /// Manage date and time, useful to animate day/night cycle
    /// </summary>
    public class DateTimeManager
    {
        /// <summary>
        /// These minutes are added to the computed sunrise and sunset and may be negative.
        /// </summary>
        private int m_minutesOffsetToSunrise = 0;
        private int m_minutesOffsetToSunset = 0;

        public delegate void AddedMinutesChangedHandler(DateTimeManager manager);
        public event AddedMinutesChangedHandler AddedMinutesChanged;

        /// <summary>
        /// -1 is never a DayOfYear (1 to 366), so it forces the next updateTime to call updateDay.
        /// </summary>
        int m_lastDay = -1;
        SolarTimes? m_sunCalculator;
        int m_addedMinutes = 0;
        double m_latitude = 40.7142;
        double m_longitude = -74.0064;
        /// <summary>
        /// The clock source. The internal constructor lets a fixed or simulated clock be injected,
        /// and tick can drive updates without the timer.
        /// </summary>
        readonly Func<DateTime> m_nowProvider;
        DateTime m_lastDateTime;
        /// <summary>
        /// These stay at the construction time until updateDay stores real sun times.
        /// </summary>
        DateTime m_lastSunrise = DateTime.Now;
        DateTime m_lastSunset = DateTime.Now;

        SubsystemStatus m_status = new SubsystemStatus();
        System.Windows.Forms.Timer m_secondTimer = new System.Windows.Forms.Timer();

        public DateTimeManager() : this(() => DateTime.Now)
        {
        }

        internal DateTimeManager(Func<DateTime>? nowProvider)
        {
            // A null provider falls back to the system clock.
            m_nowProvider = nowProvider ?? (() => DateTime.Now);
            m_lastDateTime = computeNow();
            m_secondTimer.Interval = 1000;
            // Must run after the provider is set, because computeNow calls it. It also builds
            // m_sunCalculator, which updateDay dereferences with !.
            updateSunCalculator();
            m_secondTimer.Tick += m_secondTimer_Tick;

            //recompute sun calculator if date or time has changed
            Microsoft.Win32.SystemEvents.TimeChanged += (e, a) =>
            {
                // Clearing the cached zone data makes local time reflect a changed time zone
                // before the sun times are recomputed.
                TimeZoneInfo.ClearCachedData();
                updateSunCalculator();
            };
        }

        public void savePreferences(XmlNode node)
        {
            XmlHelpers.setChildValue(node, "latitude", Latitude);
            XmlHelpers.setChildValue(node, "longitude", Longitude);
            // The offsets are written as doubles and read back as ints in loadPreferences.
            XmlHelpers.setChildValue(node, "minutesOffsetToSunrise", (double)m_minutesOffsetToSunrise);
            XmlHelpers.setChildValue(node, "minutesOffsetToSunset", (double)m_minutesOffsetToSunset);
        }

        public void loadPreferences(XmlNode node)
        {
            try
            {
                // Each default is the current value, so a missing child keeps the current setting.
                // Writing the fields directly skips the setters, so the calculator is rebuilt only
                // once, below.
                m_latitude = XmlHelpers.getOptionalChildAsDouble(node, "latitude", Latitude);
                m_longitude = XmlHelpers.getOptionalChildAsDouble(node, "longitude", Longitude);
                m_minutesOffsetToSunrise = XmlHelpers.getOptionalChildAsInt(node, "minutesOffsetToSunrise", MinutesOffsetToSunrise);
                m_minutesOffsetToSunset = XmlHelpers.getOptionalChildAsInt(node, "minutesOffsetToSunset", MinutesOffsetToSunset);
                updateSunCalculator();
            }
            catch (System.Exception ex)
            {
                // If reading fails, fields read before the failure stay changed and the calculator
                // is not rebuilt.
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Warning, "Preferences : DateTimeManager : ", ex);
            }
        }
        /// <summary>
        /// Latitude of the place
        /// Defaults to New York
        /// </summary>
        public double Latitude
        {
            get => m_latitude;
            set
            {
                m_latitude = value;
                // The calculator is rebuilt because its coordinates are fixed when it is created.
                updateSunCalculator();
            }
        }
        /// <summary>
        /// Longitude of the place
        /// Defaults to New York
        /// </summary>
        public double Longitude
        {
            get => m_longitude;
            set
            {
                m_longitude = value;
                updateSunCalculator();
            }
        }

        /// <summary>
        /// Gets or sets the minutes offset to sunrise.
        /// </summary>
        public int MinutesOffsetToSunrise
        {
            get => m_minutesOffsetToSunrise;
            set
            {
                m_minutesOffsetToSunrise = value;
                // Recomputes right away so the new offset shows without waiting for a day change.
                var now = computeNow();
                updateDay(now);
            }
        }

        /// <summary>
        /// Gets or sets the minutes offset to sunset.
        /// </summary>
        public int MinutesOffsetToSunset
        {
            get => m_minutesOffsetToSunset;
            set
            {
                m_minutesOffsetToSunset = value;
                var now = computeNow();
                updateDay(now);
            }
        }

        /// <summary>
        /// Gets or sets the number of added minutes to the clock
        /// </summary>
        public int AddedMinutes
        {
            get => m_addedMinutes;
            set
            {
                if (m_addedMinutes == value)
                    return;

                m_addedMinutes = value;

                // The added minutes can move the clock into another day, for example 23:30 plus 60
                // minutes, so the day check is forced to recompute.
                m_lastDay = -1; //force day update
                updateTime();
                AddedMinutesChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Last updated date/time including offset minutes
        /// </summary>
        public DateTime DateTime => m_lastDateTime;

        public event EventHandler<TimeSpan> SunriseTimeChanged;

        public TimeSpan SunriseTime => m_lastSunrise.TimeOfDay;

        public event EventHandler<TimeSpan> SunsetTimeChanged;

        public TimeSpan SunsetTime => m_lastSunset.TimeOfDay;


        /// <summary>
        /// Gets a value indicating whether it is day time (between sunrise time and sunset time).
        /// </summary>
        public bool IsDuringDaylight => isHourMinuteBetween(m_lastSunrise.Hour, m_lastSunrise.Minute, m_lastSunset.Hour, m_lastSunset.Minute);

        public void computeTodaySunRiseAndSunSet(out DateTime sunrise, out DateTime sunset)
        {
            // Returns the cached values from the last updateDay and computes nothing new.
            sunrise = m_lastSunrise;
            sunset = m_lastSunset;
        }

        void updateSunCalculator()
        {
            var now = computeNow();
            // A new SolarTimes is created for the current shifted time and coordinates. updateDay
            // then sets its date.
            m_sunCalculator = new(now, m_latitude, m_longitude);
            updateDay(now);
        }

        DateTime computeNow()
        {
            var v = m_nowProvider();
            if (m_addedMinutes != 0)
            {
                v = v.AddMinutes(m_addedMinutes);
            }

            return v;
        }

        /// <summary>
        /// Start ticking your datetimemanager(start internal timer) to get live update as the time progresses.
        /// </summary>
        public void start() => m_secondTimer.Start();


        /// <summary>
        /// Stop the internal timer.
        /// </summary>
        public void stop() => m_secondTimer.Stop();

        public SubsystemStatus Status => m_status;

        /// <summary>
        /// Internal timer handler calls updateTime
        /// </summary>
        private void m_secondTimer_Tick(object? sender, EventArgs e)
        {
            updateTime();
        }

        internal void tick()
        {
            // Runs the same update as a timer tick, for callers that drive the clock themselves.
            updateTime();
        }


        public event EventHandler TimeUpdated;

        /// <summary>
        /// Update time and calls TimeUpdated event
        /// </summary>
        void updateTime()
        {
            var now = computeNow();
            m_lastDateTime = now;

            //once day has changed, we need to recompute the sun calculator
            if (m_lastDay != now.DayOfYear)
                updateDay(now);

            TimeUpdated?.Invoke(this, EventArgs.Empty);
        }
        void updateDay(DateTime now)
        {
            try
            {
                m_sunCalculator!.ForDate = now.Date;
                // With a sunset of 20:15 and an offset of -30, the stored sunset is 19:45.
                var sunSet = m_sunCalculator.Sunset.AddMinutes(m_minutesOffsetToSunset);
                var sunRise = m_sunCalculator.Sunrise.AddMinutes(m_minutesOffsetToSunrise);
                // The day is recorded before the events fire, so a handler that triggers
                // updateTime does not recompute again.
                m_lastDay = now.DayOfYear;
                if (m_lastSunrise != sunRise)
                {
                    m_lastSunrise = sunRise;
                    SunriseTimeChanged?.Invoke(this, SunriseTime);
                }

                if (m_lastSunset != sunSet)
                {
                    m_lastSunset = sunSet;
                    SunsetTimeChanged?.Invoke(this, SunsetTime);
                }

                // A successful computation clears any earlier warning.
                m_status.clearError();
            }
            catch (System.Exception ex) //just in case
            {
                // Resetting the day makes the next updateTime try again.
                m_lastDay = -1;
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Warning, "DateTimeManager : ", ex);
            }

        }

        /// <summary>
        /// Compares the stored DateTime property, not the live clock, against the half-open range
        /// [hour1:minute1, hour2:minute2).
        /// </summary>
        public bool isHourMinuteBetween(int hour1, int minute1, int hour2, int minute2)
        {
            var hour = DateTime.Hour;
            var minute = DateTime.Minute;

            // A same-day range, e.g. 06:30 to 20:15. At 06:10 the hour equals hour1 and 10 >= 30
            // is false. At 12:00 it is true. At 20:20 the hour equals hour2 and 20 < 15 is false.
            if (hour1 < hour2)
            {
                if (hour == hour1)
                {
                    return minute >= minute1;
                }
                else if (hour == hour2)
                {
                    return minute < minute2;
                }
                else
                    return hour >= hour1 && hour <= hour2;
            }
            else if (hour1 == hour2)
            {
                // Both ends fall in the same hour, so only the minutes decide.
                return hour == hour1 && minute >= minute1 && minute < minute2;
            }
            else
            {
                // hour1 > hour2 means the range crosses midnight, e.g. 22:00 to 05:30. At 23:00 it
                // is true through hour >= hour1, at 03:00 through hour < hour2, and at 12:00 it is
                // false.
                if (hour == hour1)
                {
                    return minute >= minute1;
                }
                else if (hour == hour2)
                {
                    return minute < minute2;
                }
                else
                    return hour >= hour1 || hour < hour2;
            }
        }
    }
}
