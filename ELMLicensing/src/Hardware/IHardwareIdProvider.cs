/*
 * Declares one call that returns a hardware identifier string.
 */
namespace ELM.Licensing.Hardware;

public interface IHardwareIdProvider
{
    string GetHardwareId();
}
