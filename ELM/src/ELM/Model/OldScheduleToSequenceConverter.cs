/*
 * Reads legacy playlist elements from an XML node and turns each one into a scheduled sequence of
 * stage snapshots. load walks the children of a required child element, builds a Playlist from
 * each matching child and lazily yields the result of convert. convert copies the playlist's day
 * mask, date window, relative start time, looping flag and manual duration onto the sequence's
 * schedule trigger, and turns each item into one snapshot step. A snapshot takes its colour from
 * the item and its opacity, speed and transition from the playlist, and its duration comes from
 * play count, maximum play time and the media's own length. Playlist keeps its start and end dates
 * ordered as they are set.
 */
using ELM.Model.Media;
using ELM.Model.Scheduler;
using ELM.Model.Sequences;
using static global::awe;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Xml;

namespace ELM.Model;

/*
 * This converter handles "playlists" from older ELM versions, and converts them to the new format.
 * The two concepts are similar, so the conversion is straightforward.
 */
internal class OldScheduleToSequenceConverter
{
    /// <summary>
    /// Runs as an iterator, so nothing is parsed until the caller enumerates, and parse errors
    /// surface during enumeration. Ids count from 0 in document order over matching children only,
    /// since non-matching children don't advance id. After the sequence with id 254 is yielded, id
    /// reaches 255 and the loop stops, so any further playlists are ignored.
    /// </summary>
    public static IEnumerable<StagesSequence> load(XmlNode node, Stage stage, MediaManager manager)
    {
        const int maxSequences = 255;
        int id = 0;

        foreach (XmlNode child in XmlHelpers.getMandatoryChild(node, jlw(112363)).ChildNodes)
        {
            if (child.Name == jlw(112337))
            {
                Playlist playlist = new Playlist();
                playlist.load(child);
                yield return convert(id, playlist, stage, manager);

                ++id;
                if (id >= maxSequences)
                {
                    break;
                }
            }
        }
    }

    public OldScheduleToSequenceConverter()
    {
    }

    private static StagesSequence convert(int id, Playlist playlist, Stage stage, MediaManager manager)
    {
        StagesSequence sequence = new StagesSequence(id, manager);
        sequence.Name = playlist.Name;

        // The trigger is enabled for every converted playlist, whatever the legacy data held.
        ScheduleTrigger trigger = sequence.ScheduleTrigger;
        trigger.IsEnabled = true;
        int i = 0;

        // The seven-entry day mask is passed by position, so index 0 in the legacy data becomes
        // day 0 on the trigger.
        foreach (bool day in playlist.ActiveDays)
        {
            trigger.setDayActive(i, day);
            ++i;
        }

        // Start and end dates were already kept ordered by Playlist's setters before they are
        // copied field by field here.
        trigger.StartDayOfMonth = playlist.StartDayOfMonth;
        trigger.StartMonth = playlist.StartMonth;
        trigger.EndDayOfMonth = playlist.EndDayOfMonth;
        trigger.EndMonth = playlist.EndMonth;

        trigger.StartTimeRelative = playlist.StartTimeRelative;
        trigger.StartTimeRelativeMode = convertRelativeMode(playlist.StartTimeRelativeMode);

        trigger.IsLooping = playlist.IsLooping;
        trigger.ManualDurationMs = playlist.ManualDurationMs;

        foreach (PlaylistItem item in playlist.Items)
        {
            sequence.addStep(convert(playlist, item, stage, manager));
        }

        return sequence;
    }

    /// <summary>
    /// Maps members by name, and any value outside the three known members falls back to Midnight.
    /// </summary>
    private static ScheduleTrigger.EStartTimeRelativeMode convertRelativeMode(Playlist.EStartTimeRelativeMode mode)
    {
        switch (mode)
        {
            case Playlist.EStartTimeRelativeMode.Midnight:
                return ScheduleTrigger.EStartTimeRelativeMode.Midnight;

            case Playlist.EStartTimeRelativeMode.Sunrise:
                return ScheduleTrigger.EStartTimeRelativeMode.Sunrise;

            case Playlist.EStartTimeRelativeMode.Sunset:
                return ScheduleTrigger.EStartTimeRelativeMode.Sunset;
        }

        return ScheduleTrigger.EStartTimeRelativeMode.Midnight;
    }

