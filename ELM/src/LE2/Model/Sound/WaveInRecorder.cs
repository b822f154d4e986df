/*
 * Records from a numbered wave-in device with WaveInEvent, as 16-bit PCM in the first rate and
 * channel count the device supports, and converts each block to mono floats near [-1, 1] for
 * SamplesAvailable. start picks the format, sizes the buffer and attaches the mono or stereo
 * converter. stop detaches the handlers and disposes the device. When recording stops by itself,
 * the recorder stops, keeps any error in Status and retries every five seconds on the UI
 * dispatcher while the device at the same number still reports the same product name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using NAudio.Wave;
using System;
using System.Windows;
using System.Windows.Threading;

namespace LE2.Model.Sound
{
	public class WaveInRecorder
		: Recorder
	{
		public WaveInRecorder( int deviceNumber, string name )
		{
			m_name = name;
			m_deviceNumber = deviceNumber;
		}

		public override string Name { get { return m_name; } }

		public override event Recorder.SamplesAvailableHandler? SamplesAvailable;
		public override event Recorder.FormatChangedHandler? FormatChanged;

		public override int SampleRate { get { return m_sampleRate; } }
		public override int SamplesPerEvent { get { return m_bufferLength; } }

		public override void start( int channel )
		{
			try
			{
				var capture = new WaveInEvent();
				capture.DeviceNumber = m_deviceNumber;

				var mic_capabilities
					= WaveInEvent.GetCapabilities( m_deviceNumber );

				var (selectedSampleRate, selectedNbChannels) =
					getCompatibleSampleRate( mic_capabilities );

				if ( selectedSampleRate == -1 )
				{
					throw new Exception(
						"Sample rate not supported by sound device." );
				}

				capture.WaveFormat = new WaveFormat( selectedSampleRate,
													16, //	16bit samples, 
													selectedNbChannels );

				// Example at 44100 Hz: 4096 samples last about 92 ms, closest to the 70 ms target,
				// so the buffer holds 4096 samples and capture blocks are max(25, 93 / 4) = 25 ms,
				// about 1102 frames each.
				var fftLength = getBestFFTLengthForSampleRate( selectedSampleRate,
						0,
						8192 );
				m_samples = new float[fftLength];

				//	set ms to get complete spectrum
				var ms = computeMsForBufferLength( fftLength, selectedSampleRate );
				//	reduce ms if complete spectrum is not required
				ms = computeBestBufferMsForPartialSpectrum(
					ms,
					Math.Min( ms, 25 ) ); //	min=0.025s => 40Hz

				capture.BufferMilliseconds = ms;

				m_bufferLength = fftLength;
				m_sampleRate = selectedSampleRate;
				m_nbChannels = selectedNbChannels;
				m_waveIn = capture;
				// The converter is chosen once here from the channel count; stop removes both, so
				// whichever one was attached is detached.
				if ( m_nbChannels == 1 )
				{
					m_waveIn.DataAvailable +=
						new EventHandler<WaveInEventArgs>(
							m_waveInMono_DataAvailable );
				}
				else
				{
					m_waveIn.DataAvailable +=
						new EventHandler<WaveInEventArgs>(
							m_waveInStereo_DataAvailable );
				}
				m_waveIn.RecordingStopped +=
					new EventHandler<StoppedEventArgs>(
						m_waveIn_RecordingStopped );
				// If start fails, the half-built device is dropped and disposed, then the
				// exception is rethrown to be wrapped by the outer catch.
				try { m_waveIn.StartRecording(); }
				catch
				{
					m_waveIn = null;
					try { capture.Dispose(); }
					catch { }
					throw;
				}
				Status.clearError();
			}
			catch ( Exception ex )
			{
				Status.setErrorAndThrow( new ELM.Model.SubsystemStatus.Event(
					ELM.Model.SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					"Microphone recording failed.",
					ex ) );
			}
		}

		public override void stop( int channel )
		{
			if ( m_waveIn != null )
			{
				m_waveIn.DataAvailable -=
					new EventHandler<WaveInEventArgs>( m_waveInMono_DataAvailable );
				m_waveIn.DataAvailable -=
					new EventHandler<WaveInEventArgs>( m_waveInStereo_DataAvailable );
				m_waveIn.RecordingStopped -=
					new EventHandler<StoppedEventArgs>( m_waveIn_RecordingStopped );
				try { m_waveIn.Dispose(); }
				catch { }
				m_waveIn = null;
			}
			Status.clearError();
			m_retryTimer?.Stop();
		}

		/// <summary>
		/// Both arrays are read by the same index, so entry i of the first gives the rate and
		/// channel count of format i in the second. Stereo comes before mono and higher rates
		/// before lower; (-1, 1) means nothing matched.
		/// </summary>
		private (int, int) getCompatibleSampleRate(
			WaveInCapabilities mic_capabilities )
		{
			(int, int)[] sampleRatesByPreference = [
				(48000,2),
				(44100,2),
				(22050,2),
				(11025,2),
				(48000,1),
				(44100,1),
				(22050,1),
				(11025,1)];

			SupportedWaveFormat[] supportedFormatsByPreference = [
				SupportedWaveFormat.WAVE_FORMAT_48S16, //	48000/16/2
				SupportedWaveFormat.WAVE_FORMAT_44S16, //	44100/16/2
				SupportedWaveFormat.WAVE_FORMAT_2S16, //	22050/16/2
				SupportedWaveFormat.WAVE_FORMAT_1S16, //	11025/16/2
				SupportedWaveFormat.WAVE_FORMAT_48M16, //	48000/16/1
				SupportedWaveFormat.WAVE_FORMAT_44M16, //	44100/16/1
				SupportedWaveFormat.WAVE_FORMAT_2M16, //	22050/16/1
				SupportedWaveFormat.WAVE_FORMAT_1M16, //	11025/16/1
				];

			var selectedFormat = default( SupportedWaveFormat );
			for ( int i = 0; i < supportedFormatsByPreference.Length; ++i )
			{
				selectedFormat = supportedFormatsByPreference[i];
				if ( mic_capabilities.SupportsWaveFormat( selectedFormat ) )
				{
					return sampleRatesByPreference[i];
				}
			}
			return (-1, 1);
		}

		private void m_waveIn_RecordingStopped( object? sender, StoppedEventArgs e )
		{
			ELM.Model.SubsystemStatus.Event? exc = null;
			if ( m_waveIn != null && e.Exception != null )
			{
				exc = new ELM.Model.SubsystemStatus.Event(
					ELM.Model.SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					"Microphone recording failed; device : " + m_name,
					e.Exception );
			}

			stop( 0 );

			// This is assigned after stop, which clears the status, so the error stays visible.
			if ( exc != null )
				Status.Error = exc;

			// A DispatcherTimer ticks on the thread of its dispatcher, so it is created and
			// started there rather than on the thread raising RecordingStopped.
			Application.Current.Dispatcher.BeginInvoke( () =>
			{
				if ( m_retryTimer == null )
				{
					m_retryTimer = new DispatcherTimer();
					m_retryTimer.Interval = TimeSpan.FromSeconds( 5 );
					m_retryTimer.Tick +=
						new EventHandler( M_retryTimer_Tick );
				}
				m_retryTimer?.Start();
			} );
		}

		private void M_retryTimer_Tick( object? sender, EventArgs e )
		{
			m_retryTimer!.Stop();
			if ( SamplesAvailable == null ) return;

			try
			{
				WaveInCapabilities mic_capabilities
					= WaveInEvent.GetCapabilities( m_deviceNumber );
				// The device at the saved number is restarted only if its product name still
				// equals m_name; otherwise nothing is started and the timer keeps waiting.
				if ( m_name == mic_capabilities.ProductName )
				{
					start( 0 );
				}
			}
			catch ( Exception )
			{
			}
			// Retries continue every five seconds until a start leaves m_waveIn set.
			if ( m_waveIn == null )
				m_retryTimer!.Start();
		}

		private void m_waveInMono_DataAvailable( object? sender, WaveInEventArgs e )
		{
			var byteBuffer = e.Buffer;
			var formattedBuffer = m_samples;
			var nbSamples = Math.Min( e.BytesRecorded / 2, formattedBuffer.Length );

			var index = 0;
			for ( var i = 0; i < nbSamples; ++i )
			{
				// Each little-endian 16-bit sample puts the high byte over the low one, and the
				// short cast restores the sign; 0xFF then 0x7F gives 32767, which maps to 1.0.
				var s = (short)( (byteBuffer[index + 1] << 8)
					| byteBuffer[index + 0] );
				formattedBuffer[i] = s / (float)short.MaxValue;
				++index;
				++index;
			}
			SamplesAvailable?.Invoke( 0, nbSamples, formattedBuffer );
		}

		private void m_waveInStereo_DataAvailable( object? sender, WaveInEventArgs e )
		{
			var byteBuffer = e.Buffer;
			var formattedBuffer = m_samples;
			//	/ 4 because 16 bits samples and 2 channels
			var nbSamples = Math.Min( e.BytesRecorded / 4, formattedBuffer.Length );

			var index = 0;
			for ( var i = 0; i < nbSamples; ++i )
			{
				var ls = (short)( (byteBuffer[index + 1] << 8)
					| byteBuffer[index + 0] );
				var rs = (short)( (byteBuffer[index + 3] << 8)
					| byteBuffer[index + 2] );
				// Left and right are added as int, so the sum cannot overflow a short, and
				// dividing by twice short.MaxValue averages and scales in one step.
				formattedBuffer[i] = (ls + rs) / (float)(2.0 * short.MaxValue);
				++index;
				++index;
				++index;
				++index;
			}
			SamplesAvailable?.Invoke( 0, nbSamples, formattedBuffer );
		}

		private int m_sampleRate = 22050;
		private int m_bufferLength = 256;
		private int m_nbChannels = 1;
		private int m_deviceNumber;
		private DispatcherTimer? m_retryTimer;

		private string m_name;
		private WaveInEvent? m_waveIn;
		private float[]? m_samples;
	}
}
