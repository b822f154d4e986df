using ELM.Model.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ELM.Model.Audio;

/// <summary>
/// The beat-detection pipeline behind the preview spectrum: 8192-point FFT frames every 1024
/// samples through a Blackman-Harris window, the normalized power spectrum, complex spectral
/// difference, and the beat detector.
///
/// <list type="bullet">
/// <item>Producer: <see cref="PushSamples"/> downmixes into a pre-allocated mono ring under a
/// lock and signals the DSP thread.</item>
/// <item>DSP thread (AboveNormal): drains the ring into 8192-sample frames at hop strides,
/// runs the chain, and publishes the spectrum through a double buffer.</item>
/// </list>
/// </summary>
public sealed class AudioBeatEngine : IDisposable
{
	/// <summary>FFT frame length in samples.</summary>
	public const int FftSize = 8192;

	/// <summary>Samples per frame stride: hop of the FFT, spectral difference, and detector.</summary>
	public const int HopSize = 1024;

	/// <summary>Spectrum bins published per frame: half the FFT size plus one.</summary>
	public const int SpectrumSize = 4097;

	/// <summary>Mono ring capacity, about 2.7 s at 48 kHz; the producer ring-drops past it.</summary>
	private const int RingCapacity = 1 << 17;

	// --- Producer side: thread-safe under _ringLock ---
	private readonly float[] _ring = new float[RingCapacity];
	private readonly object _ringLock = new();
	/// <summary>
	/// Both counters only grow; ring indices come from them modulo the capacity, and their
	/// difference is the backlog.
	/// </summary>
	private long _ringWritten; // total samples written (monotonic)
	private long _ringRead;    // total samples consumed by the DSP thread
	private readonly ManualResetEventSlim _dataSignal = new(false);

	// --- DSP thread ---
	private Thread? _dspThread;
	private volatile bool _running;
	/// <summary>
	/// Starts true so Dispose releases the signal when the engine never ran.
	/// </summary>
	private bool _dspThreadExited = true;
	private readonly float[] _readBuffer = new float[4096];
	private readonly float[] _window = new float[FftSize];
	private readonly float[] _windowed = new float[FftSize];
	private int _windowFill;
	private readonly float[] _spectrum = new float[SpectrumSize];
	private readonly float[] _csd = new float[SpectrumSize];
	private Fft _fft = new(FftSize);
	private readonly float _powerNorm;
	private ComplexSpectralDiff _csdEngine;
	private BeatDetector? _detector;
	private int _activeSampleRate;
	private volatile int _requestedSampleRate;

	/// <summary>Double buffer behind the <see cref="GetSpectrumSnapshot"/> pointer read.</summary>
	private readonly float[] _snapshotA = new float[SpectrumSize];
	private readonly float[] _snapshotB = new float[SpectrumSize];
	/// <summary>
	/// 0 means _snapshotA is the one readers see; the DSP thread writes into the other before
	/// flipping.
	/// </summary>
	private volatile int _activeSnapshot;

	// --- Cross-thread published state ---
	private double _level;
	private long _framesProcessed;
	private volatile int _detectionSpeed;
	private volatile BeatDetector? _publishedDetector;

	private bool _disposed;

	/// <param name="defaultSampleRate">Used until the first <see cref="PushSamples"/> tells the engine a real capture rate.</param>
	public AudioBeatEngine(int defaultSampleRate = 48000)
	{
		if (defaultSampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(defaultSampleRate));

		_activeSampleRate = defaultSampleRate;
		_requestedSampleRate = defaultSampleRate;
		_csdEngine = new ComplexSpectralDiff(SpectrumSize, (uint)defaultSampleRate, HopSize);

		// Power-spectrum normalization: 4 / (sum of the window)^2.
		double windowSum = 0;
		// For the 8192-point window, the sum is the coherent gain that 4 / sum² removes from the
		// power spectrum.
		foreach (float w in AudioWindows.BlackmanHarris(FftSize))
			windowSum += w;
		_powerNorm = (float)(4.0 / (windowSum * windowSum));
	}

	/// <summary>The most recently built beat detector's output.</summary>
	public IBeatDetectorOutput? Beat => _publishedDetector;

	/// <summary>RMS of the last pushed chunk's mono downmix, for the level meters.</summary>
	public double Level => Volatile.Read(ref _level);

	/// <summary>Rate the DSP thread transforms at; follows the source's advertised rate on the next push.</summary>
	public int SampleRate => _activeSampleRate;

	/// <summary>Spectrum frames published since <see cref="Start"/>.</summary>
	public long FramesProcessed => Volatile.Read(ref _framesProcessed);

	public bool IsRunning => _running;