    private static StagesSnapshot convert(Playlist playlist, PlaylistItem item, Stage stage, MediaManager manager)
    {
        var snapshot = new StagesSnapshot(manager, stage, item.MediaId);
        snapshot.ColorFilterOverride = item.ColorFilter;

        snapshot.OpacityOverride = playlist.IntensityLevel;
        snapshot.SpeedOverride = playlist.Speed;

        snapshot.TransitionTimeMsOverride = playlist.TransitionMs;

        // A media id of -1 skips the slot lookup, so media is null and the duration comes only
        // from the item's own maximum or the default below.
        MediaSlot? media = item.MediaId == -1 ? null : manager.getSlot(item.MediaId);

        int MaxPlayTimeMs = item.MaxPlayTimeMs;

        // Media length is consulted only when the item has a play count or no maximum time, so a
        // zero play count with a positive maximum keeps that maximum unchanged.
        if (item.PlayCount != 0 || MaxPlayTimeMs == 0)
        {
            var DurationOfOriginalMediaMs = media?.Source?.DurationMs;
            // With a 4000 ms clip and PlayCount 3, a maximum of 10000 gives min(10000, 12000) =
            // 10000, and a maximum of 0 gives 12000. PlayCount 0 with maximum 0 counts as one play
            // and gives 4000.
            if ((DurationOfOriginalMediaMs ?? 0) > 0)
            {
                if (MaxPlayTimeMs > 0)
                {
                    MaxPlayTimeMs = Math.Min(MaxPlayTimeMs, Math.Max(1, item.PlayCount) * DurationOfOriginalMediaMs ?? 0);
                }
                else
                {
                    MaxPlayTimeMs = Math.Max(1, item.PlayCount) * DurationOfOriginalMediaMs ?? 0;
                }
            }
        }

        snapshot.DurationMs = MaxPlayTimeMs;

        // A zero result, from an item with no maximum and media of unknown or zero length, becomes
        // ten seconds.
        if (snapshot.DurationMs == 0)
        {
            snapshot.DurationMs = 10000;
        }

        return snapshot;
    }

