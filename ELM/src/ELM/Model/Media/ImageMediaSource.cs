/*
 * Presents one image file as a still media source. loadThumbnail decodes the file once to learn
 * its size and build a thumbnail bounded by 256, then drops the full image. The full bitmap is
 * decoded lazily by acquireOutput and freed by stop() or Dispose(). Output stays one BitmapData
 * object whose Bitmap is swapped between the decoded image and a 1×1 placeholder. Recorded errors
 * block later load attempts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;
using System.Xml;
using ELM.View;

namespace ELM.Model.Media
{
    public sealed class ImageMediaSource : MediaSource, IDisposable
    {
        /// <summary>
        /// The file is not read here; only the placeholder output and the transform source are
        /// created.
        /// </summary>
        public ImageMediaSource(string path, XmlNode config)
        {
            m_path = path;
            try
            {
                m_bitmapData = new BitmapData(new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format24bppRgb));
                m_bitmapTransformSource = new BitmapTransformSource(config, false);
            }
            catch (Exception ex)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Resources, "Failed to load image " + Path.GetFileName(path), ex);
            }
        }

        public XmlNode ConfigurationData => m_bitmapTransformSource?.ConfigurationData;
        public BitmapTransform Transform => m_bitmapTransformSource?.Transform;
        public RemotelyControllable RemotelyControllable => m_bitmapTransformSource?.RemotelyControllable;

        /// <summary>
        /// Dimensions stay 0×0 until this method succeeds. A missing file, or a failed decode or
        /// resize, is recorded as an error, which also stops loadBitmap from trying later.
        /// </summary>
        public void loadThumbnail(WorkProgress progress)
        {
            Bitmap fullImage = null;
            try
            {
                if (!File.Exists(m_path))
                    throw new IOException("File not found");

                fullImage = BitmapHelpers.fromFileAutoOrient(m_path, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

                // The inner finally disposes the full image even when resizing or conversion
                // throws; the outer catch still records the failure.
                try
                {
                    m_width = fullImage.Width;
                    m_height = fullImage.Height;
                    // DimensionsChange fires before the thumbnail exists, so handlers see the new
                    // size while Thumbnail may still be null or old.
                    DimensionsChange?.Invoke(this);
                    Size thumbnailSize = BitmapHelpers.restrainSize(m_width, m_height, 256);
                    using (Bitmap thumbnail = BitmapHelpers.resize(fullImage, thumbnailSize.Width, thumbnailSize.Height))
                    {
                        m_thumbnail = BitmapHelpers.convertToBitmapSource(thumbnail, thumbnailSize.Width);
                    }
                    ThumbnailChange?.Invoke(this);
                }
                finally
                {
                    fullImage?.Dispose();
                }
            }
            catch (Exception ex)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Resources, "Can't create thumbnail for " + Path.GetFileName(m_path), ex);
            }
        }
        /// <summary>
        /// Does nothing when already loaded or after any recorded error. It leaves m_width and
        /// m_height untouched, since those are set only by loadThumbnail.
        /// </summary>
        private void loadBitmap()
        {
            if (m_bitmap != null || Status.HasErrors) return;
            try
            {
                if (!File.Exists(m_path))
                    throw new IOException("File not found");
                m_bitmap = BitmapHelpers.fromFileAutoOrient(m_path, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                m_bitmapData.Bitmap = m_bitmap;
                m_status.clear();
            }
            catch (Exception ex)
            {
                m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Resources, "Failed to load image " + Path.GetFileName(m_path), ex);
            }
        }
        /// <summary>
        /// The placeholder is assigned before disposal, so holders of Output never see a disposed
        /// bitmap.
        /// </summary>
        private void unloadBitmap()
        {
            if (m_bitmap != null)
                m_bitmapData.Bitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            m_bitmap?.Dispose();
            m_bitmap = null;
        }

        public string Name => Path.GetFileName(m_path);
        public string FilePath => m_path;
        
        public MediaSourceType Type => MediaSourceType.image;
        public MediaSourceSubType SubType => MediaSourceSubType.file;

        public bool CanConfigure => false;
        public void configure()
        {
        }

        public Size Dimensions => new Size(m_width, m_height);
        public int DurationMs => 0;
        public int PositionMs => 0;
        public SubsystemStatus Status => m_status;
        public bool IsErrorRecoverable => false;

        public event MediaSourceThumbnailChangeHandler ThumbnailChange;
        public event MediaSourceDimensionsChangeHandler DimensionsChange;
        public event MediaSourceRestartedHandler Restarted;
        public event EventHandler ConfigurationChanged;

        public BitmapSource Thumbnail => m_thumbnail;

        public double PlayActivation { get; set; }
        public bool HasAudio => false;
        public bool AudioMuted { get; set; }
        public double RequestedPlayRate { get => 1.0; set { } }
        public double EffectivePlayRate => RequestedPlayRate;
 
        public void syncTimeWith(MediaSource other) { }

        /// <summary>
        /// Playing does not load the image; decoding is deferred to acquireOutput.
        /// </summary>
        public void play()
        {
            m_isPlaying = true;
            m_bitmapTransformSource?.evaluate();
        }
        public void restart()
        {
            m_isPlaying = false;
            m_bitmapTransformSource?.evaluate();
        }
        public void stop()
        {
            m_isPlaying = false;
            unloadBitmap();
        }
        public bool IsPlaying => m_isPlaying;
        public BitmapData Output => m_bitmapData;
        /// <summary>
        /// The first call decodes the file, and later calls return the same object. The requested
        /// size is ignored.
        /// </summary>
        public BitmapData acquireOutput(int width, int height)
        {
            loadBitmap();
            return Output;
        }

        public void releaseNotNeededOutputs(List<Size> remainingOutputSizes)
        {
        }

        /// <summary>
        /// Disposal also drops the thumbnail, so Thumbnail returns null afterwards.
        /// </summary>
        public void Dispose()
        {
            m_status.clear();
            unloadBitmap();
            m_thumbnail = null;
        }

        public void setFrameRateLimiter(FrameRateLimiter limiter)
        {
        }

        // MediaSource implementation //////////////////////////////////////////////////////////////////////////////////

        private bool m_isPlaying;
        private BitmapData m_bitmapData;
        private string m_path;
        private Bitmap m_bitmap;
        private int m_width;
        private int m_height;
        private BitmapSource m_thumbnail;
        private BitmapTransformSource m_bitmapTransformSource;
        private SubsystemStatus m_status = new SubsystemStatus();
    }
}
