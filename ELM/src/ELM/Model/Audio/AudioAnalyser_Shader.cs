/*
 * Turns pushed audio blocks into spectrum and level data that is published as immutable snapshots.
 * PushSamples writes into a ring buffer one FFT frame long, then computeFFT windows that frame,
 * runs the forward transform and tracks peak and RMS level. computeSubBands folds the bins into
 * 128 quadratically widening sub-bands with decay, running averages, variance and beat values, and
 * evaluateSoundVariables pools those bands into low, mid and high figures. publish copies the
 * results into a new snapshot swapped in with a volatile write, so a reader on another thread sees
 * one consistent set. SpectrumGeometry holds stateless helpers for a log-frequency display axis,
 * band edges, tilt and labels.
 */
using System;

namespace ELM.Model.Audio
{
    /// <summary>
    /// Real-time audio analyser that produces spectrum + VU data for the
    /// shader-translation backends (GLSL, HLSL, …): 128 sub-bands, dB scaling,
    /// fall-off, smoothing, bass/mid/hi pooling, beat detection and auto-gain.
    ///
    /// <para>
    /// The render thread reads through <see cref="Snapshot"/>, which returns the
    /// most recently published copy of the state.
    /// </para>
    /// </summary>
    public sealed class ShaderAudioAnalyser
    {
        public const int NbSubBands = 128;
        public const double DefaultVolumeDb = -15d;

        // ------------------------------------------------------------------
        // Static constants
        // ------------------------------------------------------------------
        private const double MaxLowFrequencyHz = 120.0;
        private const double MaxMidFrequencyHz = 3500.0;

        // ------------------------------------------------------------------
        // Immutable configuration
        // ------------------------------------------------------------------
        private readonly int m_sampleRate;
        private readonly int m_fftLength;
        private readonly FftD m_fft;
        private readonly double[] m_window;

        // ------------------------------------------------------------------
        // FFT working buffers
        // ------------------------------------------------------------------
        private readonly double[] m_fftInSamples;
        private readonly double[] m_fftOutReal;
        private readonly double[] m_fftOutImag;

        private readonly float[] m_ringBuffer;
        private int m_ringWriteIndex;
        private readonly byte[] m_sampleBytes;

        // ------------------------------------------------------------------
        // Sub-band state
        // ------------------------------------------------------------------
        private sealed class SubBand
        {
            /// <summary>
            /// freq1 and freq2 are inclusive FFT bin indices, and nbFreqs is their count.
            /// </summary>
            public int freq1, freq2, nbFreqs;
            public double energyAvg;
            public double energyVariance;
            public double beatValue;
            public double energyInstant;

            public double computeEnergyInstant(double value, double speedFalloff,
                double deltaTimeInSeconds)
            {
                return computeEnergyInstant(value, energyInstant, speedFalloff, deltaTimeInSeconds);
            }

            /// <summary>
            /// Peak hold with linear decay: a rise is taken at once, and a fall drops by at most
            /// 400 × speedFalloff × deltaTime, e.g. previous 80, a 50, falloff 1, dt 0.05 gives
            /// max(80 − 20, 50) = 60.
            /// </summary>
            public static double computeEnergyInstant(double a, double previous,
                double speedFalloff, double deltaTimeInSeconds)
            {
                if (a > previous) return a;
                return Math.Max(previous - 400d * speedFalloff * deltaTimeInSeconds, a);
            }
        }

        private readonly SubBand[] m_subBands = new SubBand[NbSubBands];
        /// <summary>
        /// Per-band display bytes are kept between calls because each new value may only fall 15
        /// below the previous one.
        /// </summary>
        private readonly byte[] m_fftBytes = new byte[NbSubBands];

        /// <summary>
        /// Averaging rates are scaled by fftLength / sampleRate and weighted by the elapsed value
        /// in computeNewAvg, e.g. 1024 bins at 48000 Hz gives an up rate of about 0.0384.
        /// </summary>
        private readonly double m_subBandAveragerUp;
        private readonly double m_subBandAveragerDown;

        // ------------------------------------------------------------------
        // User-facing parameters
        // ------------------------------------------------------------------
        public bool AutoGain { get; set; } = true;
        public double AutoGainUpDelaySeconds { get; set; } = 10;
        public double AutoGainVolumeDB { get; set; } = DefaultVolumeDb;
        public double BandFalloffSpeedMultiplier { get; set; } = 1d;

