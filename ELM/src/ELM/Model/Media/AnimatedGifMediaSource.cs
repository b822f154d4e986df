/*
 * Loads every frame of an animated GIF into 24-bit RGB bitmaps at construction and plays them back
 * as a video-type media source, publishing the current frame through one shared BitmapData output.
 * The delay read from the first frame is used for every frame, so the total duration is the frame
 * count times that delay. Each call to play() advances a position by Stopwatch time scaled by the
 * requested rate and the transform's Speed, wraps it at the end and fires Restarted, and swaps the
 * output bitmap only when the frame index changes. stop() and restart() clear the playing flag so
 * the next play() restarts the timer and republishes a frame.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ELM.Model.Media;

/*
 * Animated GIF source
 */

public class AnimatedGifMediaSource : MediaSource, IDisposable
{
	/// <summary>
	/// Thrown when the image has no frame dimensions or fewer than two frames; the constructor
	/// rethrows it to the caller instead of recording it in Status.
	/// </summary>
	public class NotAnimatedGifException : Exception
	{
		public NotAnimatedGifException() : base("$$$IMAGE TYPE NOT SUPPORTED") { }
	}


	/// <summary>
	/// -1 matches no frame index, so the next play() always publishes a frame.
	/// </summary>
	int m_lastFrameIndex = -1;

	BitmapTransformSource m_bitmapTransformSource;

	int m_durationMs;
	int m_frameDurationMs; // in milliseconds; GIFs have fixed playback rate (+-1/100sec), the first frame's delay is used for all frames
	double m_positionMs; // this is a double to avoid round-off errors
	double m_lastElapsedMs;
	Bitmap[] m_bitmaps;
	bool m_isPlaying;
	Stopwatch m_playTimer = new Stopwatch();
	BitmapData m_bitmapData;
	string m_path;

	int m_width, m_height;
	
	BitmapSource? m_thumbnail = null;

	double m_playRate = 1;

	SubsystemStatus m_status = new SubsystemStatus();



	//----------------------------
	//  External control
	//----------------------------
	

