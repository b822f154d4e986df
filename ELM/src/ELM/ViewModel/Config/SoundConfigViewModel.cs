#nullable enable
#pragma warning disable CS8618

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using ELM.Model;
using ELM.Model.Audio;
using ELM.Model.Sequences;

namespace ELM.ViewModel.Config;

// =============================================================================
// SoundConfigViewModel.cs — numbers + buttons for the SoundConfigView.
// Reads the MasterTempo + AudioInput state each refresh tick; exposes
// TapCommand (tap tempo) + TypeBpmCommand (toggle the BPM text entry
// box).
//
// Refresh runs on every dispatcher tick: RMS + peak-hold, the source
// chip, the detected BPM + lock confidence, the auto-ranged trigger,
// and the trigger band index. The tick handler also notifies the
// source bindings when the tempo source changes under us.
// =============================================================================

/// <summary>
/// View-model backing the sound/audio config screen.
/// </summary>
public partial class SoundConfigViewModel: ObservableObject
{
	// 6 fixed frequency bands, low → high. Indices line up with
	// IBeatDetectorOutput.DominantBandIndex.
	private static readonly string[] BandNames = { "Sub", "Bass", "Low-mid", "Mid", "High-mid", "High" };
	/// <summary>
	/// Must stay the same length and order as BandNames; Refresh indexes both with one clamped
	/// index.
	/// </summary>
	private static readonly string[] BandRanges = { "DC-50", "50-100", "100-200", "200-500", "500-2k", "2k+" };

	private readonly Model.Console m_console;
	private readonly MasterTempo m_tempo;
	private readonly AudioBeatEngine? m_engine;
	private readonly AudioInput? m_audio;
	private readonly DispatcherTimer m_timer;
	private double m_peakHold;            // 0..1, fading peak-hold for the bar
	/// <summary>
	/// Bpm has no backing field, so changes made elsewhere (tap, MIDI, audio) are only noticed by
	/// comparing against this copy each tick.
	/// </summary>
	private double m_lastKnownBpm;        // detect external BPM changes so Bpm setter can fire change-notify
	private int m_lastKnownOctave;
	/// <summary>
	/// The defaults here may differ from the live tempo state; the constructor's Refresh then fires
	/// one round of notifications for them.
	/// </summary>
	private MasterTempo.ETempoSource m_lastKnownSource;

	// Level meter readouts; Refresh() updates them on each dispatcher tick.
	[ObservableProperty] private int _selectedTriggerIndex = -1; // -1 = none
	[ObservableProperty] private double _levelPercent;
	[ObservableProperty] private double _peakPercent;
	[ObservableProperty] private string _levelDb = "-inf";
	[ObservableProperty] private bool _isClipping;

	// MasterBpmText is the real BPM readout (Refresh formats the master BPM).
	[ObservableProperty] private string _masterBpmText = "120.00";

	// Locked BPM readout — full integer, no decimals. MasterTempo.BPM
	// stays a double; only the locked display rounds.
	[ObservableProperty] private int _detectedBpm;
	[ObservableProperty] private int _confidencePercent;            // 0..100 lock readout
	[ObservableProperty] private double _confidenceFraction;        // 0..1, drives the bar width
	[ObservableProperty] private bool _isAudioLocked;               // confidence ≥ threshold AND has tempo

	// Dominant band label — refreshed from the beat output each tick.
	[ObservableProperty] private string _dominantBandText = "Sub  DC–50";

	// Auto-beat trigger readout. Shows the frequency range of the
	// auto-beat trigger.
	[ObservableProperty] private string _autoBeatRangeText = "60–150";

	// OS2L connection indicator. Connected when the tempo provider uses
	// OS2L and the MasterTempo is running.
	[ObservableProperty] private string _os2lStatusText = "—";
	[ObservableProperty] private bool _os2lConnected;