        /// <summary>
        /// Target level that AutoGainVolumeDB is eased toward in updateAutoGainVolume.
        /// </summary>
        private double m_volumeTargetForAutoGainDB = DefaultVolumeDb;
        private double m_volumeDB = DefaultVolumeDb;

        // ------------------------------------------------------------------
        // Aggregated sound variables
        // ------------------------------------------------------------------
        private double m_rms;
        private double m_soundLow, m_soundMid, m_soundHi;
        private double m_soundLowAvg, m_soundMidAvg, m_soundHiAvg;
        private double m_soundLowBeat, m_soundMidBeat, m_soundHiBeat;
        private double m_soundRms, m_soundRmsAvg, m_soundRmsBeat;
        private double m_maxVariance;
        private int m_maxVarianceSoundBandIndex;
        /// <summary>
        /// These band boundaries hold only until assignFrequenciesToSubBands, which the constructor
        /// calls, overwrites them.
        /// </summary>
        private int m_lastLowSubBandIndex = 2;
        private int m_lastMidSubBandIndex = 20;
        /// <summary>
        /// Index of the most variable, rising band in each group, carried from call to call by
        /// computeSummaryBand.
        /// </summary>
        private int m_lowStarBandIndex, m_midStarBandIndex, m_hiStarBandIndex;

        /// <summary>
        /// Largest absolute sample seen since the last auto-gain reset.
        /// </summary>
        private float m_maxSampleValueForAutoGain;
        private double m_elapsedSecondsSinceResetForAutoGain;

        // ------------------------------------------------------------------
        // Frequency range
        // ------------------------------------------------------------------
        private int m_lowerFrequencyHz = 1;
        private int m_upperFrequencyHz = 5500;

        // ------------------------------------------------------------------
        // Snapshot publication (written by DSP thread, read by render)
        // ------------------------------------------------------------------
        private ShaderAudioSnapshot m_snapshot;
        private long m_version;

        // ------------------------------------------------------------------
        // Constructor
        // ------------------------------------------------------------------
        public ShaderAudioAnalyser(int sampleRate, int samplesPerEvent)
        {
            if (sampleRate <= 0)
                throw new ArgumentOutOfRangeException(nameof(sampleRate), sampleRate, "Sample rate must be greater than zero");
            if (samplesPerEvent < 2)
                throw new ArgumentOutOfRangeException(nameof(samplesPerEvent), samplesPerEvent, "Samples per event must be greater than 2");

            m_sampleRate = sampleRate;
            // The FFT length is the largest power of two not above samplesPerEvent, e.g. 1500
            // gives 2^10 = 1024.
            m_fftLength = (int)Math.Pow(2d, Math.Floor(Math.Log(samplesPerEvent, 2)));
            m_fft = new FftD(m_fftLength);
            m_fftInSamples = new double[m_fftLength];
            m_fftOutReal = new double[m_fft.SpectrumSize];
            m_fftOutImag = new double[m_fft.SpectrumSize];
            // The ring holds exactly one FFT frame, so each analysis always sees the most recent
            // fftLength samples.
            m_ringBuffer = new float[m_fftLength];
            m_window = new double[m_fftLength];
            m_sampleBytes = new byte[m_fftLength];

            for (int a = 0; a < NbSubBands; a++)
                m_subBands[a] = new SubBand();

            m_subBandAveragerDown = 1.9500000000000002 * m_fftLength / m_sampleRate;
            m_subBandAveragerUp = 1.7999999999999998 * m_fftLength / m_sampleRate;

            // Both must run before any PushSamples, since computeFFT reads m_window and
            // computeSubBands reads each band's bin range.
            computeWindow();
            assignFrequenciesToSubBands();

            // Seed an initial snapshot so the first render frame has valid data.
            publish();
        }

        // ==================================================================
        //  Settings
        // ==================================================================
        public double VolumeDB
        {
            get { return m_volumeDB; }
            // Manual gain is clamped to [-50, 50] dB.
            set { m_volumeDB = Constants.restrainValue(value, -50, 50); }
        }

