/*
 * One playlist entry pairing a media slot with a MediaPlayWatcher built for it, which holds play
 * count, maximum play time and the finish trigger. The item forwards the watcher's Finished as its
 * own Finished with the time. It turns watcher count or time changes into DurationMsChanged so the
 * owning playlist can recompute its total. Replacing the media disposes the old watcher and copies
 * its settings into a new one, resuming playback if the item was playing. Until media is first
 * assigned there is no watcher, start does nothing and computeDurationMs returns 0. Save and load
 * also carry an RGB colour filter, which defaults to white.
 */
using System;
using System.Linq;
using System.Xml;
using System.Windows.Media;
using TalmeZa.Model.Media;

namespace TalmeZa.Model.Scheduler {
    /// <summary>
    /// Item contained inside a playlist
    /// </summary>
    public sealed class PlaylistItem : IDisposable
    {
        public void Dispose(){
            if (m_playWatcher != null){
                m_playWatcher.Dispose();
            }
        }

        public void save(XmlNode node)
        {
            // -1 stands for no media, and load skips the lookup for it.
            XmlHelpers.setAttribute(node, "mediaId", Media!=null?Media.Id:-1);
            // The watcher exists only once media has been assigned, so its settings are written
            // only then.
            if (m_playWatcher != null)
            {
                XmlHelpers.setAttribute(node, "playCount", m_playWatcher.PlayCount);
                XmlHelpers.setAttribute(node, "playTime", m_playWatcher.MaxPlayTimeMs);
            }
            XmlHelpers.setAttribute(node, "redFilter", (int)ColorFilter.R);
            XmlHelpers.setAttribute(node, "greenFilter", (int)ColorFilter.G);
            XmlHelpers.setAttribute(node, "blueFilter", (int)ColorFilter.B);
        }

        public void load(XmlNode node, MediaManager manager)
        {
            int id = XmlHelpers.getMandatoryAttributeAsInt(node, "mediaId");
            if(id != -1)
                Media = manager.getSlot(id);
            // The watcher is created by the Media setter above, so an id of -1 can leave it null;
            // its settings are applied only when it exists.
            if (m_playWatcher != null)
            {
                m_playWatcher.PlayCount = XmlHelpers.getMandatoryAttributeAsInt(node, "playCount");
                m_playWatcher.MaxPlayTimeMs = XmlHelpers.getMandatoryAttributeAsInt(node, "playTime");
            }
            // Color is a struct, so a copy is edited and assigned back once, raising
            // ColorFilterChanged at most once.
            Color color = ColorFilter;
            color.R = (byte)XmlHelpers.getOptionalAttributeAsInt(node, "redFilter", ColorFilter.R);
            color.G = (byte)XmlHelpers.getOptionalAttributeAsInt(node, "greenFilter", ColorFilter.G);
            color.B = (byte)XmlHelpers.getOptionalAttributeAsInt(node, "blueFilter", ColorFilter.B);
            ColorFilter = color;
        }
        
        private Color m_colorFilter = Colors.White;
        public delegate void ColorFilterChangedHandler(PlaylistItem playlist);
        public event ColorFilterChangedHandler ColorFilterChanged;
        public Color ColorFilter
        {
            get
            {
                return m_colorFilter;
            }
            set
            {
                if (m_colorFilter == value)
                    return;
                m_colorFilter = value;
                if (ColorFilterChanged != null)
                    ColorFilterChanged(this);
            }
        }

        public delegate void DurationMsChangedHandler(PlaylistItem playlist);
        public event DurationMsChangedHandler DurationMsChanged;
        public int computeDurationMs(int transitionMs, double playbackSpeed)
        {
            if (m_playWatcher == null)
                return 0;
            int mediaDurationMs = Media?.Source?.DurationMs??0;
            // The media duration is scaled by speed, multiplied by PlayCount and reduced by the
            // overlap. Example: 10000 ms at speed 1 with PlayCount 2 and transition 2000 gives
            // 18000. A speed of 0 or below yields 0.
            int durationMs = playbackSpeed > 0? (int)(mediaDurationMs / playbackSpeed * m_playWatcher.PlayCount - transitionMs):0;
            if (durationMs > 0 && m_playWatcher.MaxPlayTimeMs > 0)
            {
                // m_playWatcher.MaxPlayTimeMs could be > or < durationMs
                return Math.Min(m_playWatcher.MaxPlayTimeMs, durationMs);
            }
            // Reached when the computed value is 0 or below, or when there is no time cap. A media
            // length of 0 with a 5000 cap gives 5000, and with no cap it gives 0, which the
            // playlist treats as looping.
            return Math.Max(m_playWatcher.MaxPlayTimeMs, durationMs);
        }

