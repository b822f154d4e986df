namespace ELM.Licensing.Hardware;

/// <summary>
/// Declares reading and writing a single HardwareIdRecord.
/// </summary>
public interface IHardwareIdStore
{
    HardwareIdRecord Read();

    void Write(HardwareIdRecord record);
}
