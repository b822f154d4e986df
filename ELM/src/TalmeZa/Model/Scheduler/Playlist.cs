/*
 * Plays an ordered list of items one after another and holds the schedule settings that decide
 * when the playlist is active. start() makes the first item current, each current item's Finished
 * event advances to the next item, and evaluate forwards clock ticks to whichever item is current.
 * Most setters return early on an unchanged value and raise a matching change event. DurationMs is
 * cached, and speed, transition, manual duration, item membership and item duration changes all
 * invalidate it. m_items doubles as the lock object for playback and list changes, and save/load
 * round-trip every setting plus the items through XML attributes and an "items" child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Xml;
using TalmeZa.Model.Media;

namespace TalmeZa.Model.Scheduler
{
    /// <summary>
    /// Playlist object
    /// </summary>
    public sealed class Playlist : IDisposable
    {
        public delegate void NameChangedHandler(Playlist playlist);
        public event NameChangedHandler NameChanged;
        private string m_name = "";
        public string Name
        {
            get
            {
                return m_name;
            }
            set
            {
                if (m_name == value)
                    return;
                m_name = value;
                if (NameChanged != null)
                    NameChanged(this);
            }
        }

        public delegate void SpeedChangedHandler(Playlist playlist);
        public event SpeedChangedHandler SpeedChanged;
        /// <summary>
        /// Playback speed divides each item's media duration, so 2.0 halves the computed
        /// DurationMs.
        /// </summary>
        private double m_speed = 1.0;
        public double Speed {
            get
            {
                return m_speed;
            }
            set
            {
                if (m_speed == value)
                    return;
                m_speed = value;
                if (SpeedChanged != null)
                    SpeedChanged(this);
                // Speed feeds into DurationMs, so the cached total is invalidated here as well.
                fireDurationChanged();
            }
        }

        public delegate void StartTimeChangedHandler(Playlist playlist);
        public event StartTimeChangedHandler StartTimeChanged;
        private TimeSpan m_startTime = new TimeSpan(0);
        public TimeSpan StartTime
        {
            get
            {
                return m_startTime;
            }
            set
            {
                if (value == m_startTime)
                    return;
                m_startTime = value;
                if (StartTimeChanged != null)
                    StartTimeChanged(this);
            }
        }

        public delegate void ActiveDaysChangedHandler(Playlist playlist);
        public event ActiveDaysChangedHandler ActiveDaysChanged;
        /// <summary>
        /// One flag per weekday, indexed by (int)DayOfWeek, so index 0 is Sunday; the constructor
        /// sets all seven to true.
        /// </summary>
        private bool[] m_activeDays = new bool[7];
        /// <summary>
        /// Returns the live array, so writes through it change the schedule without raising
        /// ActiveDaysChanged.
        /// </summary>
        public bool[] ActiveDays { get { return m_activeDays; } }
        /// <summary>
        /// Raises ActiveDaysChanged on every call, even when the flag is unchanged; day must be
        /// 0..6 or the array access throws.
        /// </summary>
        public void setDayActive(int day, bool isActive)
        {
            m_activeDays[day] = isActive;
            if (ActiveDaysChanged != null)
                ActiveDaysChanged(this);
        }
        public bool isDayOfWeekActive(int day)
        {
            return m_activeDays[day];
        }

        /// <summary>
        /// Defaults give a full-year window from 1 January to 31 December; the setters below keep
        /// start no later than end within one calendar year.
        /// </summary>
        private int m_startMonth = 1;
        private int m_startDayOfMonth = 1;
        private int m_endMonth = 12;
        private int m_endDayOfMonth = 31;
        public int StartMonth
        {
            get
            {
                return m_startMonth;
            }
            set
            {
                if (m_startMonth == value)
                    return;
                m_startMonth = value;
                // Moving the start month past the end month drags the end month along, e.g. start
                // 9 with end 6 gives end 9.
                if (m_startMonth > m_endMonth)
                {
                    m_endMonth = m_startMonth;
                }
                // With equal months the day order is repaired by moving the end day, e.g. 3/10 to
                // 3/5 becomes 3/10 to 3/10.
                if(m_startMonth==m_endMonth && m_startDayOfMonth > m_endDayOfMonth)
                {
                    m_endDayOfMonth = m_startDayOfMonth;
                }

                if (DateChanged != null)
                    DateChanged(this);
            }
        }
        public int StartDayOfMonth
        {
            get
            {
                return m_startDayOfMonth;
            }
            set
            {
                if (m_startDayOfMonth == value)
                    return;
                m_startDayOfMonth = value;
                // Only matters when both months are equal; across different months any day pair is
                // valid.
                if (m_startMonth == m_endMonth && m_startDayOfMonth > m_endDayOfMonth)
                {
                    m_endDayOfMonth = m_startDayOfMonth;
                }
                if (DateChanged != null)
                    DateChanged(this);
            }
        }
        public int EndMonth
        {
            get
            {
                return m_endMonth;
            }
            set
            {
                if (m_endMonth == value)
                    return;
                m_endMonth = value;
                // Here the end is the value being set, so the start side is the one that yields.
                if (m_startMonth > m_endMonth)
                {
                    m_startMonth = m_endMonth;
                }
                // Mirror of the start setters: the start day is pulled down, e.g. 4/20 with end
                // day set to 15 gives 4/15 to 4/15.
                if (m_startMonth == m_endMonth && m_startDayOfMonth > m_endDayOfMonth)
                {
                    m_startDayOfMonth = m_endDayOfMonth;
                }
                if (DateChanged != null)
                    DateChanged(this);
            }
        }
        public int EndDayOfMonth
        {
            get
            {
                return m_endDayOfMonth;
            }
            set
            {
                if (m_endDayOfMonth == value)
                    return;
                m_endDayOfMonth = value;
                if (m_startMonth == m_endMonth && m_startDayOfMonth > m_endDayOfMonth)
                {
                    m_startDayOfMonth = m_endDayOfMonth;
                }
                if (DateChanged != null)
                    DateChanged(this);
            }
        }
        /// <summary>
        /// Writes the fields directly, bypassing the clamping setters, and raises a single
        /// DateChanged.
        /// </summary>
        public void resetDate()
        {
            m_startMonth = 1;
            m_endMonth = 12;
            m_startDayOfMonth = 1;
            m_endDayOfMonth = 31;
            if (DateChanged != null)
                DateChanged(this); 
        }
        public delegate void DateChangedHandler(Playlist playlist);
        public event DateChangedHandler DateChanged;
        /// <summary>
        /// The window never wraps past New Year, since the setters force start before end; a date
        /// outside it returns false. For a single-day window such as 12/25–12/25, 25 December
        /// returns true whatever its weekday. Otherwise the weekday flag decides.
        /// </summary>
        public bool isDateActive(DateTime now)
        {
            if (now.Month < StartMonth || (now.Month == StartMonth && now.Day < StartDayOfMonth))
                return false;
            if (now.Month > EndMonth || (now.Month == EndMonth && now.Day > EndDayOfMonth))
                return false;
            if (StartMonth == EndMonth && StartDayOfMonth == EndDayOfMonth)
            {
                // any day falls in the same date
                return true;
            }
            // validate also the day of week
            return isDayOfWeekActive((int)now.DayOfWeek);
        }

        private MediaCrossfader.EComplexity m_transitionComplexity = MediaCrossfader.EComplexity.crossfade;
        public MediaCrossfader.EComplexity TransitionComplexity
        {
            get
            {
                return m_transitionComplexity;
            }
            set
            {
                if (m_transitionComplexity == value)
                    return;
                m_transitionComplexity = value;
                if (TransitionComplexityChanged != null)
                    TransitionComplexityChanged(this);
            }
        }

        public delegate void TransitionComplexityChangedHandler(Playlist playlist);
        public event TransitionComplexityChangedHandler TransitionComplexityChanged;

        public delegate void TransitionMsChangedHandler(Playlist playlist);
        public event TransitionMsChangedHandler TransitionMsChanged;
        /// <summary>
        /// Default overlap of 2000 ms between consecutive items; each item's watcher receives it as
        /// BeforeFinishMsTrigger.
        /// </summary>
        private int m_transitionMs = 2000;
        public int TransitionMs
        {
            get
            {
                return m_transitionMs;
            }
            set
            {
                if (m_transitionMs == value)
                    return;
                m_transitionMs = value;
                // Pushes the new value to the watchers of existing items; addItem applies the
                // current value to items added later.
                lock (m_items)
                {
                    foreach (PlaylistItem item in m_items)
                    {
                        item.PlayWatcher.BeforeFinishMsTrigger = value;
                    }
                }
                if (TransitionMsChanged != null)
                    TransitionMsChanged(this);
                // The transition length is subtracted from every item but the last in DurationMs,
                // so the cache must be reset.
                fireDurationChanged();
            }
        }

        public delegate void IntensityLevelChangedHandler(Playlist playlist);
        public event IntensityLevelChangedHandler IntensityLevelChanged;
        private double m_intensityLevel = 1.0;
        public double IntensityLevel
        {
            get
            {
                return m_intensityLevel;
            }
            set
            {
                if (m_intensityLevel == value)
                    return;
                m_intensityLevel = value;
                if (IntensityLevelChanged != null)
                    IntensityLevelChanged(this);
            }
        }

        private Stopwatch m_playWatch = new Stopwatch();
        public delegate void IsPlayingChangedHandler(Playlist playlist);
        public event IsPlayingChangedHandler IsPlayingChanged;
        /// <summary>
        /// Derived from the current item rather than stored; false when nothing is current.
        /// </summary>
        public bool IsPlaying
        {
            get 
            {
                return m_playingItem != null ? m_playingItem.IsPlaying: false;
            }
            set
            {
                if (value == IsPlaying)
                    return;
                if (value)
                {
                    start();
                }
                else
                {
                    stop();
                }
            }
        }

        private PlaylistItem m_playingItem;
        public PlaylistItem PlayingItem
        {
            get
            {
                return m_playingItem;
            }
            set
            {
                //no lock(m_items); !!!
                bool wasPlaying = IsPlaying;
                // stop() detaches the old item, stops it and stops the stopwatch, so the new item
                // starts from a clean state.
                stop();
                // The new item is started here even if the playlist was not playing before.
                setPlayingItem(value, -1);
                // Start() resumes the stopwatch stopped by stop(), so PlayTimeMs keeps
                // accumulating across the switch.
                if (wasPlaying)
                {
                    m_playWatch.Start();
                }
                else
                {                
                    // Restart() zeroes the elapsed time because playback is beginning fresh.
                    m_playWatch.Restart();
                }
                if (IsPlayingChanged != null)
                    IsPlayingChanged(this);
            }
        }

        public void start()
        {
            lock (m_items)
            {
                // Stopping first unhooks the previous item's Finished handler, so only the new
                // current item can advance the list. The lock is reentrant on the same thread, so
                // stop() taking it again does not block.
                stop();
                // An empty list leaves nothing current, so IsPlaying stays false while the
                // stopwatch still restarts.
                if (m_items.Count > 0)
                {
                    setPlayingItem(m_items.First(), -1);
                }
                // Zeroes the stopwatch, so PlayTimeMs counts from this start.
                m_playWatch.Restart();
            }
            if (IsPlayingChanged != null)
                IsPlayingChanged(this);
        }

        public void stop()
        {
            lock (m_items)
            {
                // Clearing m_playingItem before stopping the old item removes its Finished
                // subscription, so stopping it cannot advance the list.
                PlaylistItem playingItem = m_playingItem;
                setPlayingItem(null, -1);
                if(playingItem!=null)
                    playingItem.stop();
                m_playWatch.Stop();
            }
            if (IsPlayingChanged != null)
                IsPlayingChanged(this);
        }

        /// <summary>
        /// Elapsed stopwatch time since the last start(); it pauses across stop() and is reset by
        /// start().
        /// </summary>
        public long PlayTimeMs { get { return m_playWatch.ElapsedMilliseconds; } }

        public void evaluate(long timeMs)
        {
            if (!IsPlaying)
                return;
            lock (m_items)
            {
                // Read under the lock so an advance or removal on another thread cannot swap the
                // item mid-call.
                PlaylistItem item = m_playingItem;
                if (item == null)
                    return;
                item.evaluate(timeMs);
            }
        }

        public delegate void IsLoopingChangedHandler(Playlist playlist);
        public event IsLoopingChangedHandler IsLoopingChanged;
        private bool m_isLooping = true;
        public bool IsLooping {
            get
            {
                // A nonzero manual duration overrides looping, which is why the ManualDurationMs
                // setter also raises IsLoopingChanged.
                if (m_manualDurationMs != 0)
                    return false;
                return m_isLooping;
            }
            set
            {
                if (m_isLooping == value)
                    return;
                m_isLooping = value;
                if (IsLoopingChanged != null)
                    IsLoopingChanged(this);
            }
        }

        public delegate void DurationMsChangedHandler(Playlist playlist);
        public event DurationMsChangedHandler DurationMsChanged;
        /// <summary>
        /// long.MinValue marks the cache as stale; fireDurationChanged sets it back to this value.
        /// </summary>
        private long m_lastComputedDuration = long.MinValue;
        public long DurationMs
        {
            get
            {
                // A nonzero manual duration wins over the computed total.
                if (ManualDurationMs != 0)
                    return ManualDurationMs;
                // Returns the cached total until fireDurationChanged clears it.
                if (m_lastComputedDuration != long.MinValue)
                    return m_lastComputedDuration;
                long duration = 0;
                int i = 0;
                foreach (PlaylistItem item in Items)
                {
                    //"last" transition should be included to hide the black at restart
                    long sub = item.computeDurationMs(i != Items.Count - 1 ? TransitionMs : 0, Speed);
                    // Example: two items of 10000 ms media, PlayCount 1, speed 1, transition 2000
                    // give 8000 for the first and 10000 for the last, 18000 in total. A 0 from any
                    // item makes the whole playlist 0.
                    if (sub == 0) // one is looping
                    {
                        duration = 0;
                        break;
                    }
                    duration += sub;
                    i++;
                }
                // A result of 0 is cached too, so the loop only runs again after an invalidation.
                m_lastComputedDuration = duration;
                return duration;
            }
        }

        public delegate void ManualDurationMsChangedHandler(Playlist playlist, long durationMs);
        public event ManualDurationMsChangedHandler ManualDurationMsChanged;
        /// <summary>
        /// 0 means no manual duration; any other value is used as DurationMs and turns looping off.
        /// </summary>
        private long m_manualDurationMs = 0;
        public long ManualDurationMs { 
            get
            {
                return m_manualDurationMs;
            }
            set
            {
                if (m_manualDurationMs == value)
                    return;
                m_manualDurationMs = value;
                if(ManualDurationMsChanged!=null)
                    ManualDurationMsChanged(this, ManualDurationMs);
                fireDurationChanged();
                // The effective IsLooping depends on this value, so listeners are told it may have
                // changed.
                if (IsLoopingChanged != null)
                    IsLoopingChanged(this);
            }
        }

        private void fireDurationChanged()
        {
            // Resets the cache first, so DurationMsChanged handlers that read DurationMs get a
            // fresh total.
            m_lastComputedDuration = long.MinValue;
            if (DurationMsChanged != null)
                DurationMsChanged(this);
        }

        public delegate void ItemAddedHandler(Playlist playlist, PlaylistItem item, int index);
        public event ItemAddedHandler ItemAdded;
        /// <summary>
        /// Play order is list order; the list is also the monitor used by every method that reads
        /// or changes items or the current item.
        /// </summary>
        private List<PlaylistItem> m_items = new List<PlaylistItem>();
        public List<PlaylistItem> Items
        {
            get
            {
                return m_items;
            }
        }
        public void addItem(PlaylistItem item)
        {
            lock (m_items)
            {
                m_items.Add(item);
                // These subscriptions let a media swap on the current item reach PlayMedia and let
                // item duration edits invalidate the cached total.
                item.MediaChanged += new PlaylistItem.MediaChangedHandler(item_MediaChanged);
                item.DurationMsChanged += new PlaylistItem.DurationMsChangedHandler(item_DurationMsChanged);
                // New items take the playlist's transition length as their finish trigger.
                item.PlayWatcher.BeforeFinishMsTrigger = TransitionMs;
                if(ItemAdded!=null)
                    ItemAdded(this, item, m_items.Count-1);
                fireDurationChanged();
            }
        }

        private void item_DurationMsChanged(PlaylistItem playlist)
        {
            fireDurationChanged();
        }
        
        private void item_MediaChanged(PlaylistItem item, MediaSlot oldMedia)
        {
            // A media swap on the current item is re-announced, so the output switches without
            // restarting the item.
            if (item == m_playingItem && PlayMedia !=null)
            {
                PlayMedia(this, item.Media);
            }
        }

        public delegate void ItemRemovedHandler(Playlist playlist, PlaylistItem item);
        public event ItemRemovedHandler ItemRemoved;
        public void removeItem(PlaylistItem item)
        {
            lock (m_items)
            {
                // Unknown items are ignored, so removing twice is harmless.
                if (!m_items.Contains(item))
                    return;
                // A new delegate for the same target and method compares equal, so this -= does
                // remove the handler added in addItem.
                item.MediaChanged -= new PlaylistItem.MediaChangedHandler(item_MediaChanged);
                item.DurationMsChanged -= new PlaylistItem.DurationMsChangedHandler(item_DurationMsChanged);
                // Removing the current item stops the whole playlist instead of advancing to
                // another item.
                if (item == m_playingItem)
                {
                    stop();
                }
                // The item is disposed before ItemRemoved fires, so handlers receive an already
                // disposed item.
                item.Dispose();
                m_items.Remove(item);
                if(ItemRemoved!=null)
                    ItemRemoved(this, item);
                fireDurationChanged();
            }
        }

        public void moveItemAfter(PlaylistItem source, PlaylistItem target)
        {
            lock (m_items)
            {
                // Removing first makes IndexOf(target) reflect the shortened list. Example: for
                // [A,B,C], moving A after C removes A to give [B,C], IndexOf(C) is 1, and A is
                // inserted at 2 to give [B,C,A].
                m_items.Remove(source);
                // A null target moves source to the front.
                if (target != null)
                    m_items.Insert(m_items.IndexOf(target)+1, source);
                else
                    m_items.Insert(0, source);
            }
        }

        private void m_playingItem_Finished(PlaylistItem item, long timeMs)
        {
            lock (m_items)
            {
                // Example with three items: finishing index 2 while looping gives -1, so index 0
                // plays next. When not looping it gives 1, so index 2 replays. Finishing index 0
                // gives index 1.
                int nextPlayIndex = m_items.IndexOf(item);
                if (nextPlayIndex >= m_items.Count - 1)
                {
                    if (IsLooping)
                    {
                        nextPlayIndex = -1;
                    }
                    else
                    {
                        nextPlayIndex--;
                    }
                }
                int index = nextPlayIndex + 1;
                // Passing the finish time lets the next item start its timing where the previous
                // one ended.
                setPlayingItem(m_items[index], timeMs);
            }
        }

        private void setPlayingItem(PlaylistItem item, long timeMs)
        {
            if (m_playingItem != null)
            {
                // Detaching the old item's Finished ensures only the current item can trigger an
                // advance.
                m_playingItem.Finished -= m_playingItem_Finished;
            }
            m_playingItem = item;
            if (item != null)
            {
                MediaSlot media = item.Media;
                if (media != null && PlayMedia != null)
                {
                    // PlayMedia is raised before start so listeners can switch the output to the
                    // new media first; items without media raise nothing, and their start returns
                    // immediately.
                    PlayMedia(this, media);
                }
                m_playingItem.Finished += m_playingItem_Finished;
                m_playingItem.start(timeMs);
            }
        }

        public delegate void PlayMediaHandler(Playlist playlist, MediaSlot media);
        public event PlayMediaHandler PlayMedia;

        public Playlist()
        {
            // Every weekday starts active, so a new playlist is limited only by its date window.
            for (int i = 0; i < m_activeDays.Length; i++)
            {
                m_activeDays[i] = true;
            }
        }

        public void Dispose()
        {
            stop();
            // Iterates over a copy because removeItem removes from m_items.
            foreach(PlaylistItem item in new List<PlaylistItem>(m_items)){
                removeItem(item);
            }
        }

        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "name", Name);
            XmlHelpers.setAttribute(node, "startTime", StartTime.TotalMilliseconds);
            // Omitted when 0, which load reads back as the default 0.
            if (ManualDurationMs != 0)
                XmlHelpers.setAttribute(node, "manualDurationMs", (double)ManualDurationMs);
            XmlHelpers.setAttribute(node, "startMonth", StartMonth);
            XmlHelpers.setAttribute(node, "startDayOfMonth", StartDayOfMonth);
            XmlHelpers.setAttribute(node, "endMonth", EndMonth);
            XmlHelpers.setAttribute(node, "endDayOfMonth", EndDayOfMonth);
            XmlHelpers.setAttribute(node, "transitionMs", TransitionMs);
            XmlHelpers.setAttribute(node, "transitionComplexity", TransitionComplexity.ToString());
            XmlHelpers.setAttribute(node, "intensityLevel", IntensityLevel);
            XmlHelpers.setAttribute(node, "activeDays", serializeActiveDays());
            XmlHelpers.setAttribute(node, "speed", Speed);
            // Written through the getter, so a playlist with a manual duration stores false.
            XmlHelpers.setAttribute(node, "isLooping", IsLooping);
            XmlNode itemsNode = XmlHelpers.createChild(node, "items");
            foreach (PlaylistItem item in m_items)
            {
                item.save(XmlHelpers.createChild(itemsNode, "item"));
            }
        }

        public void load(XmlNode node, MediaManager manager)
        {
            try
            {
                Name = XmlHelpers.getMandatoryAttributeAsString(node, "name");
                StartTime = TimeSpan.FromMilliseconds(XmlHelpers.getMandatoryAttributeAsDouble(node, "startTime"));
                // Set before the date and loop values; while it is nonzero the IsLooping getter
                // reports false whatever is loaded below.
                ManualDurationMs = (long)XmlHelpers.getOptionalAttributeAsDouble(node, "manualDurationMs", 0);
                // Absent attributes fall back to the current values, and the clamping setters
                // apply in this order: start month, start day, end month, end day.
                StartMonth = XmlHelpers.getOptionalAttributeAsInt(node, "startMonth", StartMonth);
                StartDayOfMonth = XmlHelpers.getOptionalAttributeAsInt(node, "startDayOfMonth", StartDayOfMonth);
                EndMonth = XmlHelpers.getOptionalAttributeAsInt(node, "endMonth", EndMonth);
                EndDayOfMonth = XmlHelpers.getOptionalAttributeAsInt(node, "endDayOfMonth", EndDayOfMonth);
                TransitionMs = XmlHelpers.getMandatoryAttributeAsInt(node, "transitionMs");
                IntensityLevel = XmlHelpers.getMandatoryAttributeAsDouble(node, "intensityLevel");
                Speed = XmlHelpers.getOptionalAttributeAsDouble(node, "speed", Speed);
                IsLooping = XmlHelpers.getOptionalAttributeAsBool(node, "isLooping", IsLooping);
                // Decoded after the scalar settings; a short string leaves the remaining days
                // unchanged.
                deserializeActiveDays(XmlHelpers.getMandatoryAttributeAsString(node, "activeDays"));
                // retro compatibility
                MediaCrossfader.EComplexity complexity = TransitionComplexity;
                // When the attribute is absent, the current complexity's name is parsed back, so
                // older files keep the existing value; matching ignores case.
                Enum.TryParse< MediaCrossfader.EComplexity>(XmlHelpers.getOptionalAttributeAsString(node, "transitionComplexity", m_transitionComplexity.ToString()),true, out complexity);
                TransitionComplexity = complexity;

                // Only "item" children become items; they are appended after any items the
                // playlist already holds.
                foreach (XmlNode itemNode in XmlHelpers.getMandatoryChild(node, "items").ChildNodes)
                {
                    if(itemNode.Name == "item"){
                        PlaylistItem item = new PlaylistItem();
                        item.load(itemNode, manager);
                        addItem(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Name is loaded first, so the message names the playlist whenever that attribute
                // was read.
                throw new Exception("Error loading playlist " + m_name, ex);
            }
        }

        private string serializeActiveDays()
        {
            // One character per day with Sunday first, e.g. weekdays only gives "0111110".
            string str = "";
            for (int i = 0; i < m_activeDays.Length; i++)
            {
                str += m_activeDays[i] ? "1" : "0";
            }
            return str;
        }

        private void deserializeActiveDays(string str)
        {
            // Characters beyond seven are ignored.
            for (int i = 0; i < str.Length && i < m_activeDays.Length; i++)
            {
                // Any character other than '1' counts as inactive.
                m_activeDays[i] = str[i]=='1';
            }
            if (ActiveDaysChanged != null)
                ActiveDaysChanged(this);
        }

    }
}
