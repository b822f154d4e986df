/*
 * Schedules which of a stage's playlists is current and mirrors that playlist's settings onto the
 * stage. Each evaluate call may first pick the scheduled playlist, then apply the daylight rule,
 * then check whether the current playlist has finished or a newly started one should take over.
 * Finally it lets the current playlist advance. The CurPlaylist setter and the playlist event
 * handlers are the points that switch playlists: they stop the previous one and copy crossfade,
 * opacity and speed to the stage. Playlist media requests arrive through events and are forwarded
 * to the stage with a randomly chosen transition effect. The playlist list doubles as the lock
 * object for switching and for list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TalmeZa.Model.Media;

namespace TalmeZa.Model.Scheduler
{
    public sealed class StagePlaylists : IDisposable
    {
        /// <summary>
        /// MinValue marks that evaluateCandidates has not run yet; otherwise this holds the
        /// previous call's time, used to detect that the calendar day changed.
        /// </summary>
        private System.DateTime m_lastEvaluateDate = DateTime.MinValue;
        private System.Random m_rand = new System.Random();
        /// <summary>
        /// This stays true until the first evaluate or until some playlist becomes current;
        /// evaluateInactive sets it back so the schedule is consulted again.
        /// </summary>
        private bool m_isFirstEvaluate = true;
        private List<Playlist> m_playlists = new List<Playlist>();
        private bool m_stopDuringDaylight = false;
        private bool m_isColorFilterControlSuspended = false;
        private bool m_isOpacityControlSuspended = false;
        private Playlist m_curPlaylist = null;
        /// <summary>
        /// This holds the daylight flag from the previous evaluate, so the daylight rule acts only
        /// when daylight starts or ends.
        /// </summary>
        private bool m_wasDuringDaylight = false;
        private Stage m_stage;

        public StagePlaylists(Stage stage)
        {
            m_stage = stage;
        }

        public void Dispose()
        {
            // The loop iterates over a copy because deletePlaylist removes each entry from
            // m_playlists, and changing a list while a foreach walks it would throw.
            foreach (var playlist in new List<Playlist>(m_playlists))
            {
                deletePlaylist(playlist);
            }
        }

        public void save(XmlNode node)
        {
            XmlHelpers.setAttribute(node, "stopDuringDaylight", StopDuringDaylight);
            XmlNode playlistsNode = XmlHelpers.createChild(node, "playlists");
            foreach (var playlist in m_playlists)
            {
                playlist.save(XmlHelpers.createChild(playlistsNode, "playlist"));
            }
        }

        /// <summary>
        /// Existing playlists are not cleared, so loaded ones are appended. Child nodes not named
        /// "playlist" are skipped, and each loaded playlist goes through addPlaylist so its events
        /// are hooked.
        /// </summary>
        public void load(XmlNode node, MediaManager manager)
        {
            StopDuringDaylight = XmlHelpers.getMandatoryAttributeAsBool(node, "stopDuringDaylight");
            foreach (XmlNode playlistsNode in XmlHelpers.getMandatoryChild(node, "playlists"))
            {
                if (playlistsNode.Name == "playlist")
                {
                    Playlist playlist = new Playlist();
                    playlist.load(playlistsNode, manager);
                    addPlaylist(playlist);
                }
            }
        }

        public Stage Stage
        {
            get { return m_stage; }
        }

        public bool StopDuringDaylight
        {
            get { return m_stopDuringDaylight; }

            set
            {
                if (m_stopDuringDaylight == value)
                    return;

                m_stopDuringDaylight = value;

                if (StopDuringDaylightChanged != null)
                {
                    StopDuringDaylightChanged(this);
                }
            }
        }
        public delegate void StopDuringDaylightChangedHandler(StagePlaylists p);
        public event StopDuringDaylightChangedHandler StopDuringDaylightChanged;

        public bool IsColorFilterControlSuspended
        {
            get { return m_isColorFilterControlSuspended; }

            set
            {
                if (m_isColorFilterControlSuspended == value)
                    return;

                m_isColorFilterControlSuspended = value;

                // On resume, the playing item's colour filter is reapplied. With no current
                // playlist or no playing item, the stage's own filter is assigned back and nothing
                // changes.
                if (!m_isColorFilterControlSuspended)
                    m_stage.ColorFilter = (CurPlaylist?.PlayingItem?.ColorFilter) ?? m_stage.ColorFilter;
            }
        }

        public bool IsOpacityControlSuspended
        {
            get { return m_isOpacityControlSuspended; }

            set
            {
                if (m_isOpacityControlSuspended == value)
                    return;

                m_isOpacityControlSuspended = value;

                // On resume, the current playlist's intensity is reapplied, or the stage keeps its
                // opacity when there is no current playlist.
                if (!m_isOpacityControlSuspended)
                    m_stage.Opacity = (CurPlaylist?.IntensityLevel) ?? m_stage.Opacity;
            }
        }

        public List<Playlist> Playlists
        {
            get { return m_playlists; }
        }

        public void addPlaylist(Playlist playlist)
        {
            lock (m_playlists)
            {
                // The five subscriptions are what let a playlist drive the stage, and each is
                // undone in deletePlaylist. PlaylistAdded is raised while the lock is still held.
                m_playlists.Add(playlist);
                playlist.PlayMedia += new Playlist.PlayMediaHandler(playlist_PlayMedia);
                playlist.IsPlayingChanged += new Playlist.IsPlayingChangedHandler(playlist_IsPlayingChanged);
                playlist.IntensityLevelChanged += new Playlist.IntensityLevelChangedHandler(playlist_IntensityLevelChanged);
                playlist.TransitionMsChanged += new Playlist.TransitionMsChangedHandler(playlist_TransitionMsChanged);
                playlist.SpeedChanged += new Playlist.SpeedChangedHandler(playlist_SpeedChanged);

                if (PlaylistAdded != null)
                    PlaylistAdded(this, playlist);
            }
        }
        public delegate void PlaylistAddedHandler(StagePlaylists s, Playlist playlist);
        public event PlaylistAddedHandler PlaylistAdded;

        public void deletePlaylist(Playlist playlist)
        {
            lock (m_playlists)
            {
                // The playlist is cleared as current first, so the setter stops it before it is
                // unhooked.
                if (playlist == m_curPlaylist)
                {
                    CurPlaylist = null;
                }

                // Each new delegate compares equal to the one added in addPlaylist, since delegate
                // equality is by target and method, so these lines remove the earlier
                // subscriptions.
                playlist.PlayMedia -= new Playlist.PlayMediaHandler(playlist_PlayMedia);
                playlist.IsPlayingChanged -= new Playlist.IsPlayingChangedHandler(playlist_IsPlayingChanged);
                playlist.IntensityLevelChanged -= new Playlist.IntensityLevelChangedHandler(playlist_IntensityLevelChanged);
                playlist.TransitionMsChanged -= new Playlist.TransitionMsChangedHandler(playlist_TransitionMsChanged);
                playlist.SpeedChanged -= new Playlist.SpeedChangedHandler(playlist_SpeedChanged);
                m_playlists.Remove(playlist);

                // Listeners are notified before Dispose, while the playlist is still usable.
                if (PlaylistDeleted != null)
                    PlaylistDeleted(this, playlist);

                playlist.Dispose();
            }
        }
        public delegate void PlaylistDeletedHandler(StagePlaylists s, Playlist playlist);
        public event PlaylistDeletedHandler PlaylistDeleted;

        public bool evaluate(System.DateTime now, long timeMs, bool isDuringDaylight)
        {
            lock (m_playlists)
            {
                // Only the first call picks the scheduled playlist directly, whatever its start
                // time; later calls switch only within the start window in evaluateCandidates.
                if (m_isFirstEvaluate)
                {
                    selectPlaylistThatShouldBePlaying(now);
                    m_isFirstEvaluate = false;
                }

                if (m_stopDuringDaylight)
                {
                    if (isDuringDaylight)
                    {
                        // it is daylight, our playlist should not be playing.
                        if (CurPlaylist != null && !m_wasDuringDaylight)
                        {
                            // Clearing happens only on the first daylight call after a
                            // non-daylight one, so a playlist made current later during daylight
                            // keeps running until dark.
                            CurPlaylist = null;
                            m_stage.playMedia(null);
                        }
                    }
                    else
                    {
                        // it is not anymore daylight: select playlist that should be playing.
                        if (m_wasDuringDaylight)
                        {
                            // When daylight ends, the playlist scheduled for this moment is
                            // restored even if its start time passed during the day.
                            selectPlaylistThatShouldBePlaying(now);
                        }

                        evaluateCandidates(now);
                    }
                }
                else
                {
                    evaluateCandidates(now);
                }
            }

            // The previous flag is updated outside the lock, and current-playlist advancing runs
            // without it.
            m_wasDuringDaylight = isDuringDaylight;

            // The return value is true only when a playlist is current after scheduling.
            if (m_curPlaylist != null)
            {
                m_curPlaylist.evaluate(timeMs);
                return true;
            }

            return false;
        }

        /// <summary>
        /// This clears the current playlist and resets the first-call and daylight state, so the
        /// next evaluate reselects from the schedule as if starting fresh.
        /// </summary>
        public void evaluateInactive()
        {
            if (m_curPlaylist != null)
            {
                CurPlaylist = null;
            }

            m_isFirstEvaluate = true;
            m_wasDuringDaylight = false;
        }

        public void selectPlaylistThatShouldBePlaying(DateTime now)
        {
            var playlist = computePlaylistThatShouldBePlaying(now);
            // A null result leaves the current playlist unchanged.
            if (playlist != null)
            {
                CurPlaylist = playlist;
            }
        }

        private Playlist computePlaylistThatShouldBePlaying(System.DateTime now)
        {
            System.TimeSpan timeOfDay = now.TimeOfDay;

            // Candidates have started today (strictly before the time of day), are still inside
            // their duration (or are looping or have duration 0), and are active on today's date.
            // Sorting by totalMsFrom ascending and taking the last picks the one whose start is
            // nearest before now.
            return m_playlists
                .FindAll(delegate(Playlist p)
                {
                    return p.StartTime < timeOfDay && (p.IsLooping || p.DurationMs == 0 || p.StartTime.Add(TimeSpan.FromMilliseconds(p.DurationMs)) > timeOfDay) && p.isDateActive(now);
                }

                // and we need to select the playlist that starts closest to the current time
                // (the playlist can still run long after its start time)
                )
                .OrderBy(delegate(Playlist p) { return totalMsFrom(p, timeOfDay, now.Month, now.Day); })
                .LastOrDefault();
        }

        private double totalMsFrom(Playlist playlist, TimeSpan timeOfDay, int month, int day)
        {
            // Dates are folded into a day number, month × 31 + day, which keeps calendar order
            // without exact month lengths. For the same date at 20:00, a playlist starting at
            // 18:00 scores -7,200,000 and one at 19:30 scores -1,800,000, so the 19:30 playlist
            // sorts last and wins.
            double totalMsNow = (month * 31 + day) * 24.0 * 60 * 60 * 1000;
            double totalMsPlaylist = (playlist.StartMonth * 31 + playlist.StartDayOfMonth) * 24.0 * 60 * 60 * 1000;
            double daysDiff = totalMsPlaylist - totalMsNow;
            return (playlist.StartTime - timeOfDay).TotalMilliseconds + daysDiff;
        }

        private void evaluateCandidates(DateTime now)
        {
            bool isContinuous = true;
            bool wasFinished = false;
            if (CurPlaylist != null)
            {
                // if the playlist is not looping and has a duration, it is not supposed to loop.
                // if it reaches its end time, deselect it.
                isContinuous = (CurPlaylist.IsLooping || CurPlaylist.DurationMs == 0);
                // A playlist that is not looping and has a duration is finished once its play time
                // reaches that duration.
                if (!isContinuous)
                {
                    if (CurPlaylist.PlayTimeMs >= CurPlaylist.DurationMs)
                    {
                        wasFinished = true;
                    }
                }

                if (isContinuous && !CurPlaylist.isDateActive(now))
                {
                    // A looping or unbounded playlist ends only when its date is no longer active
                    // and the day has changed since the previous call.
                    if (m_lastEvaluateDate != DateTime.MinValue && m_lastEvaluateDate.Date != now.Date)
                        wasFinished = true;
                }
            }

            if (wasFinished)
            {
                // After a finish, the scheduled playlist is chosen at once; if there is none, the
                // stage is stopped further down.
                CurPlaylist = null;
                selectPlaylistThatShouldBePlaying(now);
            }

            // isContinuous still describes the playlist that was current when this method began.
            var candidate = computePlaylistThatShouldBePlaying(now);
            if (CurPlaylist != null && !isContinuous)
            {
                // while we are waiting for the current playlist to finish,
                // we ignore the candidate.
                candidate = null;
            }

            if (candidate != null && CurPlaylist != candidate)
            {
                DateTime theSameTimeToday = new DateTime(now.Year, now.Month, now.Day, candidate.StartTime.Hours, candidate.StartTime.Minutes, candidate.StartTime.Seconds, DateTimeKind.Local);
                DateTime theSameTimeYesterday = theSameTimeToday.AddDays(-1);

                // The candidate takes over only within 3000 ms after its start time, which is
                // rebuilt to whole seconds. With a start of 19:30:00, it switches at 19:30:02
                // (2000 ms) but not at 19:30:05 (5000 ms), so a playlist chosen by hand is not
                // overridden later in the day.
                var diffMinutesToday = Math.Min((now - theSameTimeToday).TotalMilliseconds, (now - theSameTimeYesterday).TotalMilliseconds);
                // 1000 ms / frame, we give three frames for the playlist to actually get into the playing state
                if (diffMinutesToday < 1000 * 3)
                {
                    CurPlaylist = candidate;
                }
            }

            if (wasFinished && CurPlaylist == null)
            {
                // the playlist finished, so the stage should stop playing its content (otherwise it
                // stick with the last visualization forever).
                m_stage.playMedia(null);
            }

            // This timestamp feeds the day-change check on the next call.
            m_lastEvaluateDate = now;
        }

        public Playlist CurPlaylist
        {
            get { return m_curPlaylist; }

            set
            {
                lock (m_playlists)
                {
                    // Assigning the current playlist again returns early only while it is playing;
                    // a stopped current playlist is restarted.
                    if (value == m_curPlaylist && m_curPlaylist.IsPlaying)
                        return;

                    if (m_curPlaylist != null)
                    {
                        // The previous playlist is stopped before the field changes.
                        m_curPlaylist.IsPlaying = false;
                    }

                    m_curPlaylist = value;
                    if (m_curPlaylist != null)
                    {
                        m_isFirstEvaluate = false;

                        // Stop the playing media if the new playlist has no media. In this case, the stage will be black.
                        if (m_curPlaylist.Items.Count == 0)
                        {
                            m_stage.playMedia(null);
                        }

                        // Stage settings are copied before IsPlaying is turned on, so they already
                        // match the new playlist when it starts. Opacity is skipped while opacity
                        // control is suspended.
                        m_stage.CrossfadeMs = m_curPlaylist.TransitionMs;
                        if (!IsOpacityControlSuspended)
                            m_stage.Opacity = m_curPlaylist.IntensityLevel;
                        m_stage.Speed = m_curPlaylist.Speed;
                        m_curPlaylist.IsPlaying = true;
                    }
                }
            }
        }

        void playlist_PlayMedia(Playlist playlist, MediaSlot media)
        {
            // Only effects with nonzero complexity up to the playlist's TransitionComplexity are
            // eligible; one is drawn uniformly at random.
            List<MediaCrossfader.TransitionEffect> effects = m_stage.MixEffects.FindAll(
                e => e.Complexity <= playlist.TransitionComplexity && (int)e.Complexity != 0
                ).ToList();
            
            m_stage.MixEffect = effects[m_rand.Next(effects.Count)];

            // Transitions of 25000 ms or more use sin easing, and shorter ones use linear easing
            // unless overridden below.
            var positionTransform = (PositionTransformer.ETransform)(playlist.TransitionMs < 25000 ? PositionTransformer.ETransform.linear : PositionTransformer.ETransform.sin);
            if (playlist.TransitionMs<12000)
            {
                if (playlist.TransitionComplexity == MediaCrossfader.EComplexity.moderate
                    || playlist.TransitionComplexity == MediaCrossfader.EComplexity.complex)
                {
                    // Below 12000 ms at moderate or complex settings, exp, log or sigmoid is
                    // chosen with equal odds, and then a 1-in-5 draw replaces it with bounce.
                    switch (m_rand.Next(3))
                    {
                        case 0: positionTransform = PositionTransformer.ETransform.exp; break;
                        case 1: positionTransform = PositionTransformer.ETransform.log; break;
                        case 2: positionTransform = PositionTransformer.ETransform.sigmoid; break;
                    }
                    if (m_rand.Next(5) == 0)
                        positionTransform = PositionTransformer.ETransform.bounce;
                }

                // For complex transitions of at most 4000 ms, three further draws follow in
                // sequence, and a later hit overrides an earlier one. This gives replaceGlitch a
                // 1-in-20 chance whatever the earlier draws were.
                if (playlist.TransitionComplexity == MediaCrossfader.EComplexity.complex && playlist.TransitionMs<=4000)
                {
                    if (m_rand.Next(10) == 0)
                        positionTransform = PositionTransformer.ETransform.spring;
                    if (m_rand.Next(10) == 0)
                        positionTransform = PositionTransformer.ETransform.glitch;
                    if (m_rand.Next(20) == 0)
                        positionTransform = PositionTransformer.ETransform.replaceGlitch;
                }
            }

            m_stage.MixEffectPositionTransform = positionTransform;

            var playlistItem = playlist.PlayingItem;
            // The item's colour filter is sent only when an item is playing and colour filter
            // control is not suspended; otherwise the stage keeps its current filter.
            if (playlistItem != null && !IsColorFilterControlSuspended)
            {
                m_stage.playMedia(media, playlistItem.ColorFilter);
            }
            else
            {
                m_stage.playMedia(media);
            }
        }

        void playlist_IsPlayingChanged(Playlist playlist)
        {
            // A playlist that starts playing by itself becomes current here by setting the field
            // directly, not through the setter. The previous playlist is stopped and the stage
            // settings are copied, mirroring the setter.
            if (playlist.IsPlaying && m_curPlaylist != playlist)
            {
                if (m_curPlaylist != null)
                {
                    m_curPlaylist.IsPlaying = false;
                }
                m_curPlaylist = playlist;
                m_stage.CrossfadeMs = m_curPlaylist.TransitionMs;
                if (!IsOpacityControlSuspended)
                    m_stage.Opacity = m_curPlaylist.IntensityLevel;
                m_stage.Speed = m_curPlaylist.Speed;
            }
            else if (!playlist.IsPlaying && m_curPlaylist == playlist)
            {
                // The current playlist stopping by itself clears the selection through the setter.
                CurPlaylist = null;
            }
        }

        private void playlist_TransitionMsChanged(Playlist playlist)
        {
            // Setting changes from playlists that are not current are ignored; the stage follows
            // only the current one.
            if (playlist == m_curPlaylist)
            {
                m_stage.CrossfadeMs = playlist.TransitionMs;
            }
        }

        private void playlist_IntensityLevelChanged(Playlist playlist)
        {
            if (playlist == m_curPlaylist)
            {
                m_stage.Opacity = playlist.IntensityLevel;
            }
        }

        private void playlist_SpeedChanged(Playlist playlist)
        {
            if (playlist == m_curPlaylist)
            {
                m_stage.Speed = playlist.Speed;
            }
        }
    }
}
