namespace ELM.Licensing.Hardware;

/// <summary>A hardware id as first read on this machine, kept so it stays the same between runs.</summary>
public sealed class HardwareIdRecord
{
    public string? HardwareId { get; init; }

    public DateTimeOffset CapturedAtUtc { get; init; }
}
