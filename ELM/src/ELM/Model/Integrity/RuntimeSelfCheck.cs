using ELM.Licensing.Integrity;

namespace ELM.Model.Integrity
{
    /// <summary>
    /// The integrity probes the engine runs while it plays. A probe that does not pass hands
    /// the failure to <see cref="TamperResponse"/>; none of them lets a check it cannot make pass.
    /// </summary>
    internal static class RuntimeSelfCheck
    {
        /// <summary>Probe seconds a failure holds the output.</summary>
        private const int HoldSeconds = 40;

        private static readonly AuthenticodeProbe s_signature = new AuthenticodeProbe();
        private static readonly RuntimeCalibration s_calibration = new RuntimeCalibration();

        /// <summary>Every second: the build still carries the signature it had at start.</summary>
        public static void ProbeSignature()
        {
            s_signature.Verify(s_calibration, HoldSeconds);
            TamperResponse.Shared.Register(s_calibration.DegradeTicks);
            TamperResponse.Shared.Tick();
        }

        /// <summary>Every thirty seconds: the shipped baseline still opens its canaries.</summary>
        public static void ProbeModules()
        {
            if (IntegritySelfCheck.RunForGate(null) != IntegritySelfCheck.Passed)
                TamperResponse.Shared.Register(HoldSeconds);
        }

        /// <summary>Once a second on the engine: without a baseline no canary can be opened.</summary>
        public static void ProbeCanary()
        {
            if (!IntegrityBaseline.IsPopulated)
                TamperResponse.Shared.Register(HoldSeconds);
        }

        /// <summary>Once a second on the engine: this assembly, which holds the output gate, is the publisher's.</summary>
        public static void ProbeOutputGate()
        {
            if (!DormerelSignerCheck.IsSignedByDormerel(typeof(RuntimeSelfCheck).Assembly.Location))
                TamperResponse.Shared.Register(HoldSeconds);
        }
    }
}
