using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using LE2.Model.Sound;

namespace ELM.Model.Audio {
	/// <summary>
	/// The app's audio input — a choice of audio device (audio loopback, a
	/// WaveIn line-in, or an ASIO device) that feeds the shader FFT analyser
	/// and the <see cref="AudioBeatEngine"/>. All captured audio passes
	/// through this one node, so its
	/// automatic-gain / volume settings apply to everything it feeds.
	/// </summary>
	public sealed class AudioInput : IDisposable {
		public enum EKind { Loopback, WaveIn, Asio }

		public sealed class Device {
			public Device(EKind kind, string name, int deviceIndex = 0, string asioDriver = null) {
				Kind = kind;
				Name = name;
				DeviceIndex = deviceIndex;
				AsioDriver = asioDriver;
			}

			public EKind Kind { get; }
			public string Name { get; }
			/// <summary>
			/// Used only for WaveIn devices. AsioDriver is used only for ASIO devices.
			/// </summary>
			public int DeviceIndex { get; }
			public string AsioDriver { get; }

			/// <summary>Stable identifier persisted in preferences.</summary>
			public string Key => Kind switch {
				EKind.Loopback => awe.jlw(717345),
				EKind.WaveIn => awe.jlw(717371) + Name,
				EKind.Asio => awe.jlw(717315) + AsioDriver,
				_ => awe.jlw(717345)
			};

			public override string ToString() {
				return Name;
			}
		}

		readonly SubsystemStatus m_status = new SubsystemStatus();
		readonly ObservableCollection<Device> m_devices =
			new ObservableCollection<Device>();

		readonly LE2.Model.Sound.ASIORecorder m_asioRecorder;
		readonly object m_captureLock = new object();

		Recorder m_recorder;
		int m_channel;
		Device m_selected = new Device(EKind.Loopback,
			awe.jlw(627495));
		/// <summary>
		/// This is a placeholder until the first connect, which replaces it with one matching the
		/// device's format.
		/// </summary>
		ShaderAudioAnalyser m_analyser = new ShaderAudioAnalyser(48000, 4096);
		readonly AudioBeatEngine m_beatEngine = new AudioBeatEngine(48000);
		float[] m_gainedBlock;
		bool m_autoGain = true;
		double m_volumeDB = -15.0;
		long m_lastSampleTicks;
		bool m_started;
		bool m_disposed;
		List<string> m_asioChannels = new List<string>();
		int m_asioChannel;

		public AudioInput() {
			m_asioRecorder = new LE2.Model.Sound.ASIORecorder();
			m_analyser.AutoGain = m_autoGain;
			m_analyser.VolumeDB = m_volumeDB;
			refreshDevices();
		}

		public ReadOnlyObservableCollection<Device> Devices {
			// Each get returns a new read-only wrapper over the same live collection, so it
			// reflects later refreshes.
			get { return new ReadOnlyObservableCollection<Device>(m_devices); }
		}

		public Device SelectedDevice {
			get { return m_selected; }
		}

		public event EventHandler DeviceChanged;
		public event EventHandler StateChanged;