        /// <summary>
        /// With AutoGain on, the manual VolumeDB is ignored and the adapted level is used.
        /// </summary>
        public double ComputedVolumeDB => AutoGain ? AutoGainVolumeDB : m_volumeDB;

        /// <summary>
        /// Lower frequency for spectrum analysis (Hz). Changing it triggers a
        /// re-assignment of sub-band frequency ranges.
        /// </summary>
        public int LowerFrequencyHz
        {
            get { return m_lowerFrequencyHz; }
            set
            {
                if (value == m_lowerFrequencyHz) return;
                m_lowerFrequencyHz = value;
                // The reassignment also zeroes each band's average and instant energy, so the
                // spectrum restarts from silence.
                assignFrequenciesToSubBands();
            }
        }

        /// <summary>
        /// Upper frequency for spectrum analysis (Hz). Changing it triggers a
        /// re-assignment of sub-band frequency ranges; the value is then raised
        /// to at least the upper bound of the last sub-band.
        /// </summary>
        public int UpperFrequencyHz
        {
            get { return m_upperFrequencyHz; }
            set
            {
                if (value == m_upperFrequencyHz) return;
                m_upperFrequencyHz = value;
                assignFrequenciesToSubBands();

                double f1, f2;
                getFrequencies(NbSubBands - 1, out f1, out f2);
                // The stored value is raised to the top of the last band when the grid ends above
                // the requested frequency.
                m_upperFrequencyHz = Math.Max(m_upperFrequencyHz, (int)f2);
            }
        }

        public int FftLength => m_fftLength;
        public int SampleRate => m_sampleRate;

        /// <summary>
        /// Returns the frequency bounds (Hz) of the given sub-band.
        /// </summary>
        public void getFrequencies(int band, out double f1, out double f2)
        {
            f1 = f2 = 0;
            if (band < 0 || band >= NbSubBands) return;
            // Bin width in Hz, e.g. 48000 / 1024 = 46.875, so bins 3..5 give 140.625 to 234.375
            // Hz.
            double fcIncrement = (double)m_sampleRate / m_fftLength;
            f1 = fcIncrement * m_subBands[band].freq1;
            f2 = fcIncrement * m_subBands[band].freq2;
        }

        // ==================================================================
        //  Snapshot publication
        // ==================================================================
        /// <summary>
        /// Returns the most recently published analysis snapshot.
        /// </summary>
        public ShaderAudioSnapshot Snapshot => System.Threading.Volatile.Read(ref m_snapshot);

        private void publish()
        {
            // The byte arrays are cloned so that later pushes cannot alter a published snapshot;
            // the version starts at 0 and rises by one per publish.
            var snapshot = new ShaderAudioSnapshot
            {
                Version = m_version++,
                FftBytes = (byte[])m_fftBytes.Clone(),
                SampleBytes = (byte[])m_sampleBytes.Clone(),
                Rms = m_soundRms,
                RmsAvg = m_soundRmsAvg,
                RmsBeat = m_soundRmsBeat,
                Low = m_soundLow,
                LowAvg = m_soundLowAvg,
                LowBeat = m_soundLowBeat,
                Mid = m_soundMid,
                Hi = m_soundHi,
                HiAvg = m_soundHiAvg
            };
            // The object is fully built before this write, so readers never see a half-filled
            // snapshot.
            System.Threading.Volatile.Write(ref m_snapshot, snapshot);
        }

        // ==================================================================
        //  PUBLIC PIPELINE ENTRY POINT
        // ==================================================================
        public void PushSamples(float[] samples, int nbSamples)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            if (nbSamples <= 0 || nbSamples > samples.Length)
                throw new ArgumentOutOfRangeException(nameof(nbSamples), nbSamples, "must be >=0 and must be <= samples.Length");

            // Guard against buffers larger than the FFT size.
            int chunkSize = Math.Min(m_fftLength, nbSamples);
            // Only the tail of an oversized block enters the ring, e.g. 3000 samples with
            // fftLength 1024 copies samples 1976..2999.
            writeToRingBuffer(samples, nbSamples - chunkSize, chunkSize);

            // This value counts FFT frames, not seconds: 512 samples with fftLength 1024 gives
            // 0.5.
            double elapsedSeconds = (double)nbSamples / m_fftLength;

