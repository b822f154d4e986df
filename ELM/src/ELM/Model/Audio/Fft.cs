/*
 * Computes the forward radix-2 discrete Fourier transform of a real frame whose length is a power
 * of two. Each constructor precomputes a bit-reversal permutation and a table of twiddle factors
 * once; every transform then loads the frame in bit-reversed order, runs iterative butterflies in
 * place over reused working arrays, and keeps only the first Size/2 + 1 bins. Fft holds its last
 * result in _binRe/_binIm, where Real and Imag read it until the next transform, while FftD writes
 * straight into the caller's spans. Because the working arrays belong to the instance, calls on
 * one instance must not overlap.
 */
using System;

namespace ELM.Model.Audio
{
    /// <summary>
    /// A single-precision, non-normalized radix-2 FFT for real input, returning the one-sided spectrum
    /// (<c>Size/2 + 1</c> bins). <see cref="FftD"/> is its double-precision counterpart.
    /// </summary>
    public sealed class Fft
    {
        private readonly int _size;
        private readonly int _spectrumSize;
        private readonly int[] _bitReverse;
        private readonly float[] _twiddleRe;
        private readonly float[] _twiddleIm;
        /// <summary>
        /// _re/_im are full-length working arrays that the butterflies overwrite in place;
        /// _binRe/_binIm hold only the one-sided result that Real and Imag expose.
        /// </summary>
        private readonly float[] _re;
        private readonly float[] _im;
        private readonly float[] _binRe;
        private readonly float[] _binIm;

        public int Size =>         _size;
        public int SpectrumSize => _spectrumSize;

        public Fft(int size)
        {
            // Power-of-two test: size & (size - 1) clears the lowest set bit, so it is zero only
            // when one bit is set, e.g. 8 & 7 = 0 but 12 & 11 = 8; sizes below 2 are also
            // rejected.
            if (size < 2 || (size & (size - 1)) != 0)
                throw new ArgumentException(awe.jlw(871169) + size + awe.jlw(864861), awe.jlw(864863));
            _size = size;
            // For real input the upper bins are complex conjugates of these, so size 8 keeps bins
            // 0 to 4, five bins including DC and Nyquist.
            _spectrumSize = size / 2 + 1;
            _re = new float[size];
            _im = new float[size];
            _binRe = new float[_spectrumSize];
            _binIm = new float[_spectrumSize];

            int bits = 0;
            // bits = log2(size); for size 8 the loop runs with n = 8, 4, 2 and gives 3.
            for (int n = size; n > 1; n >>= 1) bits++;
            _bitReverse = new int[size];
            for (int i = 0; i < size; i++)
            {
                int r = 0, x = i;
                // Reverses the low bits of i: with 3 bits, i = 1 (001) maps to 4 (100) and i = 3
                // (011) maps to 6 (110).
                for (int b = 0; b < bits; b++) { r = (r << 1) | (x & 1); x >>= 1; }
                _bitReverse[i] = r;
            }

            int half = size / 2;
            _twiddleRe = new float[half];
            _twiddleIm = new float[half];
            for (int k = 0; k < half; k++)
            {
                // Twiddle W^k = exp(-2πik/N); the negative angle makes this the forward transform,
                // and only N/2 entries are needed because every stage indexes below half of N.
                double ang = -2.0 * Math.PI * k / size;
                _twiddleRe[k] = (float)Math.Cos(ang);
                _twiddleIm[k] = (float)Math.Sin(ang);
            }
        }

        /// <summary>
        /// Transforms one frame and copies the one-sided real and imaginary parts out. The result is not
        /// normalized; divide by N for unit-amplitude scaling.
        /// </summary>
        public void Forward(ReadOnlySpan<float> frame, Span<float> realOut, Span<float> imagOut)
        {
            // The output spans may be longer than SpectrumSize; only their first SpectrumSize
            // elements are written.
            if (realOut.Length < _spectrumSize)
                throw new ArgumentException(awe.jlw(863990) + _spectrumSize + awe.jlw(912371), awe.jlw(912378));
            if (imagOut.Length < _spectrumSize)
                throw new ArgumentException(awe.jlw(912322) + _spectrumSize + awe.jlw(912371), awe.jlw(912297));

            // Transform fills _binRe/_binIm, so after this copy Real and Imag still show the same
            // frame's spectrum.
            Transform(frame);
            _binRe.AsSpan(0, _spectrumSize).CopyTo(realOut);
            _binIm.AsSpan(0, _spectrumSize).CopyTo(imagOut);
        }

        /// <summary>
        /// Convenience: power spectrum |X|² for one windowed frame.
        /// </summary>
        public void PowerSpectrum(ReadOnlySpan<float> samples, Span<float> powerOut)
        {
            if (powerOut.Length < _spectrumSize)
                throw new ArgumentException(awe.jlw(912305) + _spectrumSize + awe.jlw(912283), awe.jlw(911970));
            Transform(samples);
            for (int k = 0; k < _spectrumSize; k++)
            {
                float re = _binRe[k], im = _binIm[k];
                // Squared magnitude with no division by N, so it grows with N squared for the same
                // input amplitude.
                powerOut[k] = re * re + im * im;
            }
        }

        /// <summary>Last-computed one-sided spectrum — valid until the next call to <see cref="Forward"/> or <see cref="PowerSpectrum"/>.</summary>
        public ReadOnlySpan<float> Real => _binRe.AsSpan(0, _spectrumSize);
        public ReadOnlySpan<float> Imag => _binIm.AsSpan(0, _spectrumSize);