	// Active trigger readout section — IsViewLevel/IsViewBeat swap this
	// between mic-level metrics and beat metrics. The LEVEL/BEAT toggle
	// pair maps directly to TriggerMode.Level/Beat.
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsViewLevel))]
	[NotifyPropertyChangedFor(nameof(IsViewBeat))]
	private TriggerMode _viewMode = TriggerMode.Level;

	public SoundConfigViewModel(Model.Console console)
	{
		m_console = console ?? throw new ArgumentNullException(nameof(console));
		m_tempo = console.MasterTempo ?? MasterTempo.Instance;
		m_audio = console.AudioInput;
		m_engine = m_audio?.BeatEngine;

		// At least one trigger so LEVEL/BEAT size against something.
		Triggers = new ObservableCollection<AudioTrigger>
		{
			new AudioTrigger { Index = -1, Name = "Beat", FreqFrom = 60, FreqTo = 150, HexColor = "#FF00FF", Mode = TriggerMode.Beat },
		};

		// ~60 Hz tick for the level meter.
		m_timer = new DispatcherTimer(DispatcherPriority.Background)
		{
			Interval = TimeSpan.FromMilliseconds(16),
		};
		m_timer.Tick += (_, _) => Refresh();
		// Runs once so the bindings have real values before Start() is called; the meter only
		// keeps updating while the timer runs.
		Refresh();
	}

	/// <summary>
	/// A new wrapper is built on every read, so consumers should hold on to the instance they get
	/// instead of reading this again each time.
	/// </summary>
	public ISpectrumBeatSource? Source =>
		m_engine is null ? null : new AudioBeatEngineSource(m_engine);

	public MasterTempo Tempo => m_tempo;

	// Sample rate the audio engine is currently running at; 48 kHz when
	// the engine reports none.
	public uint SampleRate => (uint)(m_engine?.SampleRate is > 0 ? m_engine.SampleRate : 48000);

	public ObservableCollection<AudioTrigger> Triggers { get; }

	public void Start() => m_timer.Start();

	public void Stop() => m_timer.Stop();

	public void Refresh()
	{
		// Level — peak-hold per design's fading peak bar.
		double level = m_engine?.Level ?? 0;
		// Clamping keeps the bar widths in 0..100 and stops Log10 from seeing a negative level
		// below.
		level = Math.Clamp(level, 0, 1);
		LevelPercent = level * 100.0;
		// Peak-hold decays by 1.5% of its height per tick and jumps straight up to any louder
		// level. At the 16 ms tick that is roughly a 1 s half-life, e.g. 0.8 falls to about 0.4
		// after 46 ticks.
		m_peakHold = Math.Max(m_peakHold * 0.985, level);
		PeakPercent = m_peakHold * 100.0;
		// Level is clamped to at most 1.0, so 0.99 flags near-full-scale input as clipping rather
		// than waiting for exactly 1.0.
		IsClipping = level >= 0.99;

		// dB readout — clamps to -inf, otherwise formats as
		// "-12.3dB"-style numeric followed by the "dB" unit.
		LevelDb = level <= 1e-5 ? "-inf" : (20.0 * Math.Log10(level)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "dB";

		// Master readout — current BPM.
		double bpm = m_tempo.BPM;
		MasterBpmText = bpm.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

		// External BPM changes need a notification so displays bound to
		// Bpm refresh.
		if (Math.Abs(bpm - m_lastKnownBpm) > 1e-9)
		{
			m_lastKnownBpm = bpm;
			OnPropertyChanged(nameof(Bpm));
		}
		// Refresh the BPM readout and the IsOctave* radio bindings
		// whenever the underlying octave changes under us.
		if (m_tempo.TempoOctave != m_lastKnownOctave)
		{
			m_lastKnownOctave = m_tempo.TempoOctave;
			notifyOctaveChanged();
		}
		// Same pattern for Source — when the source changes under us,
		// the source chips need to repaint.
		if (m_tempo.Source != m_lastKnownSource)
		{
			m_lastKnownSource = m_tempo.Source;
			notifySourceChanged();
		}

		// Locked readout — the audio BPM when there is one, otherwise
		// the master BPM.
		double audioBpm = m_tempo.AudioBpm;
		double confidence = m_tempo.AudioConfidence;
		// With no audio tempo (AudioBpm 0 or less) the locked readout falls back to the master
		// BPM, so it never reads zero while a tempo exists.
		DetectedBpm = (int)Math.Round(audioBpm > 0 ? audioBpm : bpm);
		ConfidenceFraction = Math.Clamp(confidence, 0, 1);
		ConfidencePercent = (int)Math.Round(ConfidenceFraction * 100.0);
		// Both conditions are needed: a confident detector with no tempo does not count as locked.
		IsAudioLocked = confidence >= m_tempo.AudioConfidenceThreshold && audioBpm > 0;

		// Dominant band — index into our 6 fixed bands.
		var beat = m_engine?.Beat;
		if (beat is not null)
		{
			// The band index from the beat output is clamped so an out-of-range value still picks
			// a label and cannot index past the 6 entries.
			int idx = Math.Clamp(beat.DominantBandIndex, 0, BandNames.Length - 1);
			DominantBandText = $"{BandNames[idx]}  {BandRanges[idx]}";
		}

		// Active beat trigger (auto) — used for the auto-ranged readout.
		var beatTrigger = FindAutoBeatTrigger();
		if (beatTrigger is { } bt)
			AutoBeatRangeText = $"{bt.FreqFrom}–{bt.FreqTo}";

		// OS2L connection state.
		var provider = m_tempo.Provider;
		bool os2lSelected = provider is not null && provider.IsUsingOS2L;
		Os2lConnected = os2lSelected && m_tempo.IsRunning;
		// Shows "connected" only when OS2L is selected and the tempo is also running.
		Os2lStatusText = Os2lConnected ? "connected" : "—";
	}

	private AudioTrigger? FindAutoBeatTrigger()
	{
		foreach (var t in Triggers)
			if (t.IsAutoBeat)
				return t;
		return null;
	}

	public bool IsViewLevel
	{
		get => ViewMode == TriggerMode.Level;
		set { if (value) ViewMode = TriggerMode.Level; }
	}

	public bool IsViewBeat
	{
		get => ViewMode == TriggerMode.Beat;
		set { if (value) ViewMode = TriggerMode.Beat; }
	}

	// === Bound properties for XAML radios / sliders / device picker ===

	/// <summary>Mirrors MasterTempo.Source; the radio group binds IsSource* which call this setter.</summary>
	public MasterTempo.ETempoSource TempoSource
	{
		get => m_tempo.Source;
		set
		{
			if (m_tempo.Source == value) return;
			m_tempo.Source = value;
			// The shadow copy is updated before notifying, so the next Refresh does not raise the
			// same source notifications a second time.
			m_lastKnownSource = m_tempo.Source;
			OnPropertyChanged(nameof(TempoSource));
			notifySourceChanged();
		}
	}

	private void notifySourceChanged()
	{
		OnPropertyChanged(nameof(IsTempoManual));
		OnPropertyChanged(nameof(IsSourceManual));
		OnPropertyChanged(nameof(IsSourceMidi));
		OnPropertyChanged(nameof(IsSourceOS2L));
		OnPropertyChanged(nameof(IsSourceAudio));
	}

	public bool IsSourceManual
	{
		get => TempoSource == MasterTempo.ETempoSource.Manual;
		set { if (value) TempoSource = MasterTempo.ETempoSource.Manual; }
	}

	public bool IsSourceMidi
	{
		get => TempoSource == MasterTempo.ETempoSource.MidiClock;
		set { if (value) TempoSource = MasterTempo.ETempoSource.MidiClock; }
	}

	public bool IsSourceOS2L
	{
		get => TempoSource == MasterTempo.ETempoSource.OS2L;
		set { if (value) TempoSource = MasterTempo.ETempoSource.OS2L; }
	}

	public bool IsSourceAudio
	{
		get => TempoSource == MasterTempo.ETempoSource.Audio;
		set { if (value) TempoSource = MasterTempo.ETempoSource.Audio; }
	}

	/// <summary>True when the source is Manual (editable BPM field, otherwise read-only display).</summary>
	public bool IsTempoManual => m_tempo.Source == MasterTempo.ETempoSource.Manual;

	/// <summary>Available input devices for the picker.</summary>
	public System.Collections.ObjectModel.ReadOnlyObservableCollection<AudioInput.Device>? InputDevices => m_audio?.Devices;

	/// <summary>User's currently-selected input device. Setter selects the device on the audio input.</summary>
	public AudioInput.Device? SelectedInputDevice
	{
		get => m_audio?.SelectedDevice;
		set
		{
			// A null pick (e.g. while the device list rebinds) is ignored, so the current device
			// stays selected.
			if (m_audio is null || value is null || ReferenceEquals(value, m_audio.SelectedDevice)) return;
			m_audio.select(value);
			OnPropertyChanged(nameof(SelectedInputDevice));
			// Choosing a device can change its kind, its ASIO channels and its gain settings, so
			// every binding that depends on them is re-read.
			OnPropertyChanged(nameof(IsAsioSelected));
			OnPropertyChanged(nameof(AsioChannels));
			OnPropertyChanged(nameof(AsioChannel));
			OnPropertyChanged(nameof(AutoGain));
			OnPropertyChanged(nameof(IsManualGainVisible));
			OnPropertyChanged(nameof(ManualGainDb));
		}
	}

	/// <summary>
	/// Null when there is no audio input, so a bool binding on this sees null rather than false.
	/// </summary>
	public bool IsAsioSelected => m_audio?.SelectedDevice.Kind == AudioInput.EKind.Asio;

	/// <summary>Channel labels for the ASIO channel picker (only meaningful when ASIO is selected).</summary>
	public IReadOnlyList<string>? AsioChannels => m_audio?.AsioChannels;

	public int AsioChannel
	{
		get => m_audio?.AsioChannel ?? 0;
		set
		{
			if (m_audio is not null) m_audio.AsioChannel = value;
			OnPropertyChanged(nameof(AsioChannel));
		}
	}

	public bool AutoGain
	{
		// Without an audio input the screen shows auto gain on, which hides the manual gain
		// slider.
		get => m_audio?.AutoGain ?? true;
		set
		{
			if (m_audio is not null) m_audio.AutoGain = value;
			OnPropertyChanged(nameof(AutoGain));
			OnPropertyChanged(nameof(IsManualGainVisible));
		}
	}

	/// <summary>How quickly the beat detector can change tempo. Written
	/// straight to the audio input when set.</summary>
	public BeatDetectionSpeed DetectionSpeed
	{
		get => m_audio?.DetectionSpeed ?? BeatDetectionSpeed.Steady;
		set
		{
			if (m_audio is null || m_audio.DetectionSpeed == value) return;
			m_audio.DetectionSpeed = value;
			OnPropertyChanged(nameof(DetectionSpeed));
			OnPropertyChanged(nameof(IsSpeedSteady));
			OnPropertyChanged(nameof(IsSpeedFast));
		}
	}

	public bool IsSpeedSteady
	{
		get => DetectionSpeed == BeatDetectionSpeed.Steady;
		set { if (value) DetectionSpeed = BeatDetectionSpeed.Steady; }
	}

	public bool IsSpeedFast
	{
		get => DetectionSpeed == BeatDetectionSpeed.Fast;
		set { if (value) DetectionSpeed = BeatDetectionSpeed.Fast; }
	}

	public bool IsManualGainVisible => !AutoGain;

	public double ManualGainDb
	{
		get => m_audio?.VolumeDB ?? -15.0;
		set
		{
			if (m_audio is not null) m_audio.VolumeDB = value;
			OnPropertyChanged(nameof(ManualGainDb));
		}
	}

	public double GainMinDb => -50.0;
	public double GainMaxDb => 50.0;

	// === MasterTempo + tap + type-BPM ===

	public double Bpm
	{
		get => m_tempo.BPM;
		set
		{
			// Differences below 1e-6 are ignored, so a slider echoing the value it was just given
			// does not write it back.
			if (Math.Abs(m_tempo.BPM - value) < 1e-6) return;
			// The console may clamp or adjust the value, so all later reads go back to m_tempo.BPM
			// instead of using the value that was passed in.
			m_console.setMasterTempo(value);
			// Echo back the MasterTempo's clamped value so the Refresh
			// change-check doesn't fire a second OnPropertyChanged.
			m_lastKnownBpm = m_tempo.BPM;
			OnPropertyChanged(nameof(Bpm));
			MasterBpmText = m_tempo.BPM.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	// Octave: a 3-way radio mapped onto a -1/0/+1 multiplier. Lets a musician
	// double or halve a drifting tempo when the audio engine has locked onto
	// a subdivision of the real beat (common under syncopation).
	public bool IsOctaveHalf
	{
		get => TempoOctave == -1;
		set { if (value) TempoOctave = -1; }
	}

	public bool IsOctaveNormal
	{
		get => TempoOctave == 0;
		set { if (value) TempoOctave = 0; }
	}

	public bool IsOctaveDouble
	{
		get => TempoOctave == 1;
		set { if (value) TempoOctave = 1; }
	}

	private int TempoOctave
	{
		get => m_tempo.TempoOctave;
		set
		{
			if (m_tempo.TempoOctave == value) return;
			m_tempo.TempoOctave = value;
			// The shadow copy is refreshed from the tempo after the write, in case MasterTempo
			// stores a different octave than the one requested.
			m_lastKnownOctave = m_tempo.TempoOctave;
			notifyOctaveChanged();
		}
	}

	/// <summary>
	/// Changing the octave changes the effective BPM, so the BPM bindings and the Tempo object are
	/// told to re-read.
	/// </summary>
	private void notifyOctaveChanged()
	{
		OnPropertyChanged(nameof(Bpm));
		OnPropertyChanged(nameof(MasterBpmText));
		OnPropertyChanged(nameof(Tempo));
	}

	[RelayCommand]
	private void Tap() => m_console.tapMasterTempo();

	[RelayCommand]
	private void TypeBpm() => IsEditingBpm = !IsEditingBpm;

	// Pull the engine to MasterTempo.SourceBpm so the beat grid realigns.
	[RelayCommand]
	private void ApplyPhaseNudge()
	{
		// Without an engine the seed is skipped, but the nudge is still reset.
		m_engine?.SeedTempo(m_tempo.SourceBpm);
		PhaseNudge = 0;
	}

	// Type-BPM text entry. Toggled by TypeBpm() above.
	[ObservableProperty] private bool _isEditingBpm;

	// Phase nudge value; reset to 0 when the nudge is applied.
	[ObservableProperty] private double _phaseNudge;

}