            // Because the ring length equals fftLength, the read start wraps to the write index,
            // which is the oldest sample.
            computeFFT(computeRingReadIndex(m_fftLength), elapsedSeconds);
            computeSubBands(elapsedSeconds);
            evaluateSoundVariables(elapsedSeconds);

            publish();
        }

        // ==================================================================
        //  Ring-buffer helpers
        // ==================================================================
        private void writeToRingBuffer(float[] data, int offset, int size)
        {
            // The first copy fills up to the end of the ring and the remainder wraps to the start,
            // e.g. length 1024, index 900, size 300 copies 124 at the end, 176 at the start and
            // leaves the index at 176.
            int n = Math.Min(size, m_ringBuffer.Length - m_ringWriteIndex);
            Array.Copy(data, offset, m_ringBuffer, m_ringWriteIndex, n);
            m_ringWriteIndex += n;

            if (n < size)
            {
                int m = Math.Min(m_ringBuffer.Length, size - n);
                Array.Copy(data, offset + n, m_ringBuffer, 0, m);
                m_ringWriteIndex = m;
            }
        }

        private int computeRingReadIndex(int size)
        {
            // With size equal to the ring length, this always lands back on m_ringWriteIndex, or
            // on 0 when that index is at the end.
            int idx = m_ringWriteIndex - size;
            if (idx < 0) idx += m_ringBuffer.Length;
            return idx;
        }

        // ==================================================================
        //  FFT
        // ==================================================================
        private void computeFFT(int startIdx, double elapsedSeconds)
        {
            int loopCounter = m_fftLength;
            float[] ringData = m_ringBuffer;
            int capacity = ringData.Length;
            var energySingleSum = 0d;

            for (int i = 0; i < loopCounter; i++)
            {
                if (startIdx >= capacity) startIdx = 0;

                float rbValue = ringData[startIdx];
                if (Math.Abs(rbValue) > m_maxSampleValueForAutoGain)
                    m_maxSampleValueForAutoGain = Math.Abs(rbValue);
                energySingleSum += rbValue * rbValue;

                // The sample is scaled from -1..1 onto 0..255 for the waveform bytes.
                m_sampleBytes[i] = (byte)Constants.scale(rbValue, -1, 1, 0, 255);

                m_fftInSamples[i] = rbValue * m_window[i];
                ++startIdx;
            }

            m_fft.Forward(m_fftInSamples, m_fftOutReal, m_fftOutImag);

            // Converts frames back to real seconds: fftLength × nbSamples / fftLength /
            // sampleRate, e.g. 512 / 48000 ≈ 0.0107 s.
            double fcIncrement = m_fftLength * elapsedSeconds / m_sampleRate;

            if (AutoGain) updateAutoGainVolume(fcIncrement);

            // The frame's RMS in dB plus gain is mapped from -65..-10 dB onto a percent, then
            // peak-held with the same decay as the bands.
            double singleDb = dB(Math.Sqrt(energySingleSum / loopCounter))
                + ComputedVolumeDB;
            double singleTempScaled = Constants.scaleToPercentRange(singleDb, -65, -10);

            m_rms = SubBand.computeEnergyInstant(singleTempScaled, m_rms,
                BandFalloffSpeedMultiplier, fcIncrement);
        }

        private void updateAutoGainVolume(double elapsedSeconds)
        {
            m_elapsedSecondsSinceResetForAutoGain += elapsedSeconds;
            double newVolumeDB = m_volumeTargetForAutoGainDB;
            if (m_maxSampleValueForAutoGain > 0)
            {
                // Picks the gain that brings the peak to -17 dB, clamped to [-50, 15], e.g. a peak
                // of 0.5 gives 6.02 − 17 ≈ -10.98 dB.
                newVolumeDB = Constants.restrainValue(
                    dB(1 / m_maxSampleValueForAutoGain) + -17d,
                    -50d,
                    15d);
            }

            // For the first 2 s after a reset only lower targets are accepted; after that the
            // current estimate is followed, and past 5 s the peak and timer reset so the
            // measurement window starts again.
            if (m_elapsedSecondsSinceResetForAutoGain < 2d)
                m_volumeTargetForAutoGainDB = Math.Min(m_volumeTargetForAutoGainDB, newVolumeDB);
            else
            {
                m_volumeTargetForAutoGainDB = newVolumeDB;
                if (m_elapsedSecondsSinceResetForAutoGain > 5d)
                {
                    m_maxSampleValueForAutoGain = 0;
                    m_elapsedSecondsSinceResetForAutoGain = 0;
                }
            }

            // Gain drops at a rate of 2 per second and rises at 1 / AutoGainUpDelaySeconds per
            // second, e.g. 0.01 s gives weights of 0.02 and 0.001 with the default 10 s delay.
            double av = m_volumeTargetForAutoGainDB < AutoGainVolumeDB
                ? 2d * elapsedSeconds
                : 1d / AutoGainUpDelaySeconds * elapsedSeconds;
            av = Math.Min(1, av);
            AutoGainVolumeDB = m_volumeTargetForAutoGainDB * av + AutoGainVolumeDB * (1 - av);
        }