        private void Transform(ReadOnlySpan<float> frame)
        {
            if (frame.Length != _size)
                throw new ArgumentException(awe.jlw(895714) + _size + awe.jlw(895700) + frame.Length + awe.jlw(895707), awe.jlw(895653));

            int size = _size;
            float[] re = _re, im = _im;
            int[] br = _bitReverse;
            for (int i = 0; i < size; i++)
            {
                // Loading the input in bit-reversed order lets the butterflies run in place and
                // leave the result in natural order; the imaginary part is cleared because the
                // input is real and the array still holds the previous frame's values.
                re[i] = frame[br[i]];
                im[i] = 0f;
            }

            var twRe = _twiddleRe;
            var twIm = _twiddleIm;
            // m is the length of the sub-transforms being merged, doubling 2, 4, ... up to size,
            // giving log2(size) stages.
            for (int m = 2; m <= size; m <<= 1)
            {
                int half = m >> 1;
                // Stage m needs W_m^j = W_N^(j·N/m), so stepping the index by size/m reuses the
                // single N/2 table; at size 8, stage m = 2 uses only t = 0 while m = 8 uses t = 0,
                // 1, 2, 3.
                int tStep = size / m;
                for (int k0 = 0; k0 < size; k0 += m)
                {
                    for (int j = 0, t = 0; j < half; j++, t += tStep)
                    {
                        int a = k0 + j;
                        int b = a + half;
                        float wr = twRe[t], wi = twIm[t];
                        float br2 = re[b], bi = im[b];
                        // Complex product of the twiddle and the odd element, t = W · x[b].
                        float tr = wr * br2 - wi * bi;
                        float ti = wr * bi + wi * br2;
                        float ar = re[a], ai = im[a];
                        // Butterfly: x[b] becomes a − t and x[a] becomes a + t; both originals
                        // were already read into locals, so writing b before a loses nothing.
                        re[b] = ar - tr; im[b] = ai - ti;
                        re[a] = ar + tr; im[a] = ai + ti;
                    }
                }
            }

            // Only bins 0 through N/2 are kept; the upper half of the working arrays is discarded.
            for (int k = 0; k < _spectrumSize; k++)
            {
                _binRe[k] = re[k];
                _binIm[k] = im[k];
            }
        }
    }

    /// <summary>
    /// Double-precision companion to <see cref="Fft"/>, using the same radix-2 procedure.
    /// </summary>
    public sealed class FftD
    {
        private readonly int _size;
        private readonly int _spectrumSize;
        private readonly int[] _bitReverse;
        private readonly double[] _twiddleRe, _twiddleIm;
        private readonly double[] _re, _im;

        public int Size         => _size;
        public int SpectrumSize => _spectrumSize;

        public FftD(int size)
        {
            if (size < 2 || (size & (size - 1)) != 0)
                throw new ArgumentException(awe.jlw(948978) + size + awe.jlw(948901), awe.jlw(948903));
            _size = size;
            _spectrumSize = size / 2 + 1;
            _re = new double[size];
            _im = new double[size];

            int bits = 0;
            for (int n = size; n > 1; n >>= 1) bits++;
            _bitReverse = new int[size];
            for (int i = 0; i < size; i++)
            {
                int r = 0, x = i;
                for (int b = 0; b < bits; b++) { r = (r << 1) | (x & 1); x >>= 1; }
                _bitReverse[i] = r;
            }

            int half = size / 2;
            _twiddleRe = new double[half];
            _twiddleIm = new double[half];
            for (int k = 0; k < half; k++)
            {
                double ang = -2.0 * Math.PI * k / size;
                _twiddleRe[k] = Math.Cos(ang);
                _twiddleIm[k] = Math.Sin(ang);
            }
        }

        /// <inheritdoc cref="Fft.Forward"/>
        public void Forward(ReadOnlySpan<double> frame, Span<double> realOut, Span<double> imagOut)
        {
            // Unlike Fft, the frame length is checked here because FftD has no separate Transform
            // step, and it keeps no last-result buffers for later reading.
            if (frame.Length != _size)
                throw new ArgumentException(awe.jlw(981042) + _size + awe.jlw(981015) + frame.Length + awe.jlw(981222), awe.jlw(981216));
            if (realOut.Length < _spectrumSize)
                throw new ArgumentException(awe.jlw(981230) + _spectrumSize + awe.jlw(981206), awe.jlw(981213));
            if (imagOut.Length < _spectrumSize)
                throw new ArgumentException(awe.jlw(981157) + _spectrumSize + awe.jlw(981206), awe.jlw(981183));

            int size = _size;
            double[] re = _re, im = _im;
            int[] br = _bitReverse;
            for (int i = 0; i < size; i++)
            {
                re[i] = frame[br[i]];
                im[i] = 0.0;
            }

            var twRe = _twiddleRe;
            var twIm = _twiddleIm;
            // The same butterfly stages as Fft.Transform, with the twiddles and the arithmetic in
            // double precision.
            for (int m = 2; m <= size; m <<= 1)
            {
                int half = m >> 1;
                int tStep = size / m;
                for (int k0 = 0; k0 < size; k0 += m)
                {
                    for (int j = 0, t = 0; j < half; j++, t += tStep)
                    {
                        int a = k0 + j;
                        int b = a + half;
                        double wr = twRe[t], wi = twIm[t];
                        double br2 = re[b], bi = im[b];
                        double tr = wr * br2 - wi * bi;
                        double ti = wr * bi + wi * br2;
                        double ar = re[a], ai = im[a];
                        re[b] = ar - tr; im[b] = ai - ti;
                        re[a] = ar + tr; im[a] = ai + ti;
                    }
                }
            }
            for (int k = 0; k < _spectrumSize; k++)
            {
                realOut[k] = re[k];
                imagOut[k] = im[k];
            }
        }
    }
}
