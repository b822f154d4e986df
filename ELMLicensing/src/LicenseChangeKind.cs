/*
 * Enumerates kinds of license change, with None as zero.
 */
namespace ELM.Licensing;

public enum LicenseChangeKind
{
    None = 0,
    Activated = 1,
    Renewed = 2,
    Upgraded = 3,
    Downgraded = 4,
    Lost = 5,
}