        /// <summary>
        /// A zero amplitude gives negative infinity.
        /// </summary>
        private static double dB(double a) => 20 * Math.Log10(a);

        // ==================================================================
        //  Sub-band analysis
        // ==================================================================
        private void computeSubBands(double elapsedSeconds)
        {
            // The threshold starts at 1.5 × the variance of the previous winner, so the index only
            // moves to a band that is clearly more variable and rising.
            m_maxVariance = m_subBands[m_maxVarianceSoundBandIndex].energyVariance * 1.5;

            double fcIncrement = m_fftLength * elapsedSeconds / m_sampleRate;
            double volumeDB = ComputedVolumeDB;

            for (int i = 0; i < NbSubBands; i++)
            {
                SubBand soundBand = m_subBands[i];

                var sumReal = 0d;
                for (var j = soundBand.freq1; j <= soundBand.freq2; j++)
                {
                    double re = m_fftOutReal[j];
                    double im = m_fftOutImag[j];
                    double sqr = re * re + im * im;
                    sumReal += sqr;
                }
                // Band power is summed in dB plus gain; a band with zero power is pinned to -200
                // dB to avoid taking the log of zero.
                sumReal = sumReal != 0 ? (10d * Math.Log10(sumReal)) + volumeDB : -200d;

                // Maps -55..0 dB onto a percent.
                sumReal = Constants.scaleToPercentRange(sumReal, -55, 0);

                soundBand.energyInstant = sumReal = soundBand.computeEnergyInstant(
                    sumReal, BandFalloffSpeedMultiplier, fcIncrement);
                // Average and variance are weighted by the frame-count value, whereas the falloff
                // above uses real seconds.
                soundBand.energyAvg = computeNewAvg(sumReal, soundBand.energyAvg, elapsedSeconds);
                soundBand.energyVariance = computeNewVariance(sumReal, soundBand.energyAvg, soundBand.energyVariance, elapsedSeconds);

                if (soundBand.energyVariance > m_maxVariance && sumReal > soundBand.energyAvg)
                {
                    m_maxVariance = soundBand.energyVariance;
                    m_maxVarianceSoundBandIndex = i;
                }

                soundBand.beatValue = computeBeatValue(sumReal, soundBand.energyAvg);

                // Display bytes decay at most 15 per call, e.g. previous 200 and new 100 gives
                // 185.
                m_fftBytes[i] = (byte)Math.Max(Constants.scaleFromPercentRange(sumReal, 0, 255),
                    m_fftBytes[i] - 15);
            }
        }

        /// <summary>
        /// Asymmetric exponential moving average: rises use the up rate and falls use the down
        /// rate, each multiplied by elapsed, e.g. prev 10, value 60, weight 0.0384 gives about
        /// 11.92.
        /// </summary>
        private double computeNewAvg(double variable, double prev, double elapsedSeconds)
        {
            if (variable > prev)
                return prev * (1 - m_subBandAveragerUp * elapsedSeconds) + variable * m_subBandAveragerUp * elapsedSeconds;
            return prev * (1 - m_subBandAveragerDown * elapsedSeconds) + variable * m_subBandAveragerDown * elapsedSeconds;
        }

        /// <summary>
        /// Variance is an exponential moving average of the squared deviation from the current
        /// average, always at the up rate.
        /// </summary>
        private double computeNewVariance(double variable, double avg, double prev, double elapsedSeconds)
        {
            double diff = variable - avg;
            diff *= diff;
            return prev * (1 - m_subBandAveragerUp * elapsedSeconds) + diff * m_subBandAveragerUp * elapsedSeconds;
        }

