namespace ELM.Model.Devices;

/// <summary>
/// Plain-language outcome of a finished device control, shaped for the UI. The queue
/// produces protocol errors; this maps them to what the operator should be told — a
/// plain "no response" when a device doesn't answer, never protocol-speak.
/// </summary>
public sealed class RdmControlResult
{
    private RdmControlResult(RdmControlOutcome outcome, string message)
    {
        Outcome = outcome;
        // A null message falls back to the outcome's name so Message is never null.
        Message = message ?? outcome.ToString();
    }

    public RdmControlOutcome Outcome { get; }

    public string Message { get; }

    public bool Ok => Outcome == RdmControlOutcome.Ok;

    public static RdmControlResult Success() => new(RdmControlOutcome.Ok, "Done.");

    public static RdmControlResult NotEntitled() => new(RdmControlOutcome.NotEntitled, "No RDM license — asking for device details only.");

    public static RdmControlResult NotAddressable() => new(RdmControlOutcome.NotAddressable, "That device isn't addressable.");

    public static RdmControlResult TimedOut() => new(RdmControlOutcome.Timeout, "The device didn't respond.");

    public static RdmControlResult Busy() => new(RdmControlOutcome.Busy, "Another change is still going to that same device — wait a moment.");

    public static RdmControlResult Invalid(string message) => new(RdmControlOutcome.Invalid, message);

    public static RdmControlResult Errored(string message) => new(RdmControlOutcome.Error, message);

    /// <summary>
    /// Map the per-request queue error (null, empty or the "timeout" sentinel all
    /// mean the request expired) to a result the operator can act on.
    /// </summary>
    public static RdmControlResult FromQueueError(string error)
    {
        // An empty, null or literal "timeout" error all read as no response from the device.
        if (string.IsNullOrEmpty(error) || error == "timeout")
        {
            return TimedOut();
        }

        if (error.StartsWith("nack:", System.StringComparison.Ordinal))
        {
            // The raw error, prefix included, is kept in the text so the refusal reason reaches
            // the operator.
            return new RdmControlResult(RdmControlOutcome.Nack, "The device refused: " + error + ".");
        }

        if (error.StartsWith("queue:", System.StringComparison.Ordinal))
        {
            // Any queue-prefixed error is reported as busy regardless of its detail.
            return Busy();
        }

        // Anything unrecognised passes through unchanged as the message.
        return Errored(error);
    }
}
