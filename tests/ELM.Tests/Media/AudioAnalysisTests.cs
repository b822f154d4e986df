using System;
using System.Threading;
using ELM.Model.Audio;
using Xunit;

namespace ELM.Tests.Media
{
    public class AudioAnalysisTests
    {
        [Fact]
        public void FftOfASinePeaksInItsBin()
        {
            const int size = 1024;
            const int bin = 37;
            var fft = new Fft(size);
            var samples = new float[size];
            for (int i = 0; i < size; i++)
                samples[i] = (float)Math.Sin(2 * Math.PI * bin * i / size);
            var power = new float[fft.SpectrumSize];

            fft.PowerSpectrum(samples, power);

            int peak = 0;
            for (int k = 1; k < power.Length; k++)
                if (power[k] > power[peak]) peak = k;
            Assert.Equal(bin, peak);
        }

        [Fact]
        public void BeatEngineFindsTheTempoOfAClickTrack()
        {
            const int rate = 48000;
            const double bpm = 100;
            int samplesPerBeat = (int)(rate * 60 / bpm);
            using var engine = new AudioBeatEngine(rate);
            engine.Start();

            var chunk = new float[4096];
            long written = 0;
            var noise = new Random(7);
            // 30 s of a short decaying click on every beat over faint noise, away from the 120 BPM the detector starts at.
            while (written < rate * 30L)
            {
                for (int i = 0; i < chunk.Length; i++)
                {
                    long n = written + i;
                    int inBeat = (int)(n % samplesPerBeat);
                    float click = inBeat < 480 ? (float)(Math.Exp(-inBeat / 80.0) * Math.Sin(2 * Math.PI * 1000 * inBeat / rate)) : 0f;
                    chunk[i] = click + (float)(noise.NextDouble() - 0.5) * 0.01f;
                }
                engine.PushSamples(chunk, 1, rate);
                written += chunk.Length;
                // The ring drops its oldest samples when it overflows, so the DSP thread is let catch up.
                while (engine.PendingSampleCount > 1 << 15) Thread.Sleep(1);
            }
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (engine.PendingSampleCount > 0 && DateTime.UtcNow < deadline) Thread.Sleep(5);
            Thread.Sleep(50);

            Assert.NotNull(engine.Beat);
            Assert.InRange(engine.Beat!.TempoBpm, bpm - 2, bpm + 2);
        }

        [Fact]
        public void ShaderAnalyserTakesEventsShorterThan512Samples()
        {
            // 480 samples per event give a 256-sample FFT, fewer bins than there are sub-bands.
            var analyser = new ShaderAudioAnalyser(48000, 480);
            var samples = new float[480];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (float)Math.Sin(2 * Math.PI * 1000 * i / 48000.0);

            Assert.Null(Record.Exception(() => analyser.PushSamples(samples, samples.Length)));
        }

        [Fact]
        public void ShaderAnalyserAnalysesTheNewestSamplesOfALongEvent()
        {
            // 1000 samples per event give a 512-sample FFT; only samples after the first 512 carry sound.
            var analyser = new ShaderAudioAnalyser(48000, 1000);
            var samples = new float[1000];
            for (int i = 512; i < samples.Length; i++)
                samples[i] = (float)Math.Sin(2 * Math.PI * 1000 * i / 48000.0);

            analyser.PushSamples(samples, samples.Length);

            Assert.True(analyser.Snapshot.Rms > 0);
        }
    }
}