        /// <summary>
        /// Beat strength is how far the value exceeds an average floored at 20, times 7, clamped to
        /// 0..100, e.g. (40, 30) gives 70 and (25, 10) gives 35.
        /// </summary>
        private static double computeBeatValue(double a, double b) =>
            Constants.restrainValue(Math.Max(0, (a - Math.Max(20, b)) * 7), 0, 100);

        // ==================================================================
        //  Summary sound variables
        // ==================================================================
        private void evaluateSoundVariables(double elapsedSeconds)
        {
            // The low group is bands 0..lastLow, mid is lastLow+1..lastMid and high is the rest,
            // e.g. lastLow 5 and lastMid 40 give widths 6, 35 and 87.
            int lowWidth = m_lastLowSubBandIndex + 1;
            int midWidth = m_lastMidSubBandIndex - m_lastLowSubBandIndex;
            int hiWidth = NbSubBands - lowWidth - midWidth;
            int from = 0;
            double outInstat, outAvg;

            computeSummaryBand(from, lowWidth, out outInstat, out outAvg, ref m_lowStarBandIndex);
            from += lowWidth;
            m_soundLow = outInstat;
            m_soundLowAvg = outAvg;
            m_soundLowBeat = computeBeatValue(outInstat, outAvg);

            computeSummaryBand(from, midWidth, out outInstat, out outAvg, ref m_midStarBandIndex);
            from += midWidth;
            m_soundMid = outInstat;
            m_soundMidAvg = outAvg;
            m_soundMidBeat = computeBeatValue(outInstat, outAvg);

            computeSummaryBand(from, hiWidth, out outInstat, out outAvg, ref m_hiStarBandIndex);
            m_soundHi = outInstat;
            m_soundHiAvg = outAvg;
            m_soundHiBeat = computeBeatValue(outInstat, outAvg);

            // The RMS is peak-held in computeFFT and then averaged here like a band.
            m_soundRms = m_rms;
            double av = computeNewAvg(m_rms, m_soundRmsAvg, elapsedSeconds);
            m_soundRmsAvg = av;
            m_soundRmsBeat = computeBeatValue(m_rms, av);
        }

        /// <summary>
        /// a is the mean instant energy, b the mean average, both clamped to 0..100, and c the
        /// group's carried index of its most variable band.
        /// </summary>
        private void computeSummaryBand(int from, int count, out double a, out double b, ref int c)
        {
            a = b = 0;
            double d = -999999;
            var sumBValues = 0d;
            var sumAValues = 0d;
            // A carried index at or beyond the group start sets the threshold at 1.5 × its
            // variance; otherwise the index restarts at the group start.
            if (c >= from) d = m_subBands[c].energyVariance * 1.5;
            else c = from;
            for (int i = from; i < from + count; i++)
            {
                sumBValues = sumBValues + m_subBands[i].energyAvg;
                sumAValues = sumAValues + m_subBands[i].energyInstant;

                if (m_subBands[i].energyVariance > d && m_subBands[i].energyInstant > m_subBands[i].energyAvg)
                {
                    d = m_subBands[i].energyVariance;
                    c = i;
                }
            }
            sumBValues = sumBValues / count;
            sumAValues = sumAValues / count;
            sumBValues = Constants.restrainValue(sumBValues, 0, 100);
            sumAValues = Constants.restrainValue(sumAValues, 0, 100);
            a = sumAValues;
            b = sumBValues;
        }

