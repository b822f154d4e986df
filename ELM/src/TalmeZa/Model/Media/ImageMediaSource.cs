/*
 * Serves a still image file as a media source. The constructor loads it as 24-bit RGB, wraps it in
 * a BitmapData used as the output and builds a thumbnail, recording any failure in Status instead
 * of throwing. The playback members are fixed: zero duration and position, rate 1, no audio, and
 * play, stop and restart only flip IsPlaying. acquireOutput ignores the requested size and returns
 * the same BitmapData on each call.
 */
using TalmeZa.MVVM;
using System;
using System.Drawing;
using System.Windows.Media.Imaging;

namespace TalmeZa.Model.Media
{
    public sealed class ImageMediaSource : MediaSource, IDisposable
    {
        bool m_isPlaying;
        private BitmapData m_bitmapData;
        private string m_path;
        private Bitmap m_bitmap;
        private int m_width;
        private int m_height;
        private BitmapSource m_thumbnail;
        private SubsystemStatus m_status = new SubsystemStatus();

        public ImageMediaSource(string path)
        {
            m_path = path;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    throw new System.IO.IOException("File not found.");
                }
                m_bitmap = BitmapHelpers.fromFile(m_path, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                m_width = m_bitmap.Width;
                m_height = m_bitmap.Height;

                m_bitmapData = new BitmapData(m_bitmap);
                m_bitmapData.DefaultBitmap = m_bitmap;

                // The second argument is capped at 256 from the bitmap width: a 1024-wide image
                // passes 256, a 100-wide one passes 100.
                m_thumbnail = BitmapHelpers.convertToBitmapSource(m_bitmap, Math.Min(256, m_bitmap.Width));
            }
            catch (Exception e)
            {
                // Clearing the bitmap makes Dimensions report 0x0; Output stays null if the
                // failure came before m_bitmapData was made.
                m_bitmap = null;
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "Error loading image " + System.IO.Path.GetFileName(path), e);
            }
        }

        public string Name
        {
            get { return System.IO.Path.GetFileName(m_path); }
        }

        public string FilePath
        {
            get { return m_path; }
        }

        public MediaSourceType Type
        {
            get { return MediaSourceType.image; }
        }

        public MediaSourceSubType SubType
        {
            get { return MediaSourceSubType.file; }
        }

        public bool CanConfigue
        {
            get { return false; }
        }

        public void configure() { }

        public Size Dimensions
        {
            get
            {
                if (m_bitmap == null) return new Size(0, 0);
                return new Size(m_width, m_height);
            }
        }

        public int DurationMs
        {
            get { return 0; }
        }

        public int PositionMs { get { return 0; } }

        public SubsystemStatus Status
        {
            get { return m_status; }
        }

        public bool IsErrorRecoverable
        {
            get { return false; }
        }

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;

        public event MediaSourceDimensionsChangeHandler DimensionsChange;

        public event MediaSourceRestartedHandler Restarted;

        public BitmapSource Thumbnail
        {
            get
            {
                // Falls back to a bundled resource image when no thumbnail was built.
                return m_thumbnail ?? Constants.loadFromResource("star.png");
            }
        }

        public double PlayActivation { get; set; }

        public bool HasAudio
        {
            get { return false; }
        }

        public bool AudioMuted { get; set; }

        public double PlayRate
        {
            get { return 1.0; }
            // Assignments are ignored; the rate always reads 1.0.
            set { }
        }

        public void play()
        {
            m_isPlaying = true;
        }

        public void restart()
        {
            // Restarting only clears the flag, the same as stop.
            m_isPlaying = false;
        }

        public void stop()
        {
            m_isPlaying = false;
        }

        public bool IsPlaying
        {
            get { return m_isPlaying; }
        }

        public BitmapData Output
        {
            get { return m_bitmapData; }
        }

        public BitmapData acquireOutput(int width, int height)
        {
            // The requested size is ignored; every caller shares the one buffer.
            return Output;
        }

        public void releaseOutput(int width, int height) { }

        public void Dispose()
        {
            m_status.clear();
            // Disposes the bitmap the output was built from and clears it so a second call does
            // nothing more.
            if (m_bitmap != null)
            {
                m_bitmap.Dispose();
                m_bitmap = null;
            }
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
        }
    }
}
