/*
 * Contracts for audio beat tracking: a detector output with beat phase, tempo in BPM, confidence,
 * dominant and trigger frequency bands and onset strengths, and a source that supplies that output
 * along with a spectrum copy and its sample rate.
 */
using System;

namespace ELM.Model.Audio
{
	public enum BeatDetectionSpeed
	{
		Steady,
		Fast
	}

	public interface IBeatDetectorOutput
	{
		double BeatPhase { get; }
		double TempoBpm { get; }
		double Confidence { get; }
		int DominantBandIndex { get; }
		double DominantBandFreqLow { get; }
		double DominantBandFreqHigh { get; }
		double TriggerFreqLow { get; }
		double TriggerFreqHigh { get; }
		double TriggerConvergence { get; }
		/// <summary>
		/// Fills a span the caller provides, so the caller owns and sizes the buffer.
		/// </summary>
		void GetOnsetStrengths (Span<double> output);
	}

	public interface ISpectrumBeatSource
	{
		IBeatDetectorOutput Beat { get; }

		int CopySpectrum (Span<float> destination);

		int SampleRate { get; }
	}

	public enum TriggerMode
	{
		Level,
		Beat
	}
}