        // ==================================================================
        //  Window (Hann + amplitude normalisation)
        // ==================================================================
        private void computeWindow()
        {
            // Hann window with an N − 1 denominator, so both ends are zero, scaled by sqrt(2 / N).
            double scale = Math.Sqrt(2.0 / m_fftLength);
            for (int n = 0; n < m_fftLength; n++)
            {
                double w = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (m_fftLength - 1));
                m_window[n] = w * scale;
            }
            // Copies the first value onto the last so the endpoints match exactly despite rounding
            // in cos(2π).
            m_window[m_fftLength - 1] = m_window[0];
        }

        // ==================================================================
        //  Sub-band frequency grid
        // ==================================================================
        private void assignFrequenciesToSubBands()
        {
            int numBands = NbSubBands;
            double fcIncrement = (double)m_sampleRate / m_fftLength;

            // The start bin is capped so that at least 128 bins remain below Nyquist when the FFT
            // is large enough, and never goes below bin 0.
            int finalStartFrequency = Math.Max(0, Math.Min(
                (int)(m_lowerFrequencyHz / fcIncrement) + 1,
                m_fftLength / 2 - 1 - numBands));
            int finalEndFrequency = m_upperFrequencyHz;
            // At least 128 bins, then limited to what fits below the Nyquist bin, e.g. 46.875 Hz
            // bins, start 1 and 5500 Hz give ceil(117.3) = 118, raised to 128, then min(510, 128)
            // = 128.
            int totalFrequencies = (int)Math.Max(numBands, Math.Ceiling(finalEndFrequency / fcIncrement));
            totalFrequencies = Math.Min(m_fftLength / 2 - 1 - finalStartFrequency,
                totalFrequencies - finalStartFrequency + 1);
            // The multiplier is chosen so that the band widths ceil(mult × i²) add up to about
            // totalFrequencies.
            double subBandSizeMult = findSubBandSizeMult(totalFrequencies);
            int sumOfAllFrequencies = finalStartFrequency;
            for (int i = 0; i < numBands; i++)
            {
                // Widths grow with the square of the index and are at least 1 bin, so bands are
                // contiguous, the lowest are single bins and the highest are wide.
                int frequencies = (int)Math.Max(1, Math.Ceiling(subBandSizeMult * Math.Pow(i, 2)));
                SubBand soundBand = m_subBands[i];
                soundBand.freq1 = sumOfAllFrequencies;
                soundBand.nbFreqs = frequencies;
                soundBand.freq2 = soundBand.freq1 + frequencies - 1;
                soundBand.energyAvg = 0;
                soundBand.energyInstant = 0;
                sumOfAllFrequencies += frequencies;
            }
            // The last low band is the first whose top bin passes the 120 Hz bin; if there is
            // none, band 2 is used.
            m_lastLowSubBandIndex = findFirstSubBandIndexWithFreq2HigherThan((int)(MaxLowFrequencyHz / fcIncrement));
            if (m_lastLowSubBandIndex == -1) m_lastLowSubBandIndex = 2;
            m_lastMidSubBandIndex = findFirstSubBandIndexWithFreq2HigherThan((int)(MaxMidFrequencyHz / fcIncrement));
            // The mid fallback puts the boundary halfway through the bands above the low group.
            if (m_lastMidSubBandIndex == -1)
                m_lastMidSubBandIndex = (NbSubBands - m_lastLowSubBandIndex) / 2 + m_lastLowSubBandIndex;
        }

        private int findFirstSubBandIndexWithFreq2HigherThan(int frequency)
        {
            for (int i = 0; i < NbSubBands; i++)
            {
                if (m_subBands[i].freq2 > frequency) return i;
            }
            return -1;
        }

        // Bisection algorithm to find the needed subBandSizeMult
        private double findSubBandSizeMult(int frequency)
        {
            int numBands = NbSubBands;
            // The sum of i² below 127 is about 127³ / 3, so this multiplier gives roughly the
            // target count and serves as the bisection's upper bound.
            double subBandSizeMult = frequency / (Math.Pow(numBands - 1, 3) / 3);
            double minRange = 0, maxRange = subBandSizeMult;
            while (Math.Abs(maxRange - minRange) > 0.00001)
            {
                double midRange = (minRange + maxRange) / 2;
                var lastBandIndex = computeLastSubBandBinIndex(midRange);
                if (lastBandIndex > frequency)
                    maxRange = midRange;
                else if (lastBandIndex < frequency)
                    minRange = midRange;
                else
                    return midRange;
            }
            // Without an exact match, returns the lower end of the final interval, which is
            // narrower than 0.00001.
            return minRange;
        }

        private static int computeLastSubBandBinIndex(double subBandSizeMult)
        {
            // Starting at 1 and subtracting 1 at the end returns the total width, e.g. multiplier
            // 0 gives 128.
            int biggestIndex = 1;
            for (int i = 0; i < NbSubBands; i++)
            {
                int frequencies = (int)Math.Max(1, Math.Ceiling(subBandSizeMult * Math.Pow(i, 2)));
                biggestIndex += frequencies;
            }
            return biggestIndex - 1;
        }
    }

    /// <summary>
    /// Pure helpers for the spectrum display geometry — log-frequency axis
    /// mapping and the 1 kHz-pivot tilt curve.
    /// </summary>
    public static class SpectrumGeometry
    {
        public const double MinFreq = 20;
        public const double MaxFreq = 20000;

        /// <summary>
        /// At 4.5 dB per octave, 4 kHz is two octaves above the pivot and gets +9 dB, and 250 Hz
        /// gets -9 dB.
        /// </summary>
        public const double DisplayTiltDbPerOctave = 4.5;
        /// <summary>
        /// Pivot of the tilt curve: 0 dB at 1 kHz.
        /// </summary>
        public const double TiltReferenceFreqHz = 1000.0;

        /// <summary>Log-frequency X coordinate of <paramref name="freq"/>.</summary>
        public static double FreqToX(double freq, double width, double visMin, double visMax)
        {
            if (freq <= 0) return 0;
            // Positions are proportional to log2, e.g. 640 Hz on 20..20000 with width 1000 gives 5
            // / 9.966 × 1000 ≈ 501.7; results are not clamped.
            double min = Math.Log2(visMin), max = Math.Log2(visMax) - min;
            if (max <= 0) return 0;
            return (Math.Log2(freq) - min) / max * width;
        }

        /// <summary>Inverse of <see cref="FreqToX"/>. Clamps to <c>[visMin, visMax]</c>.</summary>
        public static double XToFreq(double x, double width, double visMin, double visMax)
        {
            // A zero width maps every x to visMin.
            if (width <= 0) return visMin;
            double min = Math.Log2(visMin), max = Math.Log2(visMax);
            double t = Math.Clamp(x / width, 0, 1);
            return Math.Pow(2, min + t * (max - min));
        }

        /// <summary>
        /// Build band edges (log-spaced) for the given sub-bands-per-octave.
        /// `edges[0]` = freqMin, `edges[count]` = freqMax. Returns 0 when freqMax is
        /// not above freqMin or subsPerOctave is not positive.
        /// </summary>
        public static int GenerateBandEdges(double freqMin, double freqMax,
            int subsPerOctave, ref double[] edges)
        {
            double log2Min = Math.Log2(freqMin);
            double log2Span = Math.Log2(freqMax) - log2Min;
            if (log2Span <= 0 || subsPerOctave <= 0) return 0;

            // E.g. 20..20000 Hz at 3 per octave spans 9.966 octaves, giving ceil(29.9) = 30 bands,
            // 31 edges and a step of 0.3322.
            int count = Math.Max(1, (int)Math.Ceiling(log2Span * subsPerOctave));
            int needed = count + 1;
            // The array is reallocated only when too short and may be longer than needed, so
            // callers must use the returned count.
            if (edges.Length < needed) edges = new double[needed];

            double step = log2Span / count;
            for (int i = 0; i <= count; i++)
                edges[i] = Math.Pow(2, log2Min + i * step);
            return count;
        }

        /// <summary>Tilt at <paramref name="freqHz"/> in dB (0 dB at <see cref="TiltReferenceFreqHz"/>).</summary>
        public static double DisplayTiltDb(double freqHz)
            => DisplayTiltDbPerOctave * Math.Log2(freqHz / TiltReferenceFreqHz);

        /// <summary>Format <paramref name="freq"/> as "500", "1k", "2.5k", "20k", etc.</summary>
        public static string FormatFreqLabel(double freq)
        {
            // E.g. 2500 gives "2.5k", 20000 gives "20k", 500 gives "500" and 62.5 gives "62.5".
            if (freq >= TiltReferenceFreqHz)
            {
                double k = freq / TiltReferenceFreqHz;
                if (k != Math.Floor(k))
                    return k.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k";
                int ki = (int)k;
                return ki.ToString(System.Globalization.CultureInfo.InvariantCulture) + "k";
            }
            if (freq != Math.Floor(freq))
                return freq.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            int hi = (int)freq;
            return hi.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
