using System;
using System.Runtime.CompilerServices;

namespace ELM.Model.Audio
{
    /// <summary>
    /// Per-frame complex-spectral-difference novelty. Each bin of the current spectrum is whitened by its own
    /// running peak; its phase is predicted from the two previous frames, and the score is the distance between
    /// that predicted phasor (carrying the previous frame's whitened magnitude) and the whitened phasor actually
    /// observed. Bins whose whitened magnitude did not rise score zero.
    /// </summary>
    public sealed class ComplexSpectralDiff
    {
        private const float WhitenFloor = 1e-4f;
        public const double DefaultRelaxTimeSeconds = 100.0;

        private readonly int _spectrumSize;
        private readonly double _whitenDecay;
        private readonly float[] _whitenPeaks;
        private float[] _prevRe, _prevIm;   // Xhat at n-1 (whitened), the lag term
        private float[] _prev2Re, _prev2Im; // Xhat at n-2 (whitened), the lag term
        private float[] _curRe, _curIm;     // scratch for this frame's whitened spectrum
        private long _frameCount;

        /// <summary>Number of one-sided bins this instance expects from <see cref="Fft"/> — <c>FftSize/2 + 1</c>.</summary>
        public int SpectrumSize => _spectrumSize;

        /// <summary>
        /// How many frames have been scored since construction or the last <see cref="Reset"/>.
        /// </summary>
        public long FrameCount => _frameCount;

        /// <summary>Per-frame decay factor applied to the whitening peak tracker.</summary>
        public double WhitenDecay => _whitenDecay;

        /// <summary>
        /// Per-frame decay of the whitening peak tracker, chosen so that a held peak falls to 0.001 of its value
        /// after <paramref name="relaxTimeSeconds"/> at the given sample rate and hop size.
        /// </summary>
        public static double ComputeWhitenDecay(uint sampleRate, int hopSize, double relaxTimeSeconds = DefaultRelaxTimeSeconds)
        {
            if (sampleRate == 0) throw new ArgumentOutOfRangeException(awe.jlw(843358));
            if (hopSize <= 0) throw new ArgumentOutOfRangeException(awe.jlw(843297));
            if (relaxTimeSeconds <= 0) throw new ArgumentOutOfRangeException(awe.jlw(843305));

            // Solves decay^(frames in relax time) = 0.001. Example: 44100 Hz, hop 512, 100 s gives
            // about 8613 frames and a decay of about 0.999198 per frame.
            return Math.Pow(0.001, hopSize / (double)sampleRate / relaxTimeSeconds);
        }

        /// <summary />
        public ComplexSpectralDiff(int spectrumSize, uint sampleRate, int hopSize)
            : this(spectrumSize, whitenDecay: ComputeWhitenDecay(sampleRate, hopSize))
        {
        }

        /// <summary />
        public ComplexSpectralDiff(int spectrumSize, double whitenDecay)
        {
            if (spectrumSize < 1)
                throw new ArgumentException(
                    awe.jlw(843275) + spectrumSize + awe.jlw(843499),
                    awe.jlw(843509));
            // Decay must lie in (0, 1]. At 1.0 the peak never leaks, so whitening follows the
            // loudest value seen since the last reset.
            if (whitenDecay <= 0.0 || whitenDecay > 1.0)
                throw new ArgumentException(
                    awe.jlw(843514) + whitenDecay + awe.jlw(843499),
                    awe.jlw(843430));
            _spectrumSize = spectrumSize;
            _whitenDecay = whitenDecay;
            _whitenPeaks = new float[spectrumSize];
            _prevRe = new float[spectrumSize];
            _prevIm = new float[spectrumSize];
            _prev2Re = new float[spectrumSize];
            _prev2Im = new float[spectrumSize];
            _curRe = new float[spectrumSize];
            _curIm = new float[spectrumSize];
        }

        /// <summary>Score one frame straight off the <see cref="Fft"/>'s output buffers.</summary>
        public void Compute(Fft fft, Span<float> csdOut)
        {
            if (fft == null) throw new ArgumentNullException(awe.jlw(843450));
            Compute(fft.Real, fft.Imag, csdOut);
        }

