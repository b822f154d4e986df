namespace ELM.Licensing.Server;

/// <summary>
/// Enumerates seven refresh outcomes, with Refreshed as zero.
/// </summary>
public enum RefreshStatus
{
    Refreshed = 0,
    UpToDate = 1,
    Revoked = 2,
    NotActivated = 3,
    NetworkError = 4,
    Invalid = 5,
    ServerError = 6,
}
