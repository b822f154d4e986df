using NAudio.Wave;
using System;
using System.Collections.Generic;

namespace LE2.Model.Sound
{
	/// <summary>
	/// Captures one input channel of an ASIO driver; one instance serves whichever driver is
	/// chosen, so its channel names can be read before capture starts.
	/// </summary>
	public class ASIORecorder
		: Recorder
	{
		public string[] Drivers { get { return AsioOut.GetDriverNames(); } }

		/// <summary>
		/// The driver opened by refresh() and start().
		/// </summary>
		public string? Driver { get; set; }

		/// <summary>
		/// Input channel names of the driver, as read by the last refresh().
		/// </summary>
		public List<string> Channels { get { return m_channels; } }

		public override string Name { get { return Driver ?? ""; } }

		public override event Recorder.SamplesAvailableHandler? SamplesAvailable;
		public override event Recorder.FormatChangedHandler? FormatChanged;

		public override int SampleRate { get { return m_sampleRate; } }
		public override int SamplesPerEvent { get { return m_samplesPerEvent; } }

		/// <summary>
		/// Reads the driver's input channel names; a driver that cannot be opened leaves the list
		/// empty and its error in Status.
		/// </summary>
		public void refresh()
		{
			m_channels = new List<string>();
			if ( string.IsNullOrEmpty( Driver ) || m_asio != null )
			{
				return;
			}
			try
			{
				using ( var asio = new AsioOut( Driver ) )
				{
					for ( int i = 0; i < asio.DriverInputChannelCount; ++i )
					{
						m_channels.Add( asio.AsioInputChannelName( i ) );
					}
				}
				Status.clearError();
			}
			catch ( Exception ex )
			{
				Status.Error = new ELM.Model.SubsystemStatus.Event(
					ELM.Model.SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					"ASIO driver could not be opened: " + Driver,
					ex );
			}
		}

		public override string getChannelName( int channel )
		{
			return channel >= 0 && channel < m_channels.Count ? m_channels[channel] : "";
		}

		public override void start( int channel )
		{
			try
			{
				var asio = new AsioOut( Driver );
				asio.InputChannelOffset = channel;
				// The first rate the driver takes, in the order the other recorders prefer.
				int rate = Array.Find( s_sampleRates, asio.IsSampleRateSupported );
				if ( rate == 0 )
				{
					asio.Dispose();
					throw new Exception( "Sample rate not supported by sound device." );
				}
				asio.InitRecordAndPlayback( null, 1, rate );
				m_sampleRate = rate;
				m_samplesPerEvent = asio.FramesPerBuffer;
				m_samples = new float[m_samplesPerEvent];
				m_channel = channel;
				asio.AudioAvailable += m_asio_AudioAvailable;
				m_asio = asio;
				asio.Play();
				Status.clearError();
				FormatChanged?.Invoke();
			}
			catch ( Exception ex )
			{
				Status.setErrorAndThrow( new ELM.Model.SubsystemStatus.Event(
					ELM.Model.SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					"ASIO recording failed; driver : " + Driver,
					ex ) );
			}
		}

		public override void stop( int channel )
		{
			var asio = m_asio;
			if ( asio != null )
			{
				asio.AudioAvailable -= m_asio_AudioAvailable;
				try
				{
					asio.Stop();
					asio.Dispose();
				}
				catch { }
				m_asio = null;
			}
			Status.clearError();
		}

		private void m_asio_AudioAvailable( object? sender, AsioAudioAvailableEventArgs e )
		{
			// One channel is recorded, so the interleaved samples are that channel's samples.
			if ( m_samples == null || m_samples.Length < e.SamplesPerBuffer )
			{
				m_samples = new float[e.SamplesPerBuffer];
			}
			int nbSamples = e.GetAsInterleavedSamples( m_samples );
			SamplesAvailable?.Invoke( m_channel, nbSamples, m_samples );
		}

		private static readonly int[] s_sampleRates = [48000, 44100, 22050, 11025];

		private List<string> m_channels = new List<string>();
		private AsioOut? m_asio;
		private float[]? m_samples;
		private int m_sampleRate;
		private int m_samplesPerEvent;
		private int m_channel;
	}
}