	/// <summary>Samples waiting in the ring.</summary>
	public int PendingSampleCount
	{
		get { lock (_ringLock) return (int)(_ringWritten - _ringRead); }
	}

	/// <summary>
	/// Starts the DSP thread on an empty ring, with the chain rebuilt for the latest requested
	/// sample rate.
	/// </summary>
	public void Start()
	{
		if (_disposed) throw new ObjectDisposedException(nameof(AudioBeatEngine));
		if (_running) return;

		// Both ring counters reset together under the lock so a concurrent push cannot see a
		// negative backlog.
		lock (_ringLock) { _ringWritten = 0; _ringRead = 0; }
		_windowFill = 0;
		Volatile.Write(ref _framesProcessed, 0);
		_activeSampleRate = _requestedSampleRate > 0 ? _requestedSampleRate : _activeSampleRate;
		RebuildChain(_activeSampleRate);

		_running = true;
		_dataSignal.Reset();
		_dspThread = new Thread(DspLoop) { Name = "AudioBeatEngine", IsBackground = true, Priority = ThreadPriority.AboveNormal };
		_dspThreadExited = false;
		_dspThread.Start();
	}

	/// <summary>
	/// Stops the DSP thread, waiting up to two seconds for it to exit.
	/// </summary>
	public void Stop()
	{
		if (!_running) return;
		_running = false;
		_dataSignal.Set();
		var dspThread = _dspThread;
		if (dspThread is { IsAlive: true })
		{
			// A thread still waiting on the signal must keep it; Dispose only disposes it once the
			// join succeeded.
			_dspThreadExited = dspThread.Join(TimeSpan.FromSeconds(2));
			if (!_dspThreadExited)
				Log.Warn("AudioBeatEngine: DSP thread did not leave its 1024-sample or 20 ms signal wait; keeping its wait signal alive");
		}
		else
		{
			_dspThreadExited = true;
		}
		_dspThread = null;
	}

	/// <summary>
	/// Producer entry point: appends interleaved frames downmixed to mono, ring-drops the
	/// oldest once the backlog passes <see cref="RingCapacity"/>. Thread-safe.
	/// </summary>
	public void PushSamples(ReadOnlySpan<float> interleaved, int channels, int sampleRate)
	{
		if (channels < 1) throw new ArgumentOutOfRangeException(nameof(channels));
		if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
		// Only a request: the DSP thread switches rate and rebuilds the chain at the top of its
		// next loop.
		if (sampleRate != _requestedSampleRate)
			_requestedSampleRate = sampleRate;

		// A trailing partial frame that does not fill all channels is dropped.
		int frames = interleaved.Length / channels;
		if (frames <= 0) return;

		double sumSquares = 0;
		lock (_ringLock)
		{
			for (int i = 0; i < frames; i++)
			{
				int onset = i * channels;
				float mono;
				if (channels == 1)
				{
					mono = interleaved[onset];
				}
				else
				{
					float sum = 0;
					for (int c = 0; c < channels; c++)
						sum += interleaved[onset + c];
					mono = sum / channels;
				}
				sumSquares += (double)mono * mono;
				_ring[(int)(_ringWritten % RingCapacity)] = mono;
				_ringWritten++;
			}
			// Moving the read counter forward discards the oldest samples, leaving exactly
			// RingCapacity pending.
			long overflow = _ringWritten - _ringRead - RingCapacity;
			if (overflow > 0)
				_ringRead += overflow;
		}

		// RMS over this chunk only: 1024 frames at constant 0.5 give a level of 0.5.
		Volatile.Write(ref _level, Math.Sqrt(sumSquares / frames));
		_dataSignal.Set();
	}

	/// <summary>Seeds the detector's tempo, e.g. a measured BPM; no-op before the first chain build.</summary>
	public void SeedTempo(double bpm)
		=> _publishedDetector?.SeedTempo(bpm);

	/// <summary>Nudges the detector's octave by <paramref name="direction"/> steps.</summary>
	public void NudgeOctave(int direction)
		=> _publishedDetector?.NudgeOctave(direction);

	/// <summary>Detection speed forwarded to the published detector; applied again on each rebuild.</summary>
	public BeatDetectionSpeed DetectionSpeed
	{
		get => (BeatDetectionSpeed)_detectionSpeed;
		set
		{
			_detectionSpeed = (int)value;
			_publishedDetector?.Speed = value;
		}
	}

