/*
 * Enumerates activation outcomes, with Activated as zero.
 */
namespace ELM.Licensing.Server;

public enum ActivationStatus
{
    Activated = 0,
    Invalid = 1,
    NetworkError = 2,
    ServerError = 3,
    DeviceLimitReached = 4,
    AddOnRequiresAccount = 5,
}
