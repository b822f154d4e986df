/*
 * Enumerates deactivation outcomes, with Deactivated as zero.
 */
namespace ELM.Licensing.Server;

public enum DeactivateStatus
{
    Deactivated = 0,
    NotActivated = 1,
    NetworkError = 2,
    ServerError = 3,
}