	/// <summary>
	/// Copies the active spectrum snapshot into <paramref name="destination"/>; returns
	/// <see cref="SpectrumSize"/>.
	/// </summary>
	public int CopySpectrum(Span<float> destination)
	{
		if (destination.Length < SpectrumSize)
			throw new ArgumentException($"Destination must be at least {SpectrumSize} floats.", nameof(destination));
		// The reader takes whichever buffer is active now; a flip during the copy can hand over a
		// buffer being overwritten.
		ReadOnlySpan<float> source = (_activeSnapshot == 0 ? _snapshotA : _snapshotB)
			.AsSpan(0, SpectrumSize);
		source.CopyTo(destination);
		return SpectrumSize;
	}

	/// <summary>
	/// The active snapshot as a zero-copy view, or null before the first frame.
	/// </summary>
	public ReadOnlyMemory<float>? GetSpectrumSnapshot()
	{
		if (Volatile.Read(ref _framesProcessed) == 0) return null;
		return new ReadOnlyMemory<float>(_activeSnapshot == 0 ? _snapshotA : _snapshotB);
	}

	private void DspLoop()
	{
		while (_running)
		{
			int requestedRate = _requestedSampleRate;
			if (requestedRate > 0 && requestedRate != _activeSampleRate)
			{
				_activeSampleRate = requestedRate;
				RebuildChain(requestedRate);
				// Samples gathered at the old rate are discarded so no frame mixes two rates.
				_windowFill = 0;
			}

			int drained = DrainRing(_readBuffer);
			if (drained == 0)
			{
				// Waits up to 20 ms, so _running is rechecked at least that often even with no
				// pushes.
				_dataSignal.Wait(20);
				_dataSignal.Reset();
				continue;
			}

			// Checking _running here lets Stop end a long drain mid-buffer.
			for (int i = 0; i < drained && _running; i++)
			{
				_window[_windowFill++] = _readBuffer[i];
				if (_windowFill < FftSize) continue;
				ProcessFrame();
				// Slide by the hop: the trailing (FftSize - HopSize) samples carry to the next frame.
				Array.Copy(_window, HopSize, _window, 0, FftSize - HopSize);
				_windowFill = FftSize - HopSize;
			}
		}
	}

	/// <summary>Copies up to <paramref name="destination"/>.Length samples out of the ring under <see cref="_ringLock"/>.</summary>
	private int DrainRing(Span<float> destination)
	{
		lock (_ringLock)
		{
			int available = (int)Math.Min(_ringWritten - _ringRead, destination.Length);
			int readOffset = (int)(_ringRead % RingCapacity);
			for (int i = 0; i < available; i++)
				destination[i] = _ring[(readOffset + i) % RingCapacity];
			_ringRead += available;
			return available;
		}
	}

	/// <summary>One FFT frame: window, power spectrum, difference, detector, snapshot publish.</summary>
	private void ProcessFrame()
	{
		Array.Copy(_window, _windowed, FftSize);
		AudioWindows.ApplyBlackmanHarris(_windowed);

		_fft.PowerSpectrum(_windowed, _spectrum);
		float normalization = _powerNorm;
		for (int bin = 0; bin < SpectrumSize; bin++)
			_spectrum[bin] *= normalization;

		_csdEngine.Compute(_fft, _csd);
		_detector?.ProcessFrame(_spectrum, _csd);

		PublishSpectrumSnapshot();
		// The count rises only after the snapshot flip, so GetSpectrumSnapshot never returns an
		// unwritten buffer.
		long frames = Volatile.Read(ref _framesProcessed) + 1;
		Volatile.Write(ref _framesProcessed, frames);
	}

	private void PublishSpectrumSnapshot()
	{
		float[] back = _activeSnapshot == 0 ? _snapshotB : _snapshotA;
		Array.Copy(_spectrum, back, SpectrumSize);
		_activeSnapshot = _activeSnapshot == 0 ? 1 : 0;
	}

	/// <summary>
	/// Rebuilds the spectral difference and detector for a new sample rate and publishes the
	/// new detector.
	/// </summary>
	private void RebuildChain(int sampleRate)
	{
		_csdEngine = new ComplexSpectralDiff(SpectrumSize, (uint)sampleRate, HopSize);
		// Speed is copied from the stored setting so a rebuild keeps the last user choice.
		BeatDetector newDetector = new((uint)sampleRate, FftSize, HopSize) { Speed = DetectionSpeed };
		_detector = newDetector;
		_publishedDetector = newDetector;
	}

	/// <summary>Stops the engine, releases the wait handle once the thread has exited, and unhooks the detector; idempotent.</summary>
	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		Stop();
		// A DSP thread still inside its wait would fault on a disposed signal, so the handle is
		// left alive then.
		if (_dspThreadExited)
			_dataSignal.Dispose();
		_detector = null;
		_publishedDetector = null;
	}
}