        /// <summary>
        /// Compute the per-bin complex-difference score for one frame and advance the peak tracker and the
        /// two-frame lag buffers. Every bin scores zero until the lag buffers hold two frames, so the output
        /// is silent rather than spurious at startup and after a <see cref="Reset"/>.
        /// </summary>
        public void Compute(ReadOnlySpan<float> real, ReadOnlySpan<float> imag, Span<float> csdOut)
        {
            int N = _spectrumSize;
            if (real.Length < N) throw new ArgumentException(awe.jlw(843412) + N + awe.jlw(843107), awe.jlw(871613));
            if (imag.Length < N) throw new ArgumentException(awe.jlw(871562) + N + awe.jlw(843107), awe.jlw(871265));
            if (csdOut.Length < N) throw new ArgumentException(awe.jlw(871278) + N + awe.jlw(843107), awe.jlw(871239));

            // Two stored frames are needed to extrapolate phase. Frames 0 and 1 only fill the lag
            // buffers and score zero.
            bool havePrev = _frameCount >= 2;

            for (int k = 0; k < N; k++)
            {
                float xr = real[k];
                float xi = imag[k];
                float magX = MathF.Sqrt(xr * xr + xi * xi);

                // Whiten by this bin's own running peak (current magnitude and leaked peak in the same max so
                // onsets register immediately). The floor keeps a silent bin's peak non-trivial.
                float candidatePeak = MathF.Max((float)(_whitenDecay * _whitenPeaks[k]), WhitenFloor);
                // The peak is always at least WhitenFloor, so the division below never divides by
                // zero and magHat stays in [0, 1].
                float peak = MathF.Max(magX, candidatePeak);
                _whitenPeaks[k] = peak;

                // Whitened current spectrum Xhat = X/peak, keeping the phase except near silence where it is undefined.
                float magHat = magX / peak;
                float xHatRe, xHatIm;
                // Below the floor the phase is noise. Zeroing the phasor lets a silent bin predict
                // nothing on later frames.
                if (magX > WhitenFloor)
                {
                    // Rescales the raw phasor to length magHat while keeping its direction, which
                    // avoids a separate atan2/cos/sin.
                    float scale = magHat / magX;
                    xHatRe = xr * scale;
                    xHatIm = xi * scale;
                }
                else
                {
                    xHatRe = 0f;
                    xHatIm = 0f;
                }

                float score = 0f;
                if (havePrev)
                {
                    // Phase prediction from the two previous frames:
                    //   predicted φ = φ[n-1] + (φ[n-1] − φ[n-2])
                    float prevRe = _prevRe[k];
                    float prevIm = _prevIm[k];
                    float prev2Re = _prev2Re[k];
                    float prev2Im = _prev2Im[k];

                    float phiPrev = MathF.Atan2(prevIm, prevRe);
                    float phiPrev2 = MathF.Atan2(prev2Im, prev2Re);
                    // Not wrapped to (-π, π]; cos and sin below are periodic, so the unwrapped
                    // value gives the same phasor.
                    float phiPred = 2f * phiPrev - phiPrev2;

                    // Expected phasor: previous whitened magnitude at the predicted phase, in Cartesian components.
                    float magPrev = MathF.Sqrt(prevRe * prevRe + prevIm * prevIm);
                    float cosPred = MathF.Cos(phiPred);
                    float sinPred = MathF.Sin(phiPred);
                    float expectedRe = magPrev * cosPred;
                    float expectedIm = magPrev * sinPred;

                    float dRe = xHatRe - expectedRe;
                    float dIm = xHatIm - expectedIm;
                    float anomaly = MathF.Sqrt(dRe * dRe + dIm * dIm);

                    // Only bins whose whitened magnitude rose contribute.
                    float residual = magHat - magPrev;
                    // Gating on magnitude rise keeps decays and phase drift in steady tones from
                    // scoring as onsets.
                    score = residual > 0f ? anomaly : 0f;
                }

                csdOut[k] = score;

                // Store this frame's whitened spectrum in the scratch buffers.
                _curRe[k] = xHatRe;
                _curIm[k] = xHatIm;
            }

            // Rotate the three buffers: prev2 ← prev, prev ← current, current's storage becomes next frame's scratch.
            float[] tmpRe = _prev2Re, tmpIm = _prev2Im;
            _prev2Re = _prevRe; _prev2Im = _prevIm;
            _prevRe = _curRe; _prevIm = _curIm;
            _curRe = tmpRe; _curIm = tmpIm;
            _frameCount++;
        }

        /// <summary>Reset the peak tracker and both lag buffers. The next <see cref="Compute"/> starts the
        /// two-frame warm-up again — every bin reports zero until the lag buffers hold two real frames.</summary>
        public void Reset()
        {
            // The cleared peaks let the first frame after reset whiten against the floor, so early
            // whitened magnitudes run near 1.
            Array.Clear(_whitenPeaks, 0, _whitenPeaks.Length);
            Array.Clear(_prevRe, 0, _prevRe.Length);
            Array.Clear(_prevIm, 0, _prevIm.Length);
            Array.Clear(_prev2Re, 0, _prev2Re.Length);
            Array.Clear(_prev2Im, 0, _prev2Im.Length);
            Array.Clear(_curRe, 0, _curRe.Length);
            Array.Clear(_curIm, 0, _curIm.Length);
            _frameCount = 0;
        }
    }
}