    private class Playlist
    {
        public void load(XmlNode node)
        {
            // Any failure while reading is rethrown wrapped, with the playlist name appended to
            // the message.
            try
            {
                Name = XmlHelpers.getMandatoryAttributeAsString(node, jlw(102124));
                StartTimeRelative = TimeSpan.FromMilliseconds(XmlHelpers.getMandatoryAttributeAsDouble(node, jlw(102121)));
                ManualDurationMs = (long)XmlHelpers.getOptionalAttributeAsDouble(node, jlw(102131), 0);
                // These setters route through setStartDate and setEndDate, so reading order
                // matters. With defaults 1/1 to 12/31 and input start 5/10, end 3/5: setting end
                // month 3 pulls start month to 3, then end day 5 pulls start day from 10 to 5,
                // giving 3/5 to 3/5.
                StartMonth = XmlHelpers.getOptionalAttributeAsInt(node, jlw(102092), StartMonth);
                StartDayOfMonth = XmlHelpers.getOptionalAttributeAsInt(node, jlw(102103), StartDayOfMonth);
                EndMonth = XmlHelpers.getOptionalAttributeAsInt(node, jlw(102055), EndMonth);
                EndDayOfMonth = XmlHelpers.getOptionalAttributeAsInt(node, jlw(102056), EndDayOfMonth);


                TransitionMs = XmlHelpers.getMandatoryAttributeAsInt(node, jlw(102025));
                IntensityLevel = XmlHelpers.getMandatoryAttributeAsDouble(node, jlw(101749));
                // Speed has no initializer, so a missing speed attribute leaves it at 0.
                Speed = XmlHelpers.getOptionalAttributeAsDouble(node, jlw(101686), Speed);


                IsLooping = XmlHelpers.getOptionalAttributeAsBool(node, jlw(101876), IsLooping);

                deserializeActiveDays(XmlHelpers.getMandatoryAttributeAsString(node, jlw(101841)));

                StartTimeRelativeMode = XmlHelpers.getOptionalAttributeAsEnum(node, jlw(101793), StartTimeRelativeMode);

                foreach (XmlNode child in XmlHelpers.getMandatoryChild(node, jlw(100955)).ChildNodes)
                {
                    if (child.Name == jlw(100897))
                    {
                        PlaylistItem item = new PlaylistItem();
                        item.load(child);
                        addItem(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Name holds whatever was read before the failure; if it was never set it is null
                // and concatenates as an empty string.
                throw new Exception(jlw(100531) + Name, ex);
            }
        }

        /// <summary>
        /// Position i sets day i true only for the character '1' and false for any other character.
        /// Characters past the seventh are ignored, and days beyond the end of a shorter string
        /// keep their previous value, false by default.
        /// </summary>
        private void deserializeActiveDays(string val)
        {
            for (int i = 0; i < val.Length && i < m_activeDays.Length; ++i)
            {
                m_activeDays[i] = val[i] == '1';
            }
        }

        public string Name { get; set; }
        public double Speed { get; set; }
        public TimeSpan StartTimeRelative { get; set; } = new TimeSpan(0, 0, 0);
        public enum EStartTimeRelativeMode
        {
            Midnight,
            Sunrise,
            Sunset
        }
        public EStartTimeRelativeMode StartTimeRelativeMode { get; set; }

        public bool[] ActiveDays
        { get { return m_activeDays; } }

        public int StartMonth
        {
            get { return m_startMonth; }
            set { setStartDate(value, StartDayOfMonth); }
        }

        public int StartDayOfMonth
        {
            get { return m_startDayOfMonth; }
            set { setStartDate(StartMonth, value); }
        }

        /// <summary>
        /// Moving the start past the end pulls the end forward, first by month and then by day
        /// within the same month. A start of 6/20 against an end of 6/15 makes the end 6/20.
        /// </summary>
        public void setStartDate(int month, int day)
        {
            if (month == m_startMonth && day == m_startDayOfMonth)
            {
                return;
            }

            m_startMonth = month;
            m_startDayOfMonth = day;

            if (m_startMonth > m_endMonth)
            {
                m_endMonth = m_startMonth;
            }

            if (m_startMonth == m_endMonth && m_startDayOfMonth > m_endDayOfMonth)
            {
                m_endDayOfMonth = m_startDayOfMonth;
            }
        }

        public int EndMonth
        {
            get { return m_endMonth; }
            set { setEndDate(value, EndDayOfMonth); }
        }

        public int EndDayOfMonth
        {
            get { return m_endDayOfMonth; }
            set { setEndDate(EndMonth, value); }
        }

        /// <summary>
        /// Mirror of setStartDate: moving the end before the start pulls the start back. Unchanged
        /// input returns early, so no adjustment runs.
        /// </summary>
        public void setEndDate(int month, int day)
        {
            if (month == m_endMonth && day == m_endDayOfMonth)
            {
                return;
            }

            m_endMonth = month;
            m_endDayOfMonth = day;

            if (m_startMonth > m_endMonth)
            {
                m_startMonth = m_endMonth;
            }

            if (m_startMonth == m_endMonth && m_startDayOfMonth > m_endDayOfMonth)
            {
                m_startDayOfMonth = m_endDayOfMonth;
            }
        }

        /// <summary>
        /// TransitionMs and IntensityLevel are mandatory in load, so these initial values only hold
        /// on a Playlist that was never loaded.
        /// </summary>
        public int TransitionMs { get; set; } = 2000;
        public double IntensityLevel { get; set; } = 1;
        public bool IsLooping { get; set; } = true;
        public long ManualDurationMs { get; set; }

        public List<PlaylistItem> Items
        {
            get { return m_items; }
        }

        public void addItem(PlaylistItem item)
        {
            m_items.Add(item);
        }

        private bool[] m_activeDays = new bool[7];
        private int m_startMonth = 1;
        private int m_startDayOfMonth = 1;
        private int m_endMonth = 12;
        private int m_endDayOfMonth = 31;
        private List<PlaylistItem> m_items = new List<PlaylistItem>();
    }

    internal class PlaylistItem
    {
        public void load(XmlNode node)
        {
            MediaId = XmlHelpers.getMandatoryAttributeAsInt(node, jlw(112431));
            PlayCount = XmlHelpers.getMandatoryAttributeAsInt(node, jlw(112398));
            MaxPlayTimeMs = XmlHelpers.getMandatoryAttributeAsInt(node, jlw(112629));

            // Color is a struct, so the property returns a copy. The channels are edited on a
            // local and written back, and each one keeps white's value when its attribute is
            // absent.
            Color filter = ColorFilter;
            filter.R = (Byte)XmlHelpers.getOptionalAttributeAsInt(node, jlw(112582), filter.R);
            filter.G = (Byte)XmlHelpers.getOptionalAttributeAsInt(node, jlw(112584), filter.G);
            filter.B = (Byte) XmlHelpers.getOptionalAttributeAsInt(node, jlw(112562), filter.B);
            ColorFilter = filter;
        }

        public int PlayCount { get; set; }
        public int MaxPlayTimeMs { get; set; }
        public int MediaId { get; set; }
        public Color ColorFilter { get; set; } = Colors.White;
    }
}
