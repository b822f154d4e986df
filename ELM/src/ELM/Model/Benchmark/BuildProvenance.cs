using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using ELM.Model.Diagnostics;

namespace ELM.Model.Benchmark
{
    /// <summary>
    /// What the running build actually is: whether its IL was compiled with the JIT optimizer enabled,
    /// and whether it was obfuscated.
    /// </summary>
    internal static class BuildProvenance
    {
        /// <summary>A string literal whose UTF-16 bytes are looked for in the assembly file.</summary>
        private static readonly string s_marker = "This binary has been obfuscated using Brisario © 2021";

        /// <summary>False when the assembly's DebuggableAttribute disables the JIT optimizer.</summary>
        public static bool IsOptimised => s_optimised.Value;

        /// <summary>Whether the running assembly was obfuscated; <c>null</c> when it cannot be determined.</summary>
        public static bool? IsObfuscated => s_obfuscated.Value;

        private static readonly Lazy<bool> s_optimised = new Lazy<bool>(() =>
        {
            // Without a DebuggableAttribute, the assembly counts as optimised.
            var attr = (DebuggableAttribute)Attribute.GetCustomAttribute(typeof(BuildProvenance).Assembly, typeof(DebuggableAttribute));
            return attr == null || !attr.IsJITOptimizerDisabled;
        });

        /// <summary>
        /// Lazy, so the whole assembly file is read at most once per process, and only when first
        /// asked.
        /// </summary>
        private static readonly Lazy<bool?> s_obfuscated =
            new Lazy<bool?>(readObfuscated);

        /// <summary>
        /// True when the marker's UTF-16 bytes are absent from the assembly file, i.e. its string literals
        /// are not stored as plain text. <c>null</c> when there is no assembly file to read or reading it fails.
        /// </summary>
        private static bool? readObfuscated()
        {
            try
            {
                var path = typeof(BuildProvenance).Assembly.Location;
                // Location can be empty, for instance when the assembly was loaded from bytes or
                // bundled into a single file. That case reports unknown rather than guessing.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return null;

                // Encoding.Unicode is UTF-16LE, matching how the runtime stores string literals in
                // metadata.
                var needle = Encoding.Unicode.GetBytes(s_marker);
                byte[] haystack = File.ReadAllBytes(path);
                return haystack.AsSpan().IndexOf((ReadOnlySpan<byte>)needle) < 0;
            }
            catch (Exception ex)
            {
                // Read failures are logged and become null, so a benchmark report is never aborted
                // by this check.
                Log.Warn("benchmark.obfuscationCheckFailed: " + ex.Message);
                return null;
            }
        }

        /// <summary>A short, human-readable statement of how the running build was produced.</summary>
        public static string Describe() => Describe(IsOptimised, IsObfuscated);

        /// <summary>Pure formatting seam: how an optimised/obfuscated pair reads out.</summary>
        internal static string Describe(bool optimised, bool? obfuscated)
        {
            string optimisation = optimised ? "Release (optimised)" : "Debug";
            // Null maps to an explicit unknown wording instead of being folded into false.
            string obfuscation = obfuscated switch
            {
                true => "obfuscated",
                false => "not obfuscated",
                _ => "obfuscation status unknown",
            };
            return optimisation + ", " + obfuscation;
        }
    }
}
