/*
 * Distinguishes the Desktop edition (zero) from the Server edition (one).
 */
namespace ELM.Licensing;

public enum LicenseEdition
{
    Desktop = 0,
    Server = 1,
}
