/*
 * Tracks one play of a slot's source for a caller that drives it with a clock. start begins
 * watching, and evaluate is called with the current time on each pass. Finished is raised once,
 * when the play count or the maximum play time is reached, or when stop is called. The watcher
 * follows the slot's SourceChange event, moves its Restarted subscription to the slot's current
 * source and counts restarts in m_curPlayCount. Dispose detaches both subscriptions.
 */
using System;
using System.Threading;

namespace TalmeZa.Model.Media
{
    public sealed class MediaPlayWatcher : IDisposable
    {
        #region Private members
        private MediaSlot m_media;
        private MediaSource m_source;

        private bool m_isWatching;
        private int m_playCount;
        private int m_curPlayCount;

        private long m_startPlayTimeMs;
        private long m_elapsedPlayTimeMs;
        private int m_beforeFinishMsTrigger; // trigger when less than this time remaining
        private int m_maxPlayTimeMs = 10000;
        #endregion

        #region Constructor
        public MediaPlayWatcher(MediaSlot media)
        {
            m_media = media;
            media.SourceChange += new MediaSlot.SourceChangeHandler(media_SourceChange);
            // Called once directly, so the watcher attaches to the source already in the slot.
            media_SourceChange(media, MediaSlot.ESourceChangeReason.updated);
        }

        void media_SourceChange(MediaSlot slot, MediaSlot.ESourceChangeReason reason)
        {
            // Unsubscribing from the previous source first keeps restarts of an old source from
            // being counted. Removing a new delegate instance works because delegates compare by
            // target and method.
            clean();
            m_source = slot.Source;
            if (m_source != null)
            {
                m_source.Restarted += new MediaSourceRestartedHandler(m_source_Restarted);
            }
        }

        void m_source_Restarted(MediaSource source)
        {
            // Incremented atomically, matching the Interlocked write in start.
            Interlocked.Increment(ref m_curPlayCount);
        }

        private void clean()
        {
            if (m_source != null)
            {
                m_source.Restarted -= new MediaSourceRestartedHandler(m_source_Restarted);
            }
        }

        public void Dispose()
        {
            m_isWatching = false;
            m_media.SourceChange -= new MediaSlot.SourceChangeHandler(media_SourceChange);
            clean();
        }
        #endregion

        #region Public methods
        public MediaSlot MediaSlot
        {
            get
            {
                return m_media;
            }
        }

        public delegate void PlayCountChangedHandler(MediaPlayWatcher watcher, int count);
        public event PlayCountChangedHandler PlayCountChanged;

        public int PlayCount
        {
            get
            {
                return m_playCount;
            }
            set
            {
                if (value == m_playCount) return;
                m_playCount = value;
                if (PlayCountChanged != null)
                {
                    PlayCountChanged(this, value);
                }
            }
        }

        public int CurPlayCount
        {
            get
            {
                return m_curPlayCount;
            }
        }

        public int BeforeFinishMsTrigger
        {
            get
            {
                return m_beforeFinishMsTrigger;
            }
            set
            {
                m_beforeFinishMsTrigger = value;
            }
        }

        public delegate void MaxPlayTimeMsChangedHandler(MediaPlayWatcher watcher, int ms);
        public event MaxPlayTimeMsChangedHandler MaxPlayTimeMsChanged;

        public int MaxPlayTimeMs
        {
            get
            {
                return m_maxPlayTimeMs;
            }
            set
            {
                if (value == m_maxPlayTimeMs) return;
                m_maxPlayTimeMs = value;
                if (MaxPlayTimeMsChanged != null)
                {
                    MaxPlayTimeMsChanged(this, value);
                }
            }
        }

        public long CurPlayTimeMs
        {
            get
            {
                return m_elapsedPlayTimeMs;
            }
        }

        public long StartPlayTimeMs
        {
            get
            {
                return m_startPlayTimeMs;
            }
        }
        #endregion