        private void fireDurationChanged()
        {
            if (DurationMsChanged != null)
                DurationMsChanged(this);
        }

        private MediaPlayWatcher m_playWatcher;
        private MediaSlot m_media;
        public MediaSlot Media {
            get
            {
                return m_media;
            }              
            set 
            {
                // Captured before disposal so its settings and start time can be copied into the
                // replacement.
                MediaPlayWatcher oldWatcher = m_playWatcher;
                if (m_playWatcher != null)
                {
                    m_playWatcher.Finished -= m_playWatcher_Finished;
                    m_playWatcher.MaxPlayTimeMsChanged -= m_playWatcher_MaxPlayTimeMsChanged;
                    m_playWatcher.PlayCountChanged -= m_playWatcher_PlayCountChanged;
                    m_playWatcher.Dispose();
                }
                MediaSlot oldMedia = m_media;
                m_media = value;
                if (m_media != null)
                {
                    // Each media assignment gets a fresh watcher bound to that media; the old
                    // settings are copied so edits survive a media swap.
                    m_playWatcher = new MediaPlayWatcher(m_media);
                    if (oldWatcher != null)
                    {                        
                        m_playWatcher.BeforeFinishMsTrigger = oldWatcher.BeforeFinishMsTrigger;
                        m_playWatcher.MaxPlayTimeMs = oldWatcher.MaxPlayTimeMs;
                        m_playWatcher.PlayCount = oldWatcher.PlayCount;
                    }
                    if (m_isPlaying)
                    {
                        // Restarting at the old watcher's start time keeps the playback timing
                        // continuous across the swap.
                        m_playWatcher.start(oldWatcher.StartPlayTimeMs);
                    }
                    m_playWatcher.Finished += m_playWatcher_Finished;
                    m_playWatcher.MaxPlayTimeMsChanged += m_playWatcher_MaxPlayTimeMsChanged;
                    m_playWatcher.PlayCountChanged += m_playWatcher_PlayCountChanged;
                }
                // Duration depends on the media length, so the playlist must recompute.
                fireDurationChanged();
                if (MediaChanged != null)
                    MediaChanged(this, oldMedia);
            }
        }

        private void m_playWatcher_PlayCountChanged(MediaPlayWatcher watcher, int count)
        {
            fireDurationChanged();
        }

        private void m_playWatcher_MaxPlayTimeMsChanged(MediaPlayWatcher watcher, int ms)
        {
            fireDurationChanged();
        }

        public delegate void MediaChangedHandler(PlaylistItem item, MediaSlot oldMedia);

        public event MediaChangedHandler MediaChanged;

        public MediaPlayWatcher PlayWatcher
        {
            get
            {
                return m_playWatcher;
            }
        }

        private bool m_isPlaying;
        /// <summary>
        /// The repeat-start guard keeps a running watcher from being restarted.
        /// </summary>
        public void start(long timeMs)
        {
            if (m_media == null)
                return;
            if (m_isPlaying)
                return;
            m_isPlaying = true;
            m_playWatcher.start(timeMs);
            fireIsPlayingChanged();
        }

        public void stop()
        {
            if (m_media == null)
                return;
            // The watcher is stopped even when the item is not flagged as playing; the event fires
            // only on an actual transition.
            m_playWatcher.stop();
            if (!m_isPlaying)
                return;
            m_isPlaying = false;
            fireIsPlayingChanged();
        }

        public void evaluate(long timeMs)
        {
            if(IsPlaying)
                m_playWatcher.evaluate(timeMs);
        }

        public bool IsPlaying { get { return m_media != null?m_isPlaying:false; }  }

        public delegate void IsPlayingChangedHandler(PlaylistItem item);
        public event IsPlayingChangedHandler IsPlayingChanged;

        public delegate void FinishedHandler(PlaylistItem item, long timeMs);
        public event FinishedHandler Finished;

        private void m_playWatcher_Finished(MediaPlayWatcher watcher, long timeMs)
        {
            // Cleared before Finished is raised, so the playlist's advance handler sees this item
            // as not playing when it restarts it or moves on.
            m_isPlaying = false;
            if (Finished != null)
                Finished(this, timeMs);
            fireIsPlayingChanged();
        }

        private void fireIsPlayingChanged()
        {
            if (IsPlayingChanged != null)
                IsPlayingChanged(this);
        }

    }
}
