using ELM.Model.Audio;

namespace ELM.Model.Audio
{
    /// <summary>
    /// Immutable, versioned bridge between the live audio callback and shader renderers. Arrays must never
    /// be replaced in place after the snapshot is returned.
    /// </summary>
    public sealed class ShaderAudioSnapshot
    {
        /// <summary>
        /// A silent snapshot for shader initialization and disconnected preview consumers.
        /// FFT bytes are zero, sample bytes are 127; scalar beat fields stay 0.
        /// Immutable by convention — callers must copy before mutating the returned arrays.
        /// </summary>
        public static readonly ShaderAudioSnapshot Silent = new ShaderAudioSnapshot
        {
            Version = 0,
            FftBytes = new byte[128],
            SampleBytes = CreateSilentSamples(1024),
        };

        /// <summary>
        /// 127 is the midpoint of the unsigned byte range, the level that stands for zero amplitude
        /// in SampleBytes.
        /// </summary>
        private static byte[] CreateSilentSamples(int length)
        {
            var bytes = new byte[length];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = 127;
            return bytes;
        }

        /// <summary>
        /// Consumers can compare Version to skip re-uploading an unchanged snapshot. Silent uses 0.
        /// </summary>
        public long Version { get; init; }

        /// <summary>
        /// These are init-only references, but the byte contents stay writable; immutability relies
        /// on no one mutating a returned array.
        /// </summary>
        public byte[] FftBytes { get; init; }

        public byte[] SampleBytes { get; init; }

        public double Rms { get; init; }
        public double RmsAvg { get; init; }
        public double RmsBeat { get; init; }
        public double Low { get; init; }
        public double LowAvg { get; init; }
        public double LowBeat { get; init; }
        public double Mid { get; init; }
        public double Hi { get; init; }
        public double HiAvg { get; init; }
    }
}
