using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ELM.Model.Audio;
using ELM.Model.Sequences;

namespace ELM.View.Config.Sound.Controls;

/// <summary>A dot that flashes on each beat and fades until the next, so the tempo page shows
/// the beat the master tempo (or, without one, the detector) is following.</summary>
public class BeatPulseControl : FrameworkElement
{
	private ISpectrumBeatSource? m_source;
	private MasterTempo? m_tempo;
	private DispatcherTimer? m_refreshTimer;
	private double m_level;

	public BeatPulseControl()
	{
		Focusable = false;
		MinHeight = 24;
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
	}

	public void SetSource(ISpectrumBeatSource? source)
	{
		m_source = source;
	}

	public void SetTempo(MasterTempo? tempo)
	{
		m_tempo = tempo;
	}

	private void OnLoaded(object sender, RoutedEventArgs a)
	{
		m_refreshTimer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
		m_refreshTimer.Tick += OnRefreshTick;
		m_refreshTimer.Start();
	}

	private void OnUnloaded(object sender, RoutedEventArgs a)
	{
		if (m_refreshTimer == null) return;
		m_refreshTimer.Stop();
		m_refreshTimer.Tick -= OnRefreshTick;
		m_refreshTimer = null;
	}

	private void OnRefreshTick(object? sender, EventArgs a)
	{
		double phase;
		if (m_tempo != null) phase = m_tempo.PhaseBeats;
		else if (m_source != null) phase = m_source.Beat.BeatPhase;
		else return;
		// Full at the beat, fading to nothing just before the next one.
		m_level = 1.0 - (phase - Math.Floor(phase));
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		double r = Math.Max(0, Math.Min(ActualWidth, ActualHeight) / 2 - 2);
		var centre = new Point(ActualWidth / 2, ActualHeight / 2);
		dc.DrawEllipse(Brushes.Transparent, new Pen(Brushes.Gray, 1), centre, r, r);
		var fill = new SolidColorBrush(Color.FromArgb((byte)(255 * m_level), 255, 140, 0));
		dc.DrawEllipse(fill, null, centre, r, r);
	}
}
