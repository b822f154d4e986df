using ELM.Model;
using NAudio.Wave;
using System;
using System.Collections.Generic;

namespace LE2.Model.Sound
{
	/// <summary>
	/// Captures one input channel of an ASIO driver through NAudio and delivers each driver buffer
	/// as a block of float samples, tagged with that channel.
	/// </summary>
	public class ASIORecorder
		: Recorder
	{
		public override string Name { get { return Driver ?? ""; } }

		public override event Recorder.SamplesAvailableHandler? SamplesAvailable;
		public override event Recorder.FormatChangedHandler? FormatChanged;

		public override int SampleRate { get { return m_sampleRate; } }
		public override int SamplesPerEvent { get { return m_bufferLength; } }

		/// <summary>
		/// The installed ASIO drivers.
		/// </summary>
		public string[] Drivers { get { return AsioOut.GetDriverNames(); } }

		/// <summary>
		/// The driver that refresh and start open.
		/// </summary>
		public string? Driver { get; set; }

		/// <summary>
		/// Input channel names of Driver as the last refresh read them.
		/// </summary>
		public List<string> Channels { get { return m_channels; } }

		/// <summary>
		/// Opens Driver to read its input channel names; a driver that cannot be opened leaves
		/// no channels and an error in Status.
		/// </summary>
		public void refresh()
		{
			var channels = new List<string>();
			try
			{
				using ( var asio = new AsioOut( Driver ) )
				{
					for ( int i = 0; i < asio.DriverInputChannelCount; ++i )
					{
						channels.Add( asio.AsioInputChannelName( i ) );
					}
				}
				Status.clearError();
			}
			catch ( Exception ex )
			{
				Status.Error = new SubsystemStatus.Event(
					SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					"ASIO driver could not be opened: " + Driver,
					ex );
			}
			m_channels = channels;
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
				int sampleRate = Array.Find( s_sampleRatesByPreference, asio.IsSampleRateSupported );
				if ( sampleRate == 0 )
				{
					asio.Dispose();
					throw new Exception( "Sample rate not supported by ASIO driver." );
				}
				asio.InputChannelOffset = channel;
				// Record only: no playback source, one input channel.
				asio.InitRecordAndPlayback( null, 1, sampleRate );

				m_channel = channel;
				m_sampleRate = sampleRate;
				m_bufferLength = asio.FramesPerBuffer;
				m_samples = new float[m_bufferLength];
				m_asio = asio;
				m_asio.AudioAvailable += m_asio_AudioAvailable;
				m_asio.DriverResetRequest += m_asio_DriverResetRequest;
				m_asio.Play();
				Status.clearError();
			}
			catch ( Exception ex )
			{
				Status.setErrorAndThrow( new SubsystemStatus.Event(
					SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					"ASIO recording failed.",
					ex ) );
			}
		}

		public override void stop( int channel )
		{
			if ( m_asio != null )
			{
				m_asio.AudioAvailable -= m_asio_AudioAvailable;
				m_asio.DriverResetRequest -= m_asio_DriverResetRequest;
				try { m_asio.Stop(); m_asio.Dispose(); }
				catch { }
				m_asio = null;
			}
			Status.clearError();
		}

		private void m_asio_AudioAvailable( object? sender, AsioAudioAvailableEventArgs e )
		{
			// One recorded channel, so the interleaved samples are that channel's samples.
			if ( m_samples == null || m_samples.Length < e.SamplesPerBuffer )
			{
				m_samples = new float[e.SamplesPerBuffer];
			}
			int nbSamples = e.GetAsInterleavedSamples( m_samples );
			SamplesAvailable?.Invoke( m_channel, nbSamples, m_samples );
		}

		/// <summary>
		/// The driver asks to be reset when its buffer size or sample rate changes; listeners
		/// reconnect to pick up the new format.
		/// </summary>
		private void m_asio_DriverResetRequest( object? sender, EventArgs e )
		{
			FormatChanged?.Invoke();
		}

		private static readonly int[] s_sampleRatesByPreference = [48000, 44100];

		private AsioOut? m_asio;
		private List<string> m_channels = new List<string>();
		private int m_channel;
		private int m_sampleRate;
		private int m_bufferLength;
		private float[]? m_samples;
	}
}
