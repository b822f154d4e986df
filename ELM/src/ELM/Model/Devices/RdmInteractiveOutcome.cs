namespace ELM.Model.Devices
{
    /// <summary>
    /// Result of an interactive RDM transaction: success, failure with an
    /// error text, or a device that is no longer addressable
    /// (<see cref="Addressable"/> is false).
    /// </summary>
    public sealed class RdmInteractiveOutcome
    {
        private RdmInteractiveOutcome(bool ok, bool addressable, string error)
        {
            Ok = ok;
            Addressable = addressable;
            // A null error becomes an empty string, so callers can use Error without a null check.
            Error = error ?? "";
        }

        public bool Ok { get; }

        public bool Addressable { get; }

        public string Error { get; }

        public static RdmInteractiveOutcome Success() =>
            new RdmInteractiveOutcome(true, true, "");

        public static RdmInteractiveOutcome Failed(string error) =>
            new RdmInteractiveOutcome(false, true, error);

        /// <summary>
        /// The only factory that sets Addressable to false, and it comes with a fixed error text.
        /// </summary>
        public static RdmInteractiveOutcome Unaddressable() =>
            new RdmInteractiveOutcome(false, false,
                "device no longer present; identity refresh skipped");
    }
}