        #region Events
        public delegate void FinishedHandler(MediaPlayWatcher watcher, long timeMs);
        public event FinishedHandler Finished;


        public void start(long timeMs)
        {
            // The play that starts now counts as play 1, and each Restarted adds one.
            Interlocked.Exchange(ref m_curPlayCount, 1);
            // A time of -1 makes the first evaluate adopt its own time as the start.
            m_startPlayTimeMs = timeMs;
            m_elapsedPlayTimeMs = 0;
            m_isWatching = true;
        }

        public void stop()
        {
            if (m_isWatching)
            {
                m_isWatching = false;
                resetPlayTime();
                if (Finished != null)
                {
                    // -1 marks a finish caused by stop rather than by time. Nothing fires when not
                    // watching, so a stop after a finish raises no event.
                    Finished(this, -1);
                }
            }
        }

        public void evaluate(long timeMs)
        {
            if (!m_isWatching) return;
            if (m_startPlayTimeMs == -1)
            {
                m_startPlayTimeMs = timeMs;
            }
            m_elapsedPlayTimeMs = timeMs - m_startPlayTimeMs;
            bool finished = false;
            var source = m_media.Source;
            if (source != null)
            {
                if (m_playCount > 0)
                {
                    if (source.DurationMs > 0)
                    {
                        // if p1's duration is more than expected, we consider that p1 continues and p2 stops
                        if (source.PositionMs > m_elapsedPlayTimeMs + 100 &&
                            m_curPlayCount == 1)
                        {
                            // For example, elapsed 1000 ms with position 4000 ms means the source
                            // was already 3 s in when watching began. The count drops to 0, so one
                            // more restart is needed before the target count is reached.
                            m_curPlayCount = 0;
                        }

                        if (m_curPlayCount == m_playCount &&
                            source.PositionMs > 0)
                        {
                            // Remaining real time is the remaining media time divided by the play
                            // rate. For example, duration 10000, position 9000 and rate 2 give 500
                            // ms, which finishes when BeforeFinishMsTrigger is 500 or more.
                            double pos = (double)(source.DurationMs - source.PositionMs) / source.PlayRate;
                            // The rate test keeps a negative rate, whose quotient would be
                            // negative, from counting as near the end.
                            if (source.PlayRate > 0 &&
                                pos <= m_beforeFinishMsTrigger)
                            {
                                finished = true;
                            }
                        }
                        else if (m_curPlayCount > m_playCount)
                        {
                            // Restarts went past the wanted count, for example a third play when
                            // playCount is 2, so the play finishes at once.
                            finished = true;
                        }
                    }
                    else if (m_maxPlayTimeMs == 0)
                    {
                        // With no known duration, a zero maximum play time ends the play
                        // immediately; a positive one leaves it to the time check below.
                        finished = true;
                    }
                }
            }
            else if (m_maxPlayTimeMs == 0)
            {
                finished = true;
            }

            bool fromMaxPlayTimeMs = false;
            // For example, with start 1000, max 10000 and trigger 500, at time 10600 the elapsed
            // 9600 + 500 reaches 10000, so the play finishes.
            if (m_maxPlayTimeMs > 0 && 
                m_elapsedPlayTimeMs + m_beforeFinishMsTrigger >= m_maxPlayTimeMs)
            {
                fromMaxPlayTimeMs = true;
                finished = true;
            }

            if (finished)
            {
                if (fromMaxPlayTimeMs)
                {
                    // Reports the scheduled end (11000 in the example above) rather than the
                    // current time. It is computed before resetPlayTime sets the start back to -1.
                    timeMs = m_startPlayTimeMs + m_maxPlayTimeMs;
                }
                m_isWatching = false;
                resetPlayTime();
                if (Finished != null)
                {
                    Finished(this, timeMs);
                }
            }
        }

        private void resetPlayTime()
        {
            m_startPlayTimeMs = -1;
            m_elapsedPlayTimeMs = 0;
        }

        
        #endregion
    }
}