		/// <summary>Rebuilds the device list.</summary>
		public void refreshDevices() {
			m_devices.Clear();
			m_devices.Add(new Device(EKind.Loopback,
				awe.jlw(629738)));
			try {
				int count = NAudio.Wave.WaveInEvent.DeviceCount;
				for (int i = 0; i < count; i++) {
					var caps = NAudio.Wave.WaveInEvent.GetCapabilities(i);
					string name = !string.IsNullOrWhiteSpace(caps.ProductName)
						? caps.ProductName
						: awe.jlw(629717) + (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
					m_devices.Add(new Device(EKind.WaveIn, name, i));
				}
			} catch (Exception e) {
				Diagnostics.Log.Error(awe.jlw(629668), e);
			}

			try {
				string[] drivers = m_asioRecorder.Drivers ?? Array.Empty<string>();
				foreach (string d in drivers) {
					if (string.IsNullOrWhiteSpace(d))
						continue;
					m_devices.Add(new Device(EKind.Asio, awe.jlw(685127) + d, 0, d));
				}
			} catch (Exception e) {
				Diagnostics.Log.Error(awe.jlw(685134), e);
			}

			// Loopback is always added first, so index 0 exists even when WaveIn or ASIO
			// enumeration throws. A vanished selection is replaced only while running; when
			// stopped, the stale selection is kept.
			if (findByKey(m_selected.Key) == null && m_started) {
				select(m_devices[0]);
			}
		}

		/// <summary>
		/// Channels of the ASIO device last connected, as reported by its
		/// driver.
		/// </summary>
		public IReadOnlyList<string> AsioChannels {
			get { return m_asioChannels; }
		}

		/// <summary>
		/// Channel of the ASIO device that is analysed; ignored for other
		/// device kinds. Takes effect immediately while that ASIO device is
		/// running.
		/// </summary>
		public int AsioChannel {
			get { return m_asioChannel; }
			set {
				// Negative values are ignored. Values too large for the driver are clamped to 0 at
				// the next connect.
				if (value == m_asioChannel || value < 0)
					return;
				m_asioChannel = value;
				if (m_started && m_selected.Kind == EKind.Asio) {
					connect();
				}
			}
		}

		/// <summary>
		/// Exact, case-sensitive match. The first device with the key wins.
		/// </summary>
		Device findByKey(string key) {
			foreach (var device in m_devices) {
				if (string.Equals(device.Key, key, StringComparison.Ordinal))
					return device;
			}
			return null;
		}

		/// <summary>
		/// Selects a device, reconnecting the capture if running. Raises
		/// <see cref="DeviceChanged"/>.
		/// </summary>
		public void select(Device device) {
			if (device == null)
				return;
			m_selected = device;
			if (m_started) {
				connect();
			}
			DeviceChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Test seam: overrides recorder creation.</summary>
		internal Func<Device, (Recorder recorder, int channel)> RecorderFactory {
			get; set;
		}

		public bool IsConnected {
			get { return m_recorder != null; }
		}

		public bool IsActive {
			get {
				var last = System.Threading.Interlocked.Read(ref m_lastSampleTicks);
				// Active means a block arrived within the last second.
				return last != 0 && DateTime.UtcNow.Ticks - last < TimeSpan.TicksPerSecond;
			}
		}

		public SubsystemStatus Status {
			get { return m_status; }
		}

		/// <summary>Starts capture of the selected device.</summary>
		public void start() {
			m_started = true;
			m_beatEngine.Start();
			connect();
		}

		/// <summary>Stops capture.</summary>
		public void stop() {
			m_started = false;
			disconnect();
			m_beatEngine.Stop();
			StateChanged?.Invoke(this, EventArgs.Empty);
		}

		void connect() {
			// Stop any current capture first, so that a reconnect never leaves two recorders
			// delivering samples into the same analyser.
			disconnect();
			// Only set once start() has succeeded, so the failure path stops just a recorder that
			// actually began capturing.
			Recorder started = null;
			int startedChannel = 0;
			Recorder recorder;
			int channel;
			try {
				channel = 0;
				if (RecorderFactory != null) {
					var made = RecorderFactory(m_selected);
					recorder = made.recorder;
					channel = made.channel;
				} else if (m_selected.Kind == EKind.WaveIn) {
					recorder = new WaveInRecorder(m_selected.DeviceIndex, m_selected.Name);
				} else if (m_selected.Kind == EKind.Asio) {
					m_asioRecorder.Driver = m_selected.AsioDriver;
					m_asioRecorder.refresh();
					m_asioChannels = m_asioRecorder.Channels ?? new List<string>();
					// A saved or previously chosen channel can exceed what this driver reports; it
					// falls back to the first channel rather than failing.
					if (m_asioChannel >= m_asioChannels.Count)
						m_asioChannel = 0;
					recorder = m_asioRecorder;
					channel = m_asioChannel;
				} else {
					recorder = new LoopbackRecorder();
				}

				recorder.start(channel);
				started = recorder;
				startedChannel = channel;
				if (recorder.Status.HasErrors)
					throw new Exception(recorder.Status.ToString());
				// fail early when the device does not deliver usable audio —
				// otherwise the analyser reports "connected" while nothing
				// ever drives it.
				if (recorder.SampleRate <= 0 || recorder.SamplesPerEvent < 2) {
					throw new Exception(
						awe.jlw(680975) + recorder.SampleRate +
						awe.jlw(683044) + recorder.SamplesPerEvent + awe.jlw(676681));
				}

				// The recorder, channel and a fresh analyser sized to the device's rate and block
				// length are published together. The sample callback then never pairs one
				// recorder's samples with another's analyser.
				lock (m_captureLock) {
					m_recorder = recorder;
					m_channel = channel;
					m_analyser = new ShaderAudioAnalyser(recorder.SampleRate, recorder.SamplesPerEvent) {
						AutoGain = m_autoGain,
						VolumeDB = m_volumeDB
					};
				}
				// Handlers are attached only after m_recorder is published, because
				// onSamplesAvailable drops samples while m_recorder is null.
				recorder.SamplesAvailable += onSamplesAvailable;
				recorder.FormatChanged += onFormatChanged;
				m_status.clearError();
			} catch (Exception e) {
				m_status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error,
					awe.jlw(676662) + m_selected.Name, e);
				// On failure IsConnected reports false, and Status carries the error until the
				// next successful connect.
				lock (m_captureLock) {
					m_recorder = null;
				}
				try {
					started?.stop(startedChannel);
				} catch {
					/* best effort */
				}
			}
			StateChanged?.Invoke(this, EventArgs.Empty);
		}

		void disconnect() {
			Recorder recorder;
			int channel;
			// Clearing m_recorder under the lock makes late callbacks from the old recorder return
			// early. Unsubscribing and stopping happen outside the lock, so a callback blocked on
			// it cannot deadlock the stop.
			lock (m_captureLock) {
				recorder = m_recorder;
				channel = m_channel;
				m_recorder = null;
			}
			if (recorder == null)
				return;
			try {
				recorder.SamplesAvailable -= onSamplesAvailable;
				recorder.FormatChanged -= onFormatChanged;
				recorder.stop(channel);
			} catch (Exception e) {
				Diagnostics.Log.Error(awe.jlw(673072), e);
			}
			// Zero means "no samples yet", so IsActive turns false right away instead of lingering
			// for up to a second.
			System.Threading.Interlocked.Exchange(ref m_lastSampleTicks, 0L);
		}

		void onFormatChanged() {
			// Rebuilding the connection recreates the analyser for the new sample rate and block
			// size.
			connect();
		}

		void onSamplesAvailable(int channel, int sampleCount, float[] samples) {
			if (samples == null || sampleCount <= 0)
				return;
			ShaderAudioAnalyser analyser;
			int sampleRate;
			// The analyser and rate are copied under the lock and used after it is released. A
			// block that races a reconnect finishes on the old analyser.
			lock (m_captureLock) {
				// Multi-channel recorders raise this for every channel; only the selected one is
				// analysed.
				if (m_recorder == null || channel != m_channel)
					return;
				analyser = m_analyser;
				sampleRate = m_recorder.SampleRate;
			}
			System.Threading.Interlocked.Exchange(ref m_lastSampleTicks, DateTime.UtcNow.Ticks);
			int count = Math.Min(sampleCount, samples.Length);
			if (count <= 0 || sampleRate <= 0)
				return;
			try {
				analyser.PushSamples(samples, count);
				// the beat engine consumes the FFT analyser's gained signal
				float gain = (float)Math.Pow(10, analyser.ComputedVolumeDB / 20.0);
				// The buffer only grows and is reused across callbacks to avoid a per-block
				// allocation. Only the first count entries are valid.
				if (m_gainedBlock == null || m_gainedBlock.Length < count)
					m_gainedBlock = new float[count];
				for (int i = 0; i < count; i++)
					m_gainedBlock[i] = samples[i] * gain;
				m_beatEngine.PushSamples(m_gainedBlock.AsSpan(0, count), 1, sampleRate);
			} catch (Exception e) {
				Diagnostics.Log.Error(awe.jlw(674503), e);
			}
		}

		/// <summary>Latest analyser snapshot (read on UI thread).</summary>
		public ShaderAudioSnapshot Snapshot {
			get { return m_analyser.Snapshot; }
		}

		/// <summary>
		/// The underlying analyser.
		/// </summary>
		public ShaderAudioAnalyser Analyser {
			get { return m_analyser; }
		}

		/// <summary>Beat/bass/bounds engine fed from the same samples as the analyser.</summary>
		public AudioBeatEngine BeatEngine {
			get { return m_beatEngine; }
		}

		/// <summary>
		/// Automatic gain: when on, the gain is ridden automatically instead
		/// of using the manual <see cref="VolumeDB"/>.
		/// </summary>
		public bool AutoGain {
			get { return m_autoGain; }
			set {
				m_autoGain = value;
				m_analyser.AutoGain = value;
			}
		}

		/// <summary>
		/// Manual dB volume — the starting point, then overridden by the
		/// automatic gain when <see cref="AutoGain"/> is on.
		/// </summary>
		public double VolumeDB {
			get { return m_volumeDB; }
			set {
				m_volumeDB = value;
				m_analyser.VolumeDB = value;
			}
		}

		/// <summary>
		/// The gain actually applied (automatic when on, else manual) — for
		/// the debug readout.
		/// </summary>
		public double ComputedVolumeDB {
			get { return m_analyser.ComputedVolumeDB; }
		}

		/// <summary>
		/// How quick the beat detector's adaptation is — see
		/// <see cref="BeatDetectionSpeed"/>.
		/// </summary>
		public BeatDetectionSpeed DetectionSpeed {
			get { return m_beatEngine.DetectionSpeed; }
			set { m_beatEngine.DetectionSpeed = value; }
		}

		public void savePreferences(XmlNode node) {
			XmlHelpers.setAttribute(node, awe.jlw(665098), m_selected.Key);
			XmlHelpers.setAttribute(node, awe.jlw(667155), m_asioChannel);
			XmlHelpers.setAttribute(node, awe.jlw(667340), m_autoGain);
			XmlHelpers.setAttribute(node, awe.jlw(662719), m_volumeDB);
			XmlHelpers.setAttribute(node, awe.jlw(662662), DetectionSpeed.ToString());
		}

		public void loadPreferences(XmlNode node) {
			try {
				AutoGain = XmlHelpers.getOptionalAttributeAsBool(node, awe.jlw(662380), true);
				VolumeDB = XmlHelpers.getOptionalAttributeAsDouble(node, awe.jlw(658640), -15.0);
				// The channel is written to the field directly, bypassing the setter's reconnect.
				// It is only clamped against the driver at the next connect.
				m_asioChannel = Math.Max(0, XmlHelpers.getOptionalAttributeAsInt(node, awe.jlw(658655), 0));
				// Names that do not parse or are not defined members fall back to the enum's
				// default.
				DetectionSpeed = Enum.TryParse<BeatDetectionSpeed>(
					XmlHelpers.getOptionalAttributeAsString(node, awe.jlw(658565), awe.jlw(717795)), out var speed)
					&& Enum.IsDefined(speed) ? speed : default(BeatDetectionSpeed);
				var key = XmlHelpers.getOptionalAttributeAsString(node, awe.jlw(717818), awe.jlw(717778));
				// Unknown or missing keys fall back to loopback. This sets the selection without
				// raising DeviceChanged or reconnecting, so it is meant to run before start().
				m_selected = findByKey(key) ?? m_devices[0];
			} catch (Exception e) {
				Diagnostics.Log.Error(awe.jlw(717730), e);
				m_selected = m_devices[0];
			}
		}

		public void Dispose() {
			// Repeated calls do nothing.
			if (m_disposed)
				return;
			m_disposed = true;
			// stop() still uses the beat engine, so it must run before the engine is disposed.
			stop();
			m_beatEngine.Dispose();
		}
	}
}