	public AnimatedGifMediaSource(string path, XmlNode config)
	{
		m_path = path;

		// Any failure other than NotAnimatedGifException, including the missing-file IOException
		// below, is stored as a connectionLost error in Status and leaves m_bitmaps null, so
		// Dimensions then reports 0 x 0.
		try
		{
			m_bitmapTransformSource = new BitmapTransformSource(config, true);
			if (!File.Exists(path))
				throw new IOException(ELM.View.Localizer.T("$$$FILE NOT FOUND", "$$$FILE NOT FOUND: {0}", path));

			m_bitmaps = fromFile(m_path, PixelFormat.Format24bppRgb, out m_frameDurationMs);

			m_durationMs = m_bitmaps.Length * m_frameDurationMs;

			// The time offset setting is in seconds, so 12 frames of 80 ms give 960 ms and a
			// maximum offset of 0.96.
			m_bitmapTransformSource.Configuration.TimeOffset.Max = m_durationMs / 1000.0;

			m_width = m_bitmaps.First().Width;
			m_height = m_bitmaps.First().Height;

			m_bitmapData = new BitmapData(m_bitmaps.First());
			m_bitmapData.DefaultBitmap = m_bitmaps.First();

			m_thumbnail = BitmapHelpers.convertToBitmapSource(m_bitmaps.First(), Math.Min(256, m_bitmaps.First().Width));
		}
		catch (NotAnimatedGifException)
		{
			throw;
		}
		catch (Exception ex)
		{
			m_bitmaps = null!;
			m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.connectionLost, "$$$FAILED READING IMAGE FILE" + Path.GetFileName(path), ex);
		}
	}



	public XmlNode? ConfigurationData
	{
		get
		{
			return m_bitmapTransformSource?.ConfigurationData;
		}
	}


	public BitmapTransform? Transform
	{
		get
		{
			return m_bitmapTransformSource?.Transform;
		}
	}


	public RemotelyControllable? RemotelyControllable
	{
		get
		{
			return m_bitmapTransformSource?.RemotelyControllable;
		}
	}



	private Bitmap[] fromFile(string path, PixelFormat format, out int frameDurationMs)
	{
		Bitmap[] bitmaps = null!; ;
		frameDurationMs = 0;

		using (var fr = File.OpenRead(path))
		{
			using (var img = (Bitmap)Image.FromStream(fr))
			{
				try
				{
					if (img.FrameDimensionsList == null || img.FrameDimensionsList.Length == 0)
						throw new NotAnimatedGifException();

					var frameDimensions = new FrameDimension(img.FrameDimensionsList[0]);
					var frameCount = img.GetFrameCount(frameDimensions);
					if (frameCount < 2)
						throw new NotAnimatedGifException();

					bitmaps = new Bitmap[frameCount];
					for (int i = 0; i < frameCount; ++i)
					{
						img.SelectActiveFrame(frameDimensions, i);
						bitmaps[i] = BitmapHelpers.convertToFormat(img, format);
					}

					try
					{
						// get frame duration
						img.SelectActiveFrame(frameDimensions, 0);
						// Property 0x5100 is the GDI+ frame delay, stored per frame as a
						// little-endian 16-bit count of hundredths of a second: bytes 7 and 0 give
						// (7 + 0 * 256) * 10 = 70 ms.
						var item = img.GetPropertyItem(0x5100);
						frameDurationMs = (item.Value![0] + item.Value[1] * 256) * 10;
					}
					catch {
						
						// couldn't get frame duration
					}

					// A missing property and a stored delay of zero both end up at 100 ms, which
					// keeps the division by the frame duration in play() nonzero.
					if (frameDurationMs == 0)
						frameDurationMs = 100; // no frame duration defined; default to 100ms
				}
				catch (NotAnimatedGifException)
				{
					throw;
				}
				catch (Exception ex)
				{
					throw new Exception("$$$FAILED LOADING ANIMATED GIF", ex);
				}

				return bitmaps;
			}
		}

	}



	//----------------------------
	//  MediaSource
	//----------------------------

	
	public string Name
	{
		get
		{
			return Path.GetFileName(m_path);
		}
	}


	public string FilePath
	{
		get
		{
			return m_path;
		}
	}


	public MediaSourceType Type
	{
		get
		{
			return MediaSourceType.video;
		}
	}


	public MediaSourceSubType SubType
	{
		get
		{
			return MediaSourceSubType.gif;
		}
	}


	public bool CanConfigure
	{
		get
		{
			return false;
		}
	}


	public void configure()
	{
	}


	public Size Dimensions
	{
		get
		{
			if (m_bitmaps == null)
				return new Size(0, 0);
			return new Size(m_width, m_height);
		}
	}


	public int DurationMs
	{
		get
		{
			return m_durationMs;
		}
	}


	public int PositionMs
	{
		get
		{
			return (int)m_positionMs;
		}
	}


	public SubsystemStatus Status
	{
		get
		{
			return m_status;
		}
	}

	public bool IsErrorRecoverable
	{
		get
		{
			return false;
		}
	}


	public event MediaSourceThumbnailChangeHandler ThumbnailChange;
	public event MediaSourceDimensionsChangeHandler DimensionsChange;
	public event MediaSourceRestartedHandler Restarted;
	public event EventHandler ConfigurationChanged;



	public BitmapSource? Thumbnail
	{
		get
		{
			return m_thumbnail;
		}
	}


	public double PlayActivation { get; set; }


	public bool HasAudio
	{
		get
		{
			return false;
		}
	}


	public bool AudioMuted { get; set; }


	public double RequestedPlayRate
	{
		get
		{
			return m_playRate;
		}
		set
		{
			m_playRate = value;
		}
	}


	/// <summary>
	/// Requested rate times the transform's Speed, e.g. 2 * 0.5 = 1.
	/// </summary>
	public double EffectivePlayRate
	{
		get
		{
			return m_playRate * m_bitmapTransformSource.Configuration.Speed.Value;
		}
	}


	/// <summary>
	/// Only another GIF source with the same file path is followed, and its position arrives
	/// truncated to whole milliseconds.
	/// </summary>
	public void syncTimeWith(MediaSource other)
	{
		if (other is AnimatedGifMediaSource otherGif && otherGif.FilePath == this.FilePath)
			m_positionMs = otherGif.PositionMs;
	}


	public void play()
	{
		// On the first call after stop or restart the timer and the elapsed baseline start again,
		// so time spent stopped does not advance the position.
		if (!m_isPlaying)
		{
			m_playTimer.Restart();
			m_lastElapsedMs = 0;
			m_lastFrameIndex = -1;
		}

		m_bitmapTransformSource?.evaluate();

		var nowMs = m_playTimer.ElapsedMilliseconds;
		// A positive TimeOffset pins the position on the first call of a run, and a Speed of zero
		// pins it on every call, so the offset then acts as a frame selector.
		if ((!m_isPlaying && m_bitmapTransformSource.Configuration.TimeOffset.Value > 0) ||
			m_bitmapTransformSource.Configuration.Speed.Value == 0)
		{
			m_positionMs = (int)(m_bitmapTransformSource.Configuration.TimeOffset.Value * 1000);
		}
		else
		{
			m_positionMs += (nowMs - m_lastElapsedMs) * EffectivePlayRate;
		}
		m_lastElapsedMs = nowMs;
		m_isPlaying = true;

		// Example: 10 frames of 100 ms give 1000 ms; a position of 1050 wraps to 50 and shows
		// frame 0. A position of exactly 1000 does not wrap, so its index 10 is clamped to the
		// last frame, 9.
		if (m_positionMs > DurationMs)
		{
			m_positionMs %= DurationMs;
			Restarted?.Invoke(this);
		}

		var frameIndex = Math.Min(m_bitmaps.Length - 1, (int)(m_positionMs / m_frameDurationMs));
		if (frameIndex != m_lastFrameIndex)
		{
			m_bitmapData.Bitmap = m_bitmaps[frameIndex];
			m_bitmapData.fireDataChange();
			m_lastFrameIndex = frameIndex;
		}
	}


	public void restart()
	{
		m_isPlaying = false;
		m_bitmapTransformSource?.evaluate();
		m_positionMs = 0;
	}


	public void stop()
	{
		m_isPlaying = false;
		m_positionMs = 0;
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
		return Output;
	}


	public void releaseNotNeededOutputs(List<Size> remainingOutputSizes)
	{
	}


	/// <summary>
	/// Errors while disposing bitmaps are swallowed so the fields are still cleared.
	/// </summary>
	public void Dispose()
	{
		m_status.clear();
		try
		{
			if (m_bitmaps != null)
			{
				foreach (var bitmap in m_bitmaps)
					bitmap.Dispose();
			}
		}
		catch {}

		m_bitmaps = null!;
		m_thumbnail = null;
	}


	public void setFrameRateLimiter(FrameRateLimiter limiter)
	{
	}

}
