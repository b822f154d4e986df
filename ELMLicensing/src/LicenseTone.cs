/*
 * Enumerates four display tones for license status, with Good as zero.
 */
namespace ELM.Licensing;

public enum LicenseTone
{
    Good = 0,
    Warn = 1,
    Bad = 2,
    Demo = 3,
}
