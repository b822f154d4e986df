using System.Diagnostics;
using ELM.Model.Diagnostics;

namespace ELM.Model.Benchmark
{
    /// <summary>Benchmark logging is a developer aid, not a user-facing diagnostic: the calls (and, under any
    /// configuration, their message strings) are compiled out of Release builds, so they cost a Release
    /// machine nothing and never reach its log.</summary>
    internal static class BenchmarkLog
    {
        /// <summary>
        /// Multiple Conditional attributes are ORed, so calls survive when either DEBUG or TESTAPI
        /// is defined.
        /// </summary>
        [Conditional("DEBUG"), Conditional("TESTAPI")]
        internal static void Info(string message) => Log.Info(message);

        [Conditional("DEBUG"), Conditional("TESTAPI")]
        internal static void Warn(string message) => Log.Warn(message);
    }
}
