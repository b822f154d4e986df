/*
 * Draws a live audio spectrum as bars on a logarithmic 20 Hz–20 kHz axis. It also shades a
 * draggable frequency region for each trigger in the Triggers list, and shows a separate animated
 * band for the trigger flagged IsAutoBeat. A 16 ms DispatcherTimer started on Loaded pulls bins
 * from the ISpectrumBeatSource given to SetSource into _spectrum and turns them into
 * _displayBuffer, as raw values or, in Beat view mode, normalized spectral flux. Each tick also
 * eases the auto-beat band toward the detector's range and invalidates the control. OnRender
 * paints grid, beat band, bars, trigger regions and edge highlight inside a plot shifted right of
 * the dB scale, then the dB scale and label bar. Mouse handlers share
 * _visibleFreqMin/_visibleFreqMax with rendering for zoom and pan, and write dragged edges
 * straight into the AudioTrigger objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ELM.Model.Audio;

namespace ELM.View.Config.Sound.Controls;

/// <summary>Log-frequency FFT bar-spectrum panel with zoom/pan, draggable
/// trigger-region handles, and an auto-beat window indicator.</summary>
public class SpectrumAnalyzerControl : FrameworkElement
{
	// ── Frequency axis ──
	private const double MinFreq = 20.0;
	private const double MaxFreq = 20000.0;
	/// <summary>
	/// Used two ways: as the smallest span in Hz a wheel zoom may produce, and in GetVisibleLabels
	/// as the minimum pixel gap between kept frequency labels.
	/// </summary>
	private const double MinZoomRange = 50.0;
	/// <summary>
	/// Current visible window in Hz; every FreqToX/XToFreq call and visible bin range derives from
	/// it, and zoom and pan keep it inside MinFreq..MaxFreq.
	/// </summary>
	private double _visibleFreqMin = MinFreq;
	private double _visibleFreqMax = MaxFreq;

	// ── Triggers + display mode ──
	private const int SpectrumSize = 4097;
	/// <summary>
	/// Pixel tolerance on either side of a trigger edge within which hover and press pick up that
	/// edge.
	/// </summary>
	private const double EdgeHitZone = 5.0;
	/// <summary>
	/// Desired bar width in banded mode, used to derive bands per octave; the next two constants
	/// bound that count.
	/// </summary>
	private const double TargetBarPx = 6.0;
	private const int MinSubdivisions = 3;
	private const int MaxSubdivisions = 48;
	/// <summary>
	/// Switch point: when visible bins are at least this many pixels apart each bin gets its own
	/// bar, otherwise bins are merged into log-spaced bands.
	/// </summary>
	private const double RawBinThresholdPx = 4.0;
	/// <summary>
	/// Per-frame smoothing for bar heights: rises cover 40% of the gap to the target, falls 20%, so
	/// bars jump up faster than they decay.
	/// </summary>
	private const double EnvelopeAttack = 0.4;
	private const double EnvelopeRelease = 0.2;

	// Pink-noise reference tilt: +4.5 dB/octave, clockwise about 1 kHz.
	private const double DisplayTiltDbPerOctave = 4.5;
	private const double TiltReferenceFreqHz = 1000.0;
	private const double DbRangeTop = 0.0;
	private const double DbRangeBottom = -70.0;
	/// <summary>
	/// A 70 dB span mapped onto the plot height, -70 dB at the bottom and 0 dB at the top.
	/// </summary>
	private const double DbRange = DbRangeTop - DbRangeBottom;
	private const double DbScaleWidth = 24.0;
	private const double DbGridSpacing = 10.0;
	private const double LabelBarHeight = 20.0;

	/// <summary>
	/// Candidate frequencies for grid lines and axis labels; GetVisibleLabels thins them so
	/// adjacent labels don't crowd.
	/// </summary>
	private static readonly double[] ThirdOctaveFreqs =
	{
		25.0, 31.5, 40.0, 50.0, 63.0, 80.0, 100.0, 125.0, 160.0, 200.0,
		250.0, 315.0, 400.0, 500.0, 630.0, 800.0, 1000.0, 1250.0, 1600.0,
		2000.0, 2500.0, 3150.0, 4000.0, 5000.0, 6300.0, 8000.0, 10000.0,
		12500.0, 16000.0, 20000.0,
	};

	/// <summary>
	/// Replacing the list re-renders through AffectsRender; edits to items inside it appear on the
	/// next InvalidateVisual, such as a timer tick or mouse handler.
	/// </summary>
	public static readonly DependencyProperty TriggersProperty =
		DependencyProperty.Register(
			nameof(Triggers), typeof(IList<AudioTrigger>),
			typeof(SpectrumAnalyzerControl),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Compared against AudioTrigger.Index, not the list position; -1 means none. Mouse presses
	/// write it, so selection flows back out through the property.
	/// </summary>
	public static readonly DependencyProperty SelectedTriggerIndexProperty =
		DependencyProperty.Register(
			nameof(SelectedTriggerIndex), typeof(int),
			typeof(SpectrumAnalyzerControl),
			new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>Fallback spectrum sample rate (nominal 48 kHz) when the source reports none.</summary>
	public static readonly DependencyProperty SampleRateProperty =
		DependencyProperty.Register(
			nameof(SampleRate), typeof(uint),
			typeof(SpectrumAnalyzerControl),
			new FrameworkPropertyMetadata((uint)48000,
				FrameworkPropertyMetadataOptions.AffectsRender));

	/// <summary>
	/// Beat switches the refresh tick to spectral-flux display; any other mode shows the spectrum
	/// values as received.
	/// </summary>
	public static readonly DependencyProperty ViewModeProperty =
		DependencyProperty.Register(
			nameof(ViewMode), typeof(TriggerMode),
			typeof(SpectrumAnalyzerControl),
			new FrameworkPropertyMetadata(TriggerMode.Level,
				FrameworkPropertyMetadataOptions.AffectsRender));

	// ── Static drawing resources ──
	private static readonly Typeface LabelTypeface = new Typeface(
		new FontFamily(awe.jlw(32908)), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
	private static readonly Brush BackgroundBrush = Frozen(new SolidColorBrush(Color.FromRgb(10, 15, 18)));
	private static readonly Brush PanelBrush = Frozen(new SolidColorBrush(Color.FromRgb(16, 23, 29)));
	private static readonly Brush LabelTextBrush = Frozen(new SolidColorBrush(Color.FromRgb(84, 99, 109)));
	private static readonly Pen GridPen = FrozenPen(new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), 0.5);
	private static readonly Pen DbGridPen = FrozenPen(new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)), 0.5);
	private static readonly Color BeatAccentColor = Color.FromRgb(31, 208, 224);
	private static readonly Brush BeatWindowBrush = Frozen(new SolidColorBrush(BeatAccentColor));
	private static readonly Pen BeatWindowEdgePen = FrozenPen(new SolidColorBrush(BeatAccentColor), 1.5);
	private static readonly Pen DragHighlightPen = FrozenPen(Brushes.White, 2.0, PenLineCap.Round);
	private static readonly Color BarTopColor = Color.FromRgb(120, 245, 170);
	private static readonly Color BarBottomColor = Color.FromRgb(46, 190, 120);

	public IList<AudioTrigger>? Triggers
	{
		get => (IList<AudioTrigger>?)GetValue(TriggersProperty);
		set => SetValue(TriggersProperty, value);
	}

	public int SelectedTriggerIndex
	{
		get => (int)GetValue(SelectedTriggerIndexProperty);
		set => SetValue(SelectedTriggerIndexProperty, value);
	}

	public uint SampleRate
	{
		get => (uint)GetValue(SampleRateProperty);
		set => SetValue(SampleRateProperty, value);
	}

	public TriggerMode ViewMode
	{
		get => (TriggerMode)GetValue(ViewModeProperty);
		set => SetValue(ViewModeProperty, value);
	}

	/// <summary>
	/// Scratch buffers reused across frames and only ever grown: band edges (bandCount + 1
	/// entries), per-band peaks, and the smoothed heights for banded and raw-bin drawing, which
	/// persist between frames to carry the attack/release smoothing.
	/// </summary>
	private double[] _bandEdges = Array.Empty<double>();
	private double[] _bandPeaks = Array.Empty<double>();
	private double[] _bandEnvelope = Array.Empty<double>();
	private double[] _binEnvelope = Array.Empty<double>();

	/// <summary>
	/// Caches parsed trigger colors by their hex string, so each string is converted and frozen
	/// once.
	/// </summary>
	private readonly Dictionary<string, (Brush Fill, Brush Accent)> _brushCache =
		new Dictionary<string, (Brush Fill, Brush Accent)>();

	/// <summary>
	/// Latest bins copied from the source; only the first _spectrumLength entries are current.
	/// </summary>
	private readonly float[] _spectrum = new float[SpectrumSize];
	private DispatcherTimer? _refreshTimer;
	private ISpectrumBeatSource? _source;
	/// <summary>
	/// Smoothed auto-beat band edges in Hz, starting at 60–150 Hz and eased toward the detector's
	/// reported range each tick.
	/// </summary>
	private double _beatWindowFreqLow = 60.0;
	private double _beatWindowFreqHigh = 150.0;

	// Beat dimension buffers
	private readonly float[] _prevSpectrum = new float[SpectrumSize];
	/// <summary>
	/// Per-bin flux envelope: takes each positive rise and otherwise decays by FluxDecay per tick,
	/// leaving a short visible tail after onsets.
	/// </summary>
	private readonly float[] _fluxEnvelope = new float[SpectrumSize];
	private readonly float[] _displayBuffer = new float[SpectrumSize];
	/// <summary>
	/// Running maximum of the flux envelope used to normalize the Beat display; it decays 0.1% per
	/// tick and is floored at 1e-3 so silence never divides by a vanishing value.
	/// </summary>
	private float _fluxPeakGlobal = 1e-3f;
	private const float FluxDecay = 0.76f;
	/// <summary>
	/// Captured on load for FormattedText; stays 1.0 until then.
	/// </summary>
	private double _pixelsPerDip = 1.0;

	public SpectrumAnalyzerControl()
	{
		this.Focusable = false;
		// Timer lifetime follows the visual tree: started on Loaded, stopped and dropped on
		// Unloaded.
		this.Loaded += new RoutedEventHandler(this.OnLoaded);
		this.Unloaded += new RoutedEventHandler(this.OnUnloaded);
	}

	/// <summary>
	/// The next tick reads from the new source; null stops the timer from updating buffers or
	/// invalidating.
	/// </summary>
	public void SetSource(ISpectrumBeatSource? source)
	{
		this._source = source;
	}

	private void OnLoaded(object sender, RoutedEventArgs a)
	{
		// Read here rather than in the constructor because DPI comes from the control's place in
		// the visual tree.
		this._pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

		// 16 ms polling timer (~60 Hz)
		if (this._refreshTimer == null)
		{
			// Created only when absent; Unloaded nulls it, so each reload builds a fresh timer and
			// subscribes once more.
			this._refreshTimer = new DispatcherTimer(DispatcherPriority.Render)
			{
				Interval = TimeSpan.FromMilliseconds(16),
			};
		}
		this._refreshTimer.Tick += new EventHandler(this.OnRefreshTick);
		this._refreshTimer.Start();
	}

	private void OnUnloaded(object sender, RoutedEventArgs a)
	{
		if (this._refreshTimer != null)
		{
			this._refreshTimer.Stop();
			// Unsubscribing and nulling means a later OnLoaded starts from a new timer with a
			// single handler.
			this._refreshTimer.Tick -= new EventHandler(this.OnRefreshTick);
			this._refreshTimer = null;
		}
	}

	private void OnRefreshTick(object sender, EventArgs a)
	{
		ISpectrumBeatSource? source = this._source;
		if (source == null)
		{
			return;
		}

		// The return value is taken as the count of bins written; zero or negative skips the
		// frame, keeping the previous buffers and picture.
		int recv = source.CopySpectrum(this._spectrum);
		if (recv <= 0)
		{
			return;
		}

		recv = Math.Min(recv, SpectrumSize);
		// Recorded before the mode branch so drawing knows how many entries of _displayBuffer are
		// current.
		this._spectrumLength = recv;

		if (this.ViewMode == TriggerMode.Beat)
		{
			// Spectral flux keeps only increases since the last tick. Example: a bin going 0.2 to
			// 0.5 gives flux 0.3; if its envelope held 0.5 it becomes max(0.3, 0.5 × 0.76 = 0.38)
			// = 0.38.
			for (int i = 0; i < recv; i++)
			{
				float flux = Math.Max(0f, this._spectrum[i] - this._prevSpectrum[i]);
				this._prevSpectrum[i] = this._spectrum[i];
				this._fluxEnvelope[i] = Math.Max(flux, this._fluxEnvelope[i] * FluxDecay);
				if (this._fluxEnvelope[i] > this._fluxPeakGlobal)
				{
					this._fluxPeakGlobal = this._fluxEnvelope[i];
				}
			}
			// Slow decay lets normalization adapt when the material gets quieter: after about 693
			// ticks (around 11 s) the peak has halved.
			this._fluxPeakGlobal *= 0.999f;
			this._fluxPeakGlobal = Math.Max(this._fluxPeakGlobal, 1e-3f);
			for (int i = 0; i < recv; i++)
			{
				// Flux is shown relative to the recent peak, so the strongest recent onset lands
				// near 1, which is 0 dB on the scale.
				this._displayBuffer[i] = this._fluxEnvelope[i] / this._fluxPeakGlobal;
			}
		}
		else
		{
			for (int i = 0; i < recv; i++)
			{
				// _prevSpectrum is kept current in level mode too, so switching to Beat doesn't
				// read the whole spectrum as one large rise.
				this._prevSpectrum[i] = this._spectrum[i];
				this._displayBuffer[i] = this._spectrum[i];
			}
		}

		// Runs every tick regardless of mode, so the auto-beat band and BPM label stay live.
		this.UpdateAutoBeatWindow(source.Beat);

		this.InvalidateVisual();
	}

	/// <summary>
	/// Eases the auto-beat trigger's range and the band opacity toward the detector output, writing
	/// the rounded range back into that trigger's FreqFrom/FreqTo.
	/// </summary>
	private void UpdateAutoBeatWindow(IBeatDetectorOutput? beatInfo)
	{
		AudioTrigger? autoBeatTrig = this.FindAutoBeatTrigger();
		if (autoBeatTrig != null)
		{
			if (beatInfo != null)
			{
				double confidence = beatInfo.Confidence;
				// Readings at or below 0.1 confidence leave the range untouched, so weak
				// detections don't drag the band around.
				if (confidence > 0.1)
				{
					// Higher confidence gives a smaller step, damping jitter once locked:
					// confidence 0.2 moves 5.4% of the gap per tick, confidence 1.0 only 3%.
					double alpha = 0.06 - 0.03 * confidence;
					this._beatWindowFreqLow += alpha * (beatInfo.TriggerFreqLow - this._beatWindowFreqLow);
					this._beatWindowFreqHigh += alpha * (beatInfo.TriggerFreqHigh - this._beatWindowFreqHigh);
					autoBeatTrig.FreqFrom = (int)Math.Round(this._beatWindowFreqLow);
					autoBeatTrig.FreqTo = (int)Math.Round(this._beatWindowFreqHigh);
				}
				// Opacity eases 10% per tick toward the confidence, floored at 0.3 so the band
				// stays visible while an auto-beat trigger exists.
				double targetOpacity = Math.Max(0.3, confidence);
				this._beatWindowOpacity += 0.1 * (targetOpacity - this._beatWindowOpacity);
				this._beatPhaseDisplay = beatInfo.BeatPhase;
				this._latestBeatInfo = beatInfo;
			}
			else
			{
				// No detector output: fade toward the 0.3 floor.
				this._beatWindowOpacity += 0.1 * (0.3 - this._beatWindowOpacity);
			}
		}
		else
		{
			// Without an auto-beat trigger the band fades by 5% per tick; DrawAutoBeatBackground
			// stops drawing once it falls below 0.01.
			this._beatWindowOpacity *= 0.95;
			if (beatInfo == null)
			{
				this._latestBeatInfo = null;
			}
			else
			{
				this._beatPhaseDisplay = beatInfo.BeatPhase;
				this._latestBeatInfo = beatInfo;
			}
		}
	}

	protected override void OnRender(DrawingContext context)
	{
		base.OnRender(context);

		double totalWidth = this.ActualWidth;
		double totalHeight = this.ActualHeight;
		if (totalWidth <= 0.0 || totalHeight <= 0.0)
		{
			return;
		}

		double areaW = DbScaleWidth;
		// Plot area excludes the dB scale column on the left and the label bar at the bottom.
		double width = totalWidth - areaW;
		double height = totalHeight - LabelBarHeight;
		if (height <= 0.0 || width <= 0.0)
		{
			return;
		}

		// Background
		context.DrawRoundedRectangle(BackgroundBrush, null,
			new Rect(0, 0, totalWidth, totalHeight), 4, 4);

		// Shifting by the scale width lets each plot drawer work in 0..width coordinates, the same
		// space FreqToX returns and the mouse handlers use after subtracting DbScaleWidth.
		context.PushTransform(new TranslateTransform(areaW, 0));
		try
		{
			// Draw order is stacking order: grid beneath, then beat band, bars, trigger regions,
			// and the edge highlight on top.
			this.DrawFrequencyGrid(context, width, height);
			this.DrawAutoBeatBackground(context, width, height);
			this.DrawSpectrum(context, width, height);
			this.DrawTriggerRegions(context, width, height);
			this.DrawDragHighlight(context, width, height);
		}
		finally
		{
			// Popped in finally so a throwing drawer can't leave the shift applied to the dB scale
			// and label bar.
			context.Pop();
		}

		// Drawn after the pop, in full-control coordinates.
		this.DrawDbScale(context, areaW, width, height);
		this.DrawLabelBar(context, totalWidth, height, areaW, width);
	}

	// ── Grid ──

	private void DrawFrequencyGrid(DrawingContext dc, double width, double height)
	{
		// Grid lines use the same thinned list as the label bar, so each line has a label.
		foreach (double freq in this.GetVisibleLabels(width))
		{
			if (freq < this._visibleFreqMin || freq > this._visibleFreqMax)
			{
				continue;
			}
			double x = this.FreqToX(freq, width);
			dc.DrawLine(GridPen, new Point(x, 0), new Point(x, height));
		}
	}

	/// <summary>
	/// Draws each non-auto-beat trigger as a translucent band with solid edge lines, thicker and
	/// more opaque when selected.
	/// </summary>
	private void DrawTriggerRegions(DrawingContext dc, double width, double height)
	{
		IList<AudioTrigger>? triggers = this.Triggers;
		if (triggers == null)
		{
			return;
		}

		for (int i = 0; i < triggers.Count; i++)
		{
			AudioTrigger t = triggers[i];
			if (t.IsAutoBeat)
			{
				continue;
			}

			double left = this.FreqToX(t.FreqFrom, width);
			double right = this.FreqToX(t.FreqTo, width);
			// Swapped so a trigger with FreqFrom above FreqTo still draws as a positive-width
			// rectangle.
			if (right < left)
			{
				double tmp = left;
				left = right;
				right = tmp;
			}
			// Regions entirely outside the zoomed view are skipped; partly visible ones are
			// clipped to the plot edges below.
			if (right < 0 || left > width)
			{
				continue;
			}

			left = Math.Max(left, 0);
			right = Math.Min(right, width);

			(Brush fill, Brush accent) = this.GetBrushes(t.HexColor);
			bool isSelected = t.Index == this.SelectedTriggerIndex;
			double opacity = isSelected ? 0.35 : 0.18;

			dc.PushOpacity(opacity);
			try
			{
				dc.DrawRectangle(fill, null, new Rect(left, 0, right - left, height));
			}
			finally
			{
				dc.Pop();
			}

			// A new frozen pen per trigger per frame, since thickness depends on selection.
			Pen pen = new Pen(accent, isSelected ? 2.0 : 1.0);
			pen.Freeze();
			dc.DrawLine(pen, new Point(left, 0), new Point(left, height));
			dc.DrawLine(pen, new Point(right, 0), new Point(right, height));
		}
	}

	// ── Auto-beat visual ──

	private void DrawAutoBeatBackground(DrawingContext dc, double width, double height)
	{
		// Skips both drawing and the trigger lookup once the fade is effectively invisible.
		if (this._beatWindowOpacity < 0.01)
		{
			return;
		}

		AudioTrigger? autoBeatTrig = this.FindAutoBeatTrigger();
		if (autoBeatTrig == null)
		{
			return;
		}

		double left = this.FreqToX(autoBeatTrig.FreqFrom, width);
		double right = this.FreqToX(autoBeatTrig.FreqTo, width);
		if (right < left)
		{
			double tmp = left;
			left = right;
			right = tmp;
		}
		left = Math.Max(left, 0);
		right = Math.Min(right, width);
		if (right <= left)
		{
			return;
		}

		// Flash decays with beat phase: at phase 0 the fill is 0.4 × opacity, falling linearly to
		// 0.15 × opacity by phase 1/3 and holding there. Example: phase 0.1 at opacity 0.8 gives
		// (0.15 + 0.25 × 0.7) × 0.8 = 0.26.
		double flashIntensity = (0.15 + 0.25 * Math.Max(0, 1.0 - this._beatPhaseDisplay * 3)) * this._beatWindowOpacity;
		dc.PushOpacity(flashIntensity);
		try
		{
			dc.DrawRectangle(BeatWindowBrush, null, new Rect(left, 0, right - left, height));
		}
		finally
		{
			dc.Pop();
		}

		// Edges and the BPM label share the band opacity, so they fade with it.
		dc.PushOpacity(this._beatWindowOpacity);
		try
		{
			dc.DrawLine(BeatWindowEdgePen, new Point(left, 0), new Point(left, height));
			dc.DrawLine(BeatWindowEdgePen, new Point(right, 0), new Point(right, height));

			IBeatDetectorOutput? info = this._latestBeatInfo;
			// The tempo label needs confidence above 0.15 and a positive tempo, and reads the
			// latest output even when the band range wasn't updated.
			if (info != null && info.Confidence > 0.15 && info.TempoBpm > 0)
			{
				string bpmText = ((int)Math.Round(info.TempoBpm)).ToString(CultureInfo.InvariantCulture) + awe.jlw(34792);
				FormattedText ft = this.MakeText(bpmText, 9, BeatWindowBrush);
				// Right-aligned 3 px inside the band's right edge, but never left of its left edge
				// plus 2 px when the band is narrower than the text.
				double labelX = Math.Max(left + 2, right - ft.Width - 3);
				dc.DrawText(ft, new Point(labelX, 3));
			}
		}
		finally
		{
			dc.Pop();
		}
	}

	// ── Spectrum bars ──

	private void DrawSpectrum(DrawingContext dc, double width, double height)
	{
		// With fewer than two bins the spacing (n - 1) * 2 would be zero, so nothing is drawn
		// until the source delivers enough bins.
		int n = this._spectrumLength;
		if (n < 2 || height <= 0)
		{
			return;
		}

		double sr = this.EffectiveSampleRate();
		double hzPerBin = sr / ((n - 1) * 2.0);
		// Bin 0 is excluded; the high bound adds one bin so the bin just past the view's right
		// edge is included.
		int binLow = Math.Max(1, (int)(this._visibleFreqMin / hzPerBin));
		int binHigh = Math.Min(n - 1, (int)(this._visibleFreqMax / hzPerBin) + 1);
		int visibleBins = binHigh - binLow + 1;
		// Example: the full view at 48 kHz and 4097 bins covers bins 3..3414, about 0.23 px each
		// on an 800 px plot, so banded mode; zoomed to 50–250 Hz the 36 bins get about 22 px each
		// and are drawn individually.
		double rawSpacingPx = visibleBins > 0 ? width / visibleBins : 0;
		// Built once per frame and shared by all bars.
		Brush barBrush = this.BuildBarBrush(height);

		if (rawSpacingPx >= RawBinThresholdPx)
		{
			this.DrawSpectrumRawBins(dc, n, width, height, sr, binLow, binHigh, barBrush);
		}
		else
		{
			this.DrawSpectrumBanded(dc, n, width, height, sr, barBrush);
		}
	}

	/// <summary>
	/// Groups bins into log-spaced bands sized to the plot width, takes each band's peak, smooths
	/// it and draws bars of equal width.
	/// </summary>
	private void DrawSpectrumBanded(DrawingContext dc, int n, double width, double height,
		double sampleRate, Brush barBrush)
	{
		double logSpan = Math.Log2(this._visibleFreqMax / this._visibleFreqMin);
		if (logSpan <= 0)
		{
			return;
		}

		// Bands per octave: bars of TargetBarPx that fit, divided by visible octaves, clamped to
		// 3..48. Example: 800 px over 20 Hz–20 kHz (about 9.97 octaves) fits 133 bars, 133 / 9.97
		// ≈ 13.3, so 13.
		int maxBandsLimit = Math.Max(1, (int)(width / TargetBarPx));
		int adaptiveSubdivisions = Math.Max(MinSubdivisions,
			Math.Min(MaxSubdivisions, (int)Math.Floor(maxBandsLimit / logSpan)));
		// Fills _bandEdges by ref, possibly reallocating it; later loops read edges i and i + 1,
		// so it holds at least bandCount + 1 entries.
		int bandCount = SpectrumGeometry.GenerateBandEdges(
			this._visibleFreqMin, this._visibleFreqMax, adaptiveSubdivisions, ref this._bandEdges);
		if (bandCount <= 0)
		{
			return;
		}

		// Reads the edges just generated, so it must follow GenerateBandEdges.
		this.ComputeBandPeaks(n, sampleRate, bandCount);

		// The envelope is indexed by band number, so when width or zoom changes the count, each
		// bar smooths from whatever the old band at that index held.
		if (this._bandEnvelope.Length < bandCount)
		{
			this._bandEnvelope = new double[bandCount];
		}
		for (int i = 0; i < bandCount; i++)
		{
			double target = this._bandPeaks[i];
			double current = this._bandEnvelope[i];
			this._bandEnvelope[i] = target > current
				? current + EnvelopeAttack * (target - current)
				: current + EnvelopeRelease * (target - current);
		}

		// Bars are placed by index at equal pixel widths rather than through FreqToX.
		double barWidth = width / bandCount;
		for (int i = 0; i < bandCount; i++)
		{
			double peak = this._bandEnvelope[i];
			if (peak < 1e-10)
			{
				continue;
			}

			// The geometric mean of the edges is the band's center on a log axis and serves as the
			// tilt frequency.
			double bandCenter = Math.Sqrt(this._bandEdges[i] * this._bandEdges[i + 1]);
			double h = NormalizedTiltedHeight(peak, bandCenter, height);
			// Bars under half a pixel tall are not drawn.
			if (h < 0.5)
			{
				continue;
			}

			double x = i * barWidth;
			dc.DrawRectangle(barBrush, null, new Rect(x, height - h, Math.Max(barWidth - 1, 0.5), h));
		}
	}

	/// <summary>
	/// Draws one bar per bin from binLow to binHigh, each at its own log-axis position, with
	/// per-bin attack/release smoothing.
	/// </summary>
	private void DrawSpectrumRawBins(DrawingContext dc, int n, double width, double height,
		double sampleRate, int binLow, int binHigh, Brush barBrush)
	{
		double hzPerBin = sampleRate / ((n - 1) * 2.0);
		if (this._binEnvelope.Length < n)
		{
			this._binEnvelope = new double[n];
		}

		// Only visible bins update their envelope, so bins scrolled out of view keep older values
		// until they return.
		for (int i = binLow; i <= binHigh && i < n; i++)
		{
			double target = this._displayBuffer[i];
			double current = this._binEnvelope[i];
			current = target > current
				? current + EnvelopeAttack * (target - current)
				: current + EnvelopeRelease * (target - current);
			this._binEnvelope[i] = current;

			if (current < 1e-10)
			{
				continue;
			}

			double lo = i * hzPerBin;
			double hi = (i + 1) * hzPerBin;
			// Tilt uses the bin's lower edge frequency, unlike the band center used in banded
			// mode.
			double h = NormalizedTiltedHeight(current, lo, height);
			if (h < 0.5)
			{
				continue;
			}

			double xLeft = this.FreqToX(lo, width);
			// Leaves a half-pixel gap between neighbouring bars, with a 0.5 px minimum width.
			double barWidth = Math.Max(this.FreqToX(hi, width) - xLeft - 0.5, 0.5);
			dc.DrawRectangle(barBrush, null, new Rect(xLeft, height - h, barWidth, h));
		}
	}

	/// <summary>
	/// Maps a value to a bar height: 10·log10(value) in dB (DbGridSpacing doubles as the factor
	/// 10), plus the frequency tilt, scaled from -70..0 dB onto 0..1 and clamped. Example: 0.01 is
	/// -20 dB; with zero tilt that is (−20 + 70) / 70 ≈ 0.71 of the height.
	/// </summary>
	private static double NormalizedTiltedHeight(double value, double freqHz, double height)
	{
		return Math.Clamp(
			(DbGridSpacing * Math.Log10(value) + SpectrumGeometry.DisplayTiltDb(freqHz) - DbRangeBottom) / DbRange,
			0,
			1) * height;
	}

	// ── dB scale ──

	private void DrawDbScale(DrawingContext dc, double scaleWidth, double width, double height)
	{
		// Panel behind the scale column, with only its top-left corner rounded to match the 4 px
		// background corners.
		StreamGeometry scaleBgGeom = new StreamGeometry();
		using (StreamGeometryContext sgc = scaleBgGeom.Open())
		{
			sgc.BeginFigure(new Point(0, 4), isFilled: true, isClosed: true);
			sgc.ArcTo(new Point(4, 0), new Size(4, 4), 0, isLargeArc: false,
				SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
			sgc.LineTo(new Point(scaleWidth, 0), isStroked: true, isSmoothJoin: false);
			sgc.LineTo(new Point(scaleWidth, height), isStroked: true, isSmoothJoin: false);
			sgc.LineTo(new Point(0, height), isStroked: true, isSmoothJoin: false);
		}
		scaleBgGeom.Freeze();
		dc.DrawGeometry(PanelBrush, null, scaleBgGeom);

		// Steps 0, -10, … -70 dB, eight labels; 0 gets a fixed text and the rest their integer
		// value.
		for (double db = 0; db >= DbRangeBottom; db -= DbGridSpacing)
		{
			double normalized = (db - DbRangeBottom) / DbRange;
			double y = height * (1.0 - normalized);

			// Grid lines run across the plot right of the column; the 0 dB line is omitted since
			// it lies on the top edge.
			if (db < 0)
			{
				dc.DrawLine(DbGridPen, new Point(scaleWidth, y), new Point(scaleWidth + width, y));
			}

			string dbText = db == 0 ? awe.jlw(33599) : ((int)db).ToString(CultureInfo.InvariantCulture);
			FormattedText ft = this.MakeText(dbText, DbGridSpacing, LabelTextBrush);
			double labelX = scaleWidth - ft.Width - 2;
			// Labels are centered on their line but clamped inside the plot height, so the 0 and
			// -70 dB labels aren't cut off.
			double labelY = Math.Clamp(y - ft.Height / 2.0, 0, Math.Max(0, height - ft.Height));
			dc.DrawText(ft, new Point(labelX, labelY));
		}
	}

	// ── Label bar ──

	private void DrawLabelBar(DrawingContext dc, double totalWidth, double height,
		double areaWidth, double width)
	{
		// The label bar sits directly below the plot and spans the full width, with its bottom
		// corners rounded.
		double labelBarY = height;
		Rect lblRect = new Rect(0, labelBarY, totalWidth, LabelBarHeight);
		StreamGeometry lblGeom = new StreamGeometry();
		using (StreamGeometryContext lgc = lblGeom.Open())
		{
			lgc.BeginFigure(new Point(lblRect.Left, lblRect.Top), isFilled: true, isClosed: true);
			lgc.LineTo(new Point(lblRect.Right, lblRect.Top), isStroked: true, isSmoothJoin: false);
			lgc.LineTo(new Point(lblRect.Right, lblRect.Bottom - 4), isStroked: true, isSmoothJoin: false);
			lgc.ArcTo(new Point(lblRect.Right - 4, lblRect.Bottom), new Size(4, 4), 0,
				isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
			lgc.LineTo(new Point(lblRect.Left + 4, lblRect.Bottom), isStroked: true, isSmoothJoin: false);
			lgc.ArcTo(new Point(lblRect.Left, lblRect.Bottom - 4), new Size(4, 4), 0,
				isLargeArc: false, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
		}
		lblGeom.Freeze();
		dc.DrawGeometry(PanelBrush, null, lblGeom);

		foreach (double freq in this.GetVisibleLabels(width))
		{
			if (freq < this._visibleFreqMin || freq > this._visibleFreqMax)
			{
				continue;
			}
			// Shifted back into control coordinates because this is drawn outside the plot
			// transform.
			double x = this.FreqToX(freq, width) + areaWidth;
			FormattedText ft = this.MakeText(SpectrumGeometry.FormatFreqLabel(freq), DbGridSpacing, LabelTextBrush);
			double tx = x - ft.Width / 2.0;
			double ty = labelBarY + (LabelBarHeight - ft.Height) / 2.0;
			// Skips a label whose center falls left of the plot or whose left side starts beyond
			// the control.
			if (tx < areaWidth - ft.Width / 2.0 || tx > totalWidth)
			{
				continue;
			}
			dc.DrawText(ft, new Point(tx, ty));
		}
	}

	// ── Drag highlight ──

	private void DrawDragHighlight(DrawingContext dc, double width, double height)
	{
		// An edge is highlighted while hovered or dragged; hover takes priority, and body drags or
		// no edge draw nothing.
		AudioTrigger? active = this._hoverTrigger ?? this._dragTrigger;
		DragEdge edge = this._dragging != DragEdge.None ? this._dragging : this._hoverEdge;
		if (active == null || edge == DragEdge.None || edge == DragEdge.Body)
		{
			return;
		}

		double freq = edge == DragEdge.Left ? active.FreqFrom : active.FreqTo;
		double x = this.FreqToX(freq, width);
		dc.DrawLine(DragHighlightPen, new Point(x, 0), new Point(x, height));
	}

	// ── Sample rate ──

	private double EffectiveSampleRate()
	{
		// Prefers the source's reported rate, then the SampleRate property, then 48 kHz, so bin
		// spacing is always computed from a positive rate.
		int sr = this._source?.SampleRate ?? 0;
		if (sr <= 0)
		{
			sr = (int)this.SampleRate;
		}
		return sr > 0 ? sr : 48000;
	}

	// ── Gradient brush ──

	private Brush BuildBarBrush(double height)
	{
		// Absolute mapping spans the gradient over the full plot height, so a bar's color depends
		// on vertical position, not its own height.
		LinearGradientBrush g = new LinearGradientBrush()
		{
			StartPoint = new Point(0, 0),
			EndPoint = new Point(0, height),
			MappingMode = BrushMappingMode.Absolute,
		};
		g.GradientStops.Add(new GradientStop(BarTopColor, 0.0));
		g.GradientStops.Add(new GradientStop(BarBottomColor, 1.0));
		g.Freeze();
		return g;
	}

	private FormattedText MakeText(string text, double size, Brush brush)
	{
		// All text uses invariant culture, left-to-right flow, the shared typeface and the DPI
		// captured at load.
		return new FormattedText(
			text,
			CultureInfo.InvariantCulture,
			FlowDirection.LeftToRight,
			LabelTypeface,
			size,
			brush,
			this._pixelsPerDip);
	}

	// ── Coordinate conversion ──

	private double FreqToX(double freq, double width)
	{
		// Both conversions use the current zoom window; x is in plot coordinates, 0 at the dB
		// scale's right edge.
		return SpectrumGeometry.FreqToX(freq, width, this._visibleFreqMin, this._visibleFreqMax);
	}

	private double XToFreq(double x, double width)
	{
		return SpectrumGeometry.XToFreq(x, width, this._visibleFreqMin, this._visibleFreqMax);
	}

	/// <summary>
	/// Stores in _bandPeaks the largest display value among the bins of each band.
	/// </summary>
	private void ComputeBandPeaks(int numBins, double sampleRate, int bandCount)
	{
		if (this._bandPeaks.Length < bandCount)
		{
			this._bandPeaks = new double[bandCount];
		}

		double hzPerBin = sampleRate / ((numBins - 1) * 2.0);
		if (hzPerBin <= 0)
		{
			return;
		}

		for (int i = 0; i < bandCount; i++)
		{
			double loHz = this._bandEdges[i];
			double hiHz = this._bandEdges[i + 1];

			// Bin 0 is skipped; a band spans floor(lo / hzPerBin) to floor(hi / hzPerBin), so a
			// bin on a shared edge can count toward two bands.
			int lo = Math.Max(1, (int)(loHz / hzPerBin));
			int hi = Math.Min(numBins - 1, (int)(hiHz / hzPerBin));

			// lo exceeds hi only through clamping: a band lying below the first bin's spacing, or
			// starting past the last bin. Such a band takes the bin nearest its midpoint, clamped
			// to 1..n-1.
			if (lo > hi)
			{
				int nearestBin = Math.Clamp((int)((loHz + hiHz) / 2.0 / hzPerBin), 1, numBins - 1);
				this._bandPeaks[i] = this._displayBuffer[nearestBin];
			}
			else
			{
				double peak = 0;
				for (int bin = lo; bin <= hi; bin++)
				{
					if (this._displayBuffer[bin] > peak)
					{
						peak = this._displayBuffer[bin];
					}
				}
				this._bandPeaks[i] = peak;
			}
		}
	}

	/// <summary>
	/// Keeps a third-octave frequency only if it lies in view and at least 50 px right of the last
	/// kept one, so labels thin as the plot narrows or the view widens.
	/// </summary>
	private List<double> GetVisibleLabels(double width)
	{
		List<double> result = new List<double>();
		double lastX = double.NegativeInfinity;

		foreach (double f in ThirdOctaveFreqs)
		{
			if (f < this._visibleFreqMin || f > this._visibleFreqMax)
			{
				continue;
			}

			double x = this.FreqToX(f, width);
			if (x - lastX >= MinZoomRange)
			{
				result.Add(f);
				lastX = x;
			}
		}
		return result;
	}

	/// <summary>
	/// Returns the first IsAutoBeat trigger; later ones are ignored by both the timer update and
	/// drawing.
	/// </summary>
	private AudioTrigger? FindAutoBeatTrigger()
	{
		IList<AudioTrigger>? triggers = this.Triggers;
		if (triggers == null)
		{
			return null;
		}
		for (int i = 0; i < triggers.Count; i++)
		{
			if (triggers[i].IsAutoBeat)
			{
				return triggers[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Unparseable strings fall back to gray and are cached too, so conversion isn't retried every
	/// frame.
	/// </summary>
	private (Brush Fill, Brush Accent) GetBrushes(string hexColor)
	{
		if (this._brushCache.TryGetValue(hexColor, out (Brush Fill, Brush Accent) cached))
		{
			return cached;
		}

		Color c;
		try
		{
			c = (Color)ColorConverter.ConvertFromString(hexColor);
		}
		catch
		{
			c = Colors.Gray;
		}

		Brush fill = Frozen(new SolidColorBrush(c));
		(Brush, Brush) pair = (fill, fill);
		this._brushCache[hexColor] = pair;
		return pair;
	}

	/// <summary>
	/// Frozen brushes and pens can't change, so they are shared across renders without change
	/// tracking.
	/// </summary>
	private static Brush Frozen(SolidColorBrush b)
	{
		b.Freeze();
		return b;
	}

	private static Pen FrozenPen(Brush brush, double thickness)
	{
		Pen p = new Pen(brush, thickness);
		p.Freeze();
		return p;
	}

	private static Pen FrozenPen(Brush brush, double thickness, PenLineCap cap)
	{
		Pen p = new Pen(brush, thickness) { StartLineCap = cap, EndLineCap = cap };
		p.Freeze();
		return p;
	}

	// ── Mouse interaction ──

	private enum DragEdge { None, Left, Right, Body }

	/// <summary>
	/// Drag state: which part is held and of which trigger; set on a left press, cleared on left
	/// release.
	/// </summary>
	private DragEdge _dragging = DragEdge.None;
	private AudioTrigger? _dragTrigger;
	/// <summary>
	/// Hover state drives the resize cursor and edge highlight; refreshed only while not dragging
	/// or panning.
	/// </summary>
	private DragEdge _hoverEdge = DragEdge.None;
	private AudioTrigger? _hoverTrigger;
	/// <summary>
	/// Body drag stores the press x and both edges in log2 Hz, so each move is applied to the
	/// original range instead of accumulating.
	/// </summary>
	private double _bodyDragStartX;
	private double _bodyDragStartLogFrom;
	private double _bodyDragStartLogTo;
	/// <summary>
	/// Pan state: press point and the window at press time; each move is measured from these.
	/// </summary>
	private bool _isPanning;
	private Point _panStartPoint;
	private double _panStartFreqMin;
	private double _panStartFreqMax;

	/// <summary>
	/// Count of valid bins from the last successful tick; 0 until then, which keeps DrawSpectrum
	/// idle.
	/// </summary>
	private int _spectrumLength;
	private double _beatWindowOpacity;
	private double _beatPhaseDisplay;
	private IBeatDetectorOutput? _latestBeatInfo;

	/// <summary>
	/// Converts the position to plot x by subtracting DbScaleWidth before hit testing, matching the
	/// render transform.
	/// </summary>
	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		Point pos = e.GetPosition(this);
		double width = this.ActualWidth - DbScaleWidth;
		double x = pos.X - DbScaleWidth;

		// Middle button starts a pan; capturing the mouse keeps move and release events arriving
		// after the pointer leaves the control.
		if (e.ChangedButton == MouseButton.Middle && e.ButtonState == MouseButtonState.Pressed)
		{
			this._isPanning = true;
			this._panStartPoint = pos;
			this._panStartFreqMin = this._visibleFreqMin;
			this._panStartFreqMax = this._visibleFreqMax;
			this.Cursor = Cursors.Hand;
			this.CaptureMouse();
			e.Handled = true;
			return;
		}

		if (e.ChangedButton != MouseButton.Left)
		{
			return;
		}

		// Left double-click resets zoom to the full range and returns before any trigger hit test.
		if (e.ClickCount == 2)
		{
			this._visibleFreqMin = MinFreq;
			this._visibleFreqMax = MaxFreq;
			this.InvalidateVisual();
			e.Handled = true;
			return;
		}

		(AudioTrigger? hitTrigger, DragEdge hitEdge) = this.HitTestEdge(x, width);
		// Edges are tested before bodies, so a press within EdgeHitZone of an edge resizes rather
		// than moves the region.
		if (hitTrigger != null && hitEdge != DragEdge.None)
		{
			this._dragTrigger = hitTrigger;
			this._dragging = hitEdge;
			this.SelectedTriggerIndex = hitTrigger.Index;
			this.CaptureMouse();
			e.Handled = true;
			return;
		}

		AudioTrigger? regionHit = this.HitTestRegion(x, width);
		if (regionHit != null)
		{
			this.SelectedTriggerIndex = regionHit.Index;
			this._dragTrigger = regionHit;
			this._dragging = DragEdge.Body;
			this._bodyDragStartX = pos.X;
			// Log2 edges let a body drag shift the range by a fixed number of octaves, keeping its
			// width on the log axis.
			this._bodyDragStartLogFrom = Math.Log2(regionHit.FreqFrom);
			this._bodyDragStartLogTo = Math.Log2(regionHit.FreqTo);
			this.Cursor = Cursors.Hand;
			this.CaptureMouse();
			e.Handled = true;
			return;
		}

		// A left press on empty space clears the selection.
		this.SelectedTriggerIndex = -1;
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		Point pos = e.GetPosition(this);
		double width = this.ActualWidth - DbScaleWidth;
		double x = pos.X - DbScaleWidth;
		if (width <= 0)
		{
			return;
		}

		if (this._isPanning)
		{
			// Pan moves the start window by the drag distance as a fraction of the log span,
			// negated so the spectrum follows the pointer. Example: in a 10-octave view on an 800
			// px plot, dragging 80 px right moves the window one octave lower.
			double dx = pos.X - this._panStartPoint.X;
			double startLog = Math.Log2(this._panStartFreqMin);
			double endLog = Math.Log2(this._panStartFreqMax);
			double logRange = endLog - startLog;
			double logDelta = -(dx / width) * logRange;
			this.ApplyPan(startLog + logDelta, endLog + logDelta);
			this.InvalidateVisual();
			e.Handled = true;
			return;
		}

		if (this._dragging != DragEdge.None && this._dragTrigger != null)
		{
			if (this._dragging == DragEdge.Body)
			{
				double minLog = Math.Log2(this._visibleFreqMin);
				double maxLog = Math.Log2(this._visibleFreqMax);
				double logSpan = maxLog - minLog;
				if (logSpan <= 0)
				{
					return;
				}

				// Same pixel-to-octave ratio as panning, from the current view span.
				double logDelta = ((pos.X - this._bodyDragStartX) / width) * logSpan;
				double newLogFrom = this._bodyDragStartLogFrom + logDelta;
				double newLogTo = this._bodyDragStartLogTo + logDelta;
				double size = this._bodyDragStartLogTo - this._bodyDragStartLogFrom;

				// Clamped so the range stays within 20 Hz–20 kHz while keeping its log width.
				double minAllowed = Math.Log2(MinFreq);
				double maxAllowed = Math.Log2(MaxFreq);
				if (newLogFrom < minAllowed)
				{
					newLogFrom = minAllowed;
					newLogTo = minAllowed + size;
				}
				if (newLogTo > maxAllowed)
				{
					newLogTo = maxAllowed;
					newLogFrom = maxAllowed - size;
				}

				// Written directly into the trigger on every move, rounded to whole Hz.
				this._dragTrigger.FreqFrom = (int)Math.Round(Math.Pow(2.0, newLogFrom));
				this._dragTrigger.FreqTo = (int)Math.Round(Math.Pow(2.0, newLogTo));
			}
			else
			{
				// Edge drags map the pointer to Hz, clamp to 20–20000, and accept the value only
				// while FreqFrom stays below FreqTo; otherwise the edge stays put.
				int freq = (int)Math.Round(this.XToFreq(x, width));
				freq = Math.Clamp(freq, (int)MinFreq, (int)MaxFreq);
				if (this._dragging == DragEdge.Left)
				{
					if (freq < this._dragTrigger.FreqTo)
					{
						this._dragTrigger.FreqFrom = freq;
					}
				}
				else if (freq > this._dragTrigger.FreqFrom)
				{
					this._dragTrigger.FreqTo = freq;
				}
			}
			this.InvalidateVisual();
			e.Handled = true;
			return;
		}

		(AudioTrigger? hoverTrig, DragEdge hoverEdge) = this.HitTestEdge(x, width);
		// Hover updates only when the trigger or edge changes, so plain movement doesn't
		// re-render.
		if (hoverTrig != this._hoverTrigger || hoverEdge != this._hoverEdge)
		{
			this._hoverTrigger = hoverTrig;
			this._hoverEdge = hoverEdge;
			if (hoverEdge != DragEdge.None)
			{
				this.Cursor = Cursors.SizeWE;
			}
			else
			{
				// Away from edges, the hand cursor marks a draggable region body.
				this.Cursor = this.HitTestRegion(x, width) != null
					? Cursors.Hand
					: Cursors.Arrow;
			}
			this.InvalidateVisual();
		}
	}

	protected override void OnMouseUp(MouseButtonEventArgs e)
	{
		base.OnMouseUp(e);
		// Each release ends only the gesture its own button started.
		if (this._isPanning && e.ChangedButton == MouseButton.Middle)
		{
			this._isPanning = false;
			this.Cursor = Cursors.Arrow;
			this.ReleaseMouseCapture();
			e.Handled = true;
			return;
		}
		if (this._dragging != DragEdge.None && e.ChangedButton == MouseButton.Left)
		{
			this._dragging = DragEdge.None;
			this._dragTrigger = null;
			this.Cursor = Cursors.Arrow;
			this.ReleaseMouseCapture();
			this.InvalidateVisual();
		}
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		// While a drag or pan holds capture the hover state is kept, since leaving the bounds
		// doesn't end the gesture.
		if (this._dragging == DragEdge.None && !this._isPanning)
		{
			this._hoverTrigger = null;
			this._hoverEdge = DragEdge.None;
			this.Cursor = Cursors.Arrow;
			this.InvalidateVisual();
		}
	}

	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		base.OnMouseWheel(e);
		Point pos = e.GetPosition(this);
		double width = this.ActualWidth - DbScaleWidth;
		double x = pos.X - DbScaleWidth;
		if (width <= 0)
		{
			return;
		}

		// Only the sign of Delta is used, so each notch zooms or pans by a fixed step.
		double delta = e.Delta;
		if (delta == 0)
		{
			return;
		}

		if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
		{
			double startLog = Math.Log2(this._visibleFreqMin);
			double endLog = Math.Log2(this._visibleFreqMax);
			// Shift+wheel pans by 10% of the visible log span; wheel up moves toward lower
			// frequencies.
			double logDelta = ((endLog - startLog) * 0.1) * (delta > 0 ? -1 : 1);
			this.ApplyPan(startLog + logDelta, endLog + logDelta);
		}
		else
		{
			double cursorFreq = this.XToFreq(x, width);
			// Zoom keeps the frequency under the pointer fixed by scaling both log distances to
			// the edges by 0.8 (in) or 1.25 (out). Example: full view with the pointer at 1 kHz
			// zooms in to about 44 Hz–11 kHz.
			double factor = delta > 0 ? 0.8 : 1.25;

			double cursorLog = Math.Log2(cursorFreq);
			double minLog = Math.Log2(this._visibleFreqMin);
			double maxLog = Math.Log2(this._visibleFreqMax);

			double newMinLog = cursorLog - ((cursorLog - minLog) * factor);
			double newMaxLog = cursorLog + ((maxLog - cursorLog) * factor);

			double newRangeValue = Math.Pow(2, newMaxLog) - Math.Pow(2, newMinLog);
			// A zoom leaving under 50 Hz visible is ignored but still marks the event handled.
			if (newRangeValue < MinZoomRange)
			{
				e.Handled = true;
				return;
			}

			double maxMinLog = Math.Log2(MinFreq);
			double maxMaxLog = Math.Log2(MaxFreq);
			// Clamping comes after the span check and per edge: an edge that would pass 20 Hz or
			// 20 kHz stops there while the other edge still moves.
			newMinLog = Math.Max(maxMinLog, newMinLog);
			newMaxLog = Math.Min(maxMaxLog, newMaxLog);

			this._visibleFreqMin = Math.Pow(2, newMinLog);
			this._visibleFreqMax = Math.Pow(2, newMaxLog);
		}

		this.InvalidateVisual();
		e.Handled = true;
	}

	/// <summary>
	/// Slides an out-of-range window back inside 20 Hz–20 kHz while preserving its log width; the
	/// final Max/Min absorbs rounding from Pow.
	/// </summary>
	private void ApplyPan(double startLog, double endLog)
	{
		double maxMinLog = Math.Log2(MinFreq);
		double maxMaxLog = Math.Log2(MaxFreq);

		if (startLog < maxMinLog)
		{
			endLog += maxMinLog - startLog;
			startLog = maxMinLog;
		}
		if (endLog > maxMaxLog)
		{
			startLog -= endLog - maxMaxLog;
			endLog = maxMaxLog;
		}

		this._visibleFreqMin = Math.Max(MinFreq, Math.Pow(2, startLog));
		this._visibleFreqMax = Math.Min(MaxFreq, Math.Pow(2, endLog));
	}

	/// <summary>
	/// Returns the first non-auto-beat trigger in list order with an edge within EdgeHitZone of x;
	/// the left edge is checked first, so on a very narrow region it wins.
	/// </summary>
	private (AudioTrigger?, DragEdge) HitTestEdge(double x, double width)
	{
		IList<AudioTrigger>? triggers = this.Triggers;
		if (triggers == null)
		{
			return (null, DragEdge.None);
		}

		for (int i = 0; i < triggers.Count; i++)
		{
			AudioTrigger t = triggers[i];
			if (t.IsAutoBeat)
			{
				continue;
			}

			double left = this.FreqToX(t.FreqFrom, width);
			double right = this.FreqToX(t.FreqTo, width);

			if (Math.Abs(x - left) <= EdgeHitZone)
			{
				return (t, DragEdge.Left);
			}
			if (Math.Abs(x - right) <= EdgeHitZone)
			{
				return (t, DragEdge.Right);
			}
		}

		return (null, DragEdge.None);
	}

	/// <summary>
	/// Returns the first non-auto-beat trigger whose span from FreqFrom's x to FreqTo's x,
	/// inclusive, contains x; overlapping regions resolve to the earlier one in the list.
	/// </summary>
	private AudioTrigger? HitTestRegion(double x, double width)
	{
		IList<AudioTrigger>? triggers = this.Triggers;
		if (triggers == null)
		{
			return null;
		}

		for (int i = 0; i < triggers.Count; i++)
		{
			AudioTrigger t = triggers[i];
			if (t.IsAutoBeat)
			{
				continue;
			}

			double left = this.FreqToX(t.FreqFrom, width);
			double right = this.FreqToX(t.FreqTo, width);

			if (x >= left && x <= right)
			{
				return t;
			}
		}

		return null;
	}
}
