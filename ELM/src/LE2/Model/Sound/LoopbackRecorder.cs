/*
 * Captures whatever the default playback device is rendering, through a WASAPI loopback stream,
 * and turns each captured block into mono floats delivered through SamplesAvailable. start opens
 * the device, sizes the analysis buffer from its mix format and begins capture. stop tears down
 * the stream and the device-change subscription. When capture ends on its own, the recorder stops
 * itself, keeps any error in Status and retries start every five seconds on the UI dispatcher, as
 * long as someone still listens for samples.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.View;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;

namespace LE2.Model.Sound
{
	public class LoopbackRecorder
		: Recorder
	{
		/// <summary>
		/// The placeholder rate and length stay until start reads the real mix format; the device
		/// lookup here only sets the display name, and a missing endpoint is reported through
		/// Status.setErrorAndThrow.
		/// </summary>
		public LoopbackRecorder()
		{
			m_sampleRate = 22050;
			m_bufferLength = 256;
			m_name = "Loopback - no device";
			try
			{
				var defaultDevice_out = getDefaultAudioOutDevice();
				m_name = "Loopback - " + defaultDevice_out.FriendlyName;
			}
			catch ( Exception ex )
			{
				Status.setErrorAndThrow( new ELM.Model.SubsystemStatus.Event(
					ELM.Model.SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					"Loopback recorder not found.",
					ex ) );
			}
		}

		public override string Name { get { return m_name; } }

		public override event Recorder.SamplesAvailableHandler? SamplesAvailable;
		public override event Recorder.FormatChangedHandler? FormatChanged;

		public override int SampleRate { get { return m_sampleRate; } }
		public override int SamplesPerEvent { get { return m_bufferLength; } }

		public override void start ( int channel )
		{
			try
			{
				// The default endpoint is looked up again on every start, so a retry after a
				// default-device change captures the new device.
				var defaultDevice_out = getDefaultAudioOutDevice();

				m_name = defaultDevice_out.FriendlyName;
				var waveFormat = defaultDevice_out.AudioClient.MixFormat;

				// Registration comes before the format check and ignores repeats, so the retry
				// timer calling start again does not add a second callback.
				registerToLoopbackDeviceChange();
				// Only 32-bit samples with one or two channels get past this check, which matches
				// the two conversion paths in m_waveIn_DataAvailable.
				if ( waveFormat.BitsPerSample != 32
					|| waveFormat.Channels > 2 )
				{
					throw new Exception( "Loopback device bits per sample ("
						+ waveFormat.BitsPerSample.ToString()
						+ ") or encoding ("
						+ waveFormat.Encoding.ToString()
						+ ") or channels number ("
						+ waveFormat.Channels.ToString(
							CultureInfo.InvariantCulture ) );
				}

				m_sampleRate = waveFormat.SampleRate;
				m_format = waveFormat;
				// Example at 48000 Hz: 4096 samples last about 85 ms, the power of two closest to
				// 70 ms, so m_bufferLength becomes 4096 and the capture buffer below becomes
				// max(25, 86 / 4) = 25 ms.
				m_bufferLength = getBestFFTLengthForSampleRate( m_sampleRate,
														0,
														8192 );
				// One array is reused for every DataAvailable event and handed straight to
				// subscribers, so the next block overwrites its contents.
				m_samples = new float[m_bufferLength];

				//	set ms to get complete spectrum
				var ms = computeMsForBufferLength( m_bufferLength, m_sampleRate );
				//	reduce ms if complete spectrum is not required
				ms = computeBestBufferMsForPartialSpectrum(
					ms,
					Math.Min( ms, 25 ) ); //	min=0.025s => 40Hz

				m_capture = new WasapiCaptureLoopback( defaultDevice_out, ms );
				m_capture.DataAvailable +=
					new EventHandler<WaveInEventArgs>( m_waveIn_DataAvailable );
				m_capture.RecordingStopped +=
					new EventHandler<StoppedEventArgs>(
						m_waveIn_RecordingStopped );
				m_capture.StartRecording();
				Status.clearError();
			}
			catch ( Exception ex )
			{
				var message = "Loopback recording failed.";
				if ( ex.Message.Contains( HR_DEVICE_DISCONNECTED,
					StringComparison.Ordinal ) )
				{
					message += " (device disconnected)";
				}
				Status.setErrorAndThrow( new ELM.Model.SubsystemStatus.Event(
					ELM.Model.SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					message,
					ex ) );
			}
		}

		const string HR_DEVICE_DISCONNECTED = "0x88890004";

		public MMDevice getDefaultAudioOutDevice()
		{
			using ( var enumerator = new MMDeviceEnumerator() )
			{
				if ( !enumerator.HasDefaultAudioEndpoint( DataFlow.Render,
					Role.Multimedia ) )
					throw new Exception( Localizer.T( "Pa_SLoopbackRecorder_3",
														"No default audio endpoint" ) );

				return enumerator.GetDefaultAudioEndpoint( DataFlow.Render,
															Role.Multimedia );
			}
		}

		/// <summary>
		/// Endpoint notification sink that forwards only default-device changes for the render flow
		/// and multimedia role; every other notification is ignored.
		/// </summary>
		private class NotificationHandler
			: IMMNotificationClient
		{
			public event EventHandler<string>? DefaultLoopbackDeviceChanged;

			public void OnDefaultDeviceChanged( DataFlow flow,
				Role role,
				string defaultDeviceId )
			{
				if ( flow == DataFlow.Render )
				{
					if ( role == Role.Multimedia )
					{
						DefaultLoopbackDeviceChanged?.Invoke( this,
							defaultDeviceId );
					}
				}
			}

			public void OnDeviceAdded( string pwstrDeviceId )
			{
			}

			public void OnDeviceRemoved( string deviceId )
			{
			}

			public void OnDeviceStateChanged( string deviceId,
				DeviceState newState )
			{
			}

			public void OnPropertyValueChanged( string pwstrDeviceId,
				PropertyKey key )
			{
			}
		}

		private NotificationHandler? m_notificationHandler;

		private void registerToLoopbackDeviceChange()
		{
			if ( m_notificationHandler != null ) return;

			m_notificationHandler = new NotificationHandler();
			m_notificationHandler.DefaultLoopbackDeviceChanged +=
				notificationHandler_DefaultLoopbackDeviceChanged;
			using ( var enumerator = new MMDeviceEnumerator() )
			{
				enumerator.RegisterEndpointNotificationCallback(
					m_notificationHandler );
			}
		}

		private void unregisterToLoopbackDeviceChange()
		{
			if ( m_notificationHandler == null ) return;

			m_notificationHandler.DefaultLoopbackDeviceChanged -=
				notificationHandler_DefaultLoopbackDeviceChanged;
			using ( var enumerator = new MMDeviceEnumerator() )
			{
				enumerator.UnregisterEndpointNotificationCallback(
					m_notificationHandler );
			}
			m_notificationHandler = null;
		}

		/// <summary>
		/// The new device id is not passed on, because FormatChanged carries no arguments.
		/// </summary>
		private void notificationHandler_DefaultLoopbackDeviceChanged(
			object? sender, string deviceId )
		{
			FormatChanged?.Invoke();
		}

		public override void stop( int channel )
		{
			m_retryTimer?.Stop();

			if ( m_capture != null )
			{
				try
				{
					// Handlers are detached before Dispose, and exceptions from teardown are
					// swallowed so stop still goes on to unregister and clear the status.
					m_capture.DataAvailable -=
						new EventHandler<WaveInEventArgs>(
							m_waveIn_DataAvailable );
					m_capture.RecordingStopped -=
						new EventHandler<StoppedEventArgs>(
							m_waveIn_RecordingStopped );
					m_capture.Dispose();
				}
				catch { }
				m_capture = null;
			}

			try
			{
				unregisterToLoopbackDeviceChange();
			}
			catch { }

			Status.clearError();
		}

		private void m_waveIn_RecordingStopped( object? sender, StoppedEventArgs e )
		{
			if ( m_capture != null )
			{
				// Stop events from an earlier capture object are ignored. When m_capture is
				// already null, this check is skipped and no error is built, yet a retry is still
				// scheduled.
				if ( sender != (object?)m_capture ) return;
			}

			ELM.Model.SubsystemStatus.Event? exc = null;
			if ( m_capture != null && e.Exception != null )
			{
				var message = "Loopback recording failed; device : " + m_name;
				if ( e.Exception.Message.Contains( HR_DEVICE_DISCONNECTED,
					StringComparison.Ordinal ) )
				{
					message += " (disconnected)";
				}
				exc = new ELM.Model.SubsystemStatus.Event(
					ELM.Model.SubsystemStatus.EventClass.DEVICE_INACTIVE_ERROR,
					message,
					e.Exception );
			}

			// stop clears the status, so the error is assigned only afterwards to keep it visible.
			stop( 0 );

			if ( exc != null )
				Status.Error = exc;

			// A DispatcherTimer ticks on the thread of its dispatcher, so the timer is created and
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
			// With no SamplesAvailable subscriber, the retries end here.
			if ( SamplesAvailable == null ) return;

			try
			{
				start( 0 );
			}
			catch ( Exception )
			{
			}
			// start clears the status on success, so an error that remains means another attempt
			// in five seconds.
			if ( Status.HasErrors ) m_retryTimer!.Start();
		}

		private void m_waveIn_DataAvailable( object? sender, WaveInEventArgs e )
		{
			var byteBuffer = e.Buffer;
			var formattedBuffer = m_samples;
			// Example: 32-bit stereo gives 4-byte samples and 8-byte frames, so 9600 bytes yield
			// 1200 frames, capped at the buffer length.
			var bytesPerSample = m_format.BitsPerSample / 8;
			var frameSize = bytesPerSample * m_format.Channels;
			var nbSamples = Math.Min( e.BytesRecorded / frameSize,
				formattedBuffer.Length );

			var index = 0;
			if ( m_format.BitsPerSample == 32 && m_format.Channels == 2 )
			{
				for ( var i = 0; i < nbSamples; ++i )
				{
					var ls = BitConverter.ToSingle( byteBuffer, index ); // left channel
					index += bytesPerSample;
					var rs = BitConverter.ToSingle( byteBuffer, index ); // right channel
					index += bytesPerSample;
					formattedBuffer[i] = (float)( ( ls + rs ) / 2.0 );
				}
			}
			else if ( m_format.BitsPerSample == 32 && m_format.Channels == 1 )
			{
				for ( var i = 0; i < nbSamples; ++i )
				{
					var ls = BitConverter.ToSingle( byteBuffer, index );
					index += bytesPerSample;
					formattedBuffer[i] = ls;
				}
			}
			// nbSamples tells subscribers how much of the shared array is valid; SamplesPerEvent
			// reports the full length, and a single block can fall short of it.
			SamplesAvailable?.Invoke( 0, nbSamples, formattedBuffer );
		}

		private string m_name;

		private WasapiCaptureLoopback? m_capture;
		private int m_sampleRate;
		private int m_bufferLength;
		private float[]? m_samples;
		private WaveFormat? m_format;
		private DispatcherTimer? m_retryTimer;

		private class WasapiCaptureLoopback
			: NAudio.CoreAudioApi.WasapiCapture
		{
			/// <summary>
			/// Loopback capture needs shared mode. The device mix format becomes the capture
			/// format, the same format start checked.
			/// </summary>
			public WasapiCaptureLoopback( MMDevice device,
				int captureBufferDurationMs )
				: base( device, false, captureBufferDurationMs )
			{
				ShareMode = AudioClientShareMode.Shared;
				WaveFormat = device.AudioClient.MixFormat;
			}

			protected override AudioClientStreamFlags GetAudioClientStreamFlags()
			{
				return AudioClientStreamFlags.Loopback;
			}
		}
	}
}
