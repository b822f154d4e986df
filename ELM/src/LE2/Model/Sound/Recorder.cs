using ELM.Model;
using System;

namespace LE2.Model.Sound
{
	/// <summary>
	/// Common contract for audio sources: start and stop capture, and deliver mono float blocks
	/// through SamplesAvailable.
	/// </summary>
	public abstract class Recorder
	{
		public abstract string Name { get; }
		public abstract int SampleRate { get; }
		public abstract int SamplesPerEvent { get; }

		public abstract void start( int channel );
		public abstract void stop( int channel );

		public delegate void SamplesAvailableHandler( int channel,
			int nbSamples,
			float[] samples );
		public abstract event Recorder.SamplesAvailableHandler? SamplesAvailable;
		public delegate void FormatChangedHandler();
		public abstract event Recorder.FormatChangedHandler? FormatChanged;

		public virtual string getChannelName( int channel )
		{
			return "";
		}

		public SubsystemStatus Status { get { return m_status; } }

		/// <summary>
		/// Compute buffer length in milliseconds of recorded samples.
		/// </summary>
		/// <param name="bufferLength">buffer length (number of samples).</param>
		/// <param name="sampleRate">Input sample rate in Hz.</param>
		/// <returns>Buffer length in milliseconds.</returns>
		protected int computeMsForBufferLength( int bufferLength, int sampleRate )
		{
			// The +1 rounds up. Example: 4096 samples at 48000 Hz is 85.3 ms, giving 86.
			return (int)( (double)bufferLength / sampleRate * 1000 ) + 1;
		}

		/// <summary>
		/// Computes the WASAPI latency to discards samples when buffers overflow.
		/// </summary>
		/// <param name="fullBufferMs">Result of computeMsForBufferLength()</param>
		/// <param name="minBufferMs">minimal length in ms</param>
		/// <returns>WASAPI latency.</returns>
		protected int computeBestBufferMsForPartialSpectrum( int fullBufferMs,
			int minBufferMs )
		{
			// A quarter of the full buffer, but never below the minimum. Example: 86 ms with a
			// minimum of 25 gives 25.
			return Math.Max( minBufferMs, fullBufferMs / 4 );
		}

		/// <summary>
		/// Find the best power of 2 FFT length for specified sample rate, aiming at
		/// a buffer duration of about 70ms.
		/// </summary>
		/// <param name="sampleRate">Input sample rate in Hz.</param>
		/// <param name="minLength">Minimal buffer length.</param>
		/// <param name="maxLength">Maximal buffer length.</param>
		/// <returns>Best FFT length.</returns>
		protected int getBestFFTLengthForSampleRate( int sampleRate,
			int minLength,
			int maxLength )
		{
			var result = maxLength;
			var best = result;
			var minError = 99999;
			var fftTime = 9999;
			// Halves from maxLength until a buffer lasts 5 ms or less, keeping the length nearest
			// 70 ms within the bounds. Example at 22050 Hz: 2048 samples is 92 ms and 1024 is 46
			// ms, so 2048 wins.
			while ( fftTime > 5 ) // min = 5ms
			{
				fftTime = (int)( (double)result / sampleRate * 1000 );
				var error = Math.Abs( fftTime - 70 ); // 70ms => about 14Hz resolution
				if ( fftTime > 5
					&& error < minError
					&& result >= minLength
					&& result <= maxLength )
				{
					minError = error;
					best = result;
				}
				result = result / 2;
			}
			return best;
		}

		private bool isPowerOfTwo( int v )
		{
			var value = Math.Log( v, 2 );
			var intValue = Math.Floor( value );
			return value == intValue;
		}

		SubsystemStatus m_status = new SubsystemStatus();
	}
}
