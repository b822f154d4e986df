/*
 * Builds Hann and four-term Blackman-Harris window coefficients for a given length, caches each
 * array in a thread-safe dictionary keyed by length, and multiplies sample spans by them in place.
 * The span getters and the Apply methods share the same private builders, so each length is
 * computed once and later calls reuse the cached array.
 */
using System;
using System.Collections.Concurrent;

namespace ELM.Model.Audio;

public static class AudioWindows {
    /// <summary>
    /// At the window centre (t = π) the cosine signs line up, so the value there is A0+A1+A2+A3 =
    /// 1.0.
    /// </summary>
    private const double A0 = 0.35875;
    private const double A1 = 0.48829;
    private const double A2 = 0.14128;
    private const double A3 = 0.01168;

    private static readonly ConcurrentDictionary<int, float[]> HannCache = new();

    private static readonly ConcurrentDictionary<int, float[]> BlackmanHarrisCache = new();

    public static ReadOnlySpan<float> Hann(int count) => GetHann(count);

    public static ReadOnlySpan<float> BlackmanHarris(int count) =>
        GetBlackmanHarris(count);

    public static void ApplyHann(Span<float> samples) {
        var w = GetHann(samples.Length);
        for (var i = 0; i < samples.Length; i++)
            samples[i] *= w[i];
    }

    public static void ApplyBlackmanHarris(Span<float> samples) {
        var w = GetBlackmanHarris(samples.Length);
        for (var i = 0; i < samples.Length; i++)
            samples[i] *= w[i];
    }

    private static float[] GetHann(int count) {
        if (count <= 0)
            throw new ArgumentException(
                $"{awe.jlw(560351)}{count}{awe.jlw(560273)}", awe.jlw(614516));

        // Under contention GetOrAdd may run the builder more than once, but only one array is
        // stored and returned from then on.
        return HannCache.GetOrAdd(count, static c => {
            var w = new float[c];
            // A single point would divide by zero below, so it gets weight 1.
            if (c == 1) {
                w[0] = 1f;
                return w;
            }

            // Symmetric window where i = 0 and i = c-1 both give 0; for example, c = 5 yields 0,
            // 0.5, 1, 0.5, 0.
            var denom = 1.0 / (c - 1);
            for (var i = 0; i < c; i++)
                w[i] = (float)(0.5 * (1 - Math.Cos(2 * Math.PI * i * denom)));
            return w;
        });
    }

    private static float[] GetBlackmanHarris(int count) {
        if (count <= 0)
            throw new ArgumentException(
                $"{awe.jlw(614484)}{count}{awe.jlw(614414)}", awe.jlw(614408));

        return BlackmanHarrisCache.GetOrAdd(count, static c => {
            var w = new float[c];
            if (c == 1) {
                w[0] = 1f;
                return w;
            }

            var denom = 1.0 / (c - 1);
            for (var i = 0; i < c; i++) {
                var t = 2 * Math.PI * i * denom;
                w[i] = (float)(A0
                               - A1 * Math.Cos(t)
                               + A2 * Math.Cos(2 * t)
                               - A3 * Math.Cos(3 * t));
            }

            return w;
        });
    }
}
