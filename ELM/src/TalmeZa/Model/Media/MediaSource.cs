/*
 * Declares the media source kinds and the contract every media source implements. The contract
 * covers identity, status and error recovery, and events for thumbnail, size and restart changes.
 * It also covers playback control, audio mute and frame output. Frame data comes either from
 * Output or from acquireOutput and releaseOutput, which both take a width and a height. Sources
 * are disposable.
 */
using DirectShowLib;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

namespace TalmeZa.Model.Media
{
	/// <summary>
	/// Each handler delegate receives only the source that raised the event.
	/// </summary>
	public delegate void MediaSourceRestartedHandler(MediaSource source);
	public delegate void MediaSourceThumbnailChangeHandler(MediaSource source);
	public delegate void MediaSourceDimensionsChangeHandler(MediaSource source);

	/// <summary>
	/// No explicit values are given, so image is 0 and ndi is 6.
	/// </summary>
	public enum MediaSourceType
	{
		image,
		video,
		live,
		text,
		animation,
		spout,
		ndi
	}

	/// <summary>
	/// Also numbered implicitly, from capture at 0 to file at 3.
	/// </summary>
	public enum MediaSourceSubType
	{
		capture,
		streamMJPEG,
		streamJPEG,
		file
	};

	public interface MediaSource : IDisposable
	{
		string Name
		{
			get;
		}

		string FilePath
		{
			get;
		}

		MediaSourceType Type
		{
			get;
		}

		MediaSourceSubType SubType
		{
			get;
		}

		SubsystemStatus Status
		{
			get;
		}

		bool IsErrorRecoverable
		{
			get;
		}

		event MediaSourceThumbnailChangeHandler ThumbnailChange;
		event MediaSourceDimensionsChangeHandler DimensionsChange;
		event MediaSourceRestartedHandler Restarted;

		BitmapSource Thumbnail
		{
			get;
		}

		System.Drawing.Size Dimensions
		{
			get;
		}

		int DurationMs
		{
			get;
		}

		/// <summary>
		/// Implementations must keep this exact spelling to satisfy the interface; configure is
		/// paired with it.
		/// </summary>
		bool CanConfigue
		{
			get;
		}

		void configure();

		double PlayRate
		{
			get;
			set;
		}

		double PlayActivation
		{
			get;
			set;
		}

		bool HasAudio
		{
			get;
		}

		bool AudioMuted
		{
			get;
			set;
		}

		int PositionMs
		{
			get;
		}

		void play();
		void restart();
		void stop();

		bool IsPlaying
		{
			get;
		}

		void setFrameRateLimiter(FrameRateLimiter limiter);

		BitmapData Output
		{
			get;
		}

		/// <summary>
		/// Takes the requested output width and height; releaseOutput takes the same pair of
		/// parameters.
		/// </summary>
		BitmapData acquireOutput(int width, int height);

		void releaseOutput(int width, int height);
	}
}
