namespace ELM.Licensing.Hardware;

/// <summary>
/// Reads the hardware id once and keeps it in a store, so a later change of what the id is
/// derived from does not unbind a licence already issued for this machine.
/// </summary>
public sealed class CachingHardwareIdProvider : IHardwareIdProvider
{
    private readonly IHardwareIdProvider m_inner;
    private readonly IHardwareIdStore m_store;
    private readonly object m_gate = new();
    private string? m_cached;

    public CachingHardwareIdProvider(IHardwareIdProvider inner, IHardwareIdStore store)
    {
        m_inner = inner ?? throw new ArgumentNullException(nameof(inner));
        m_store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public string GetHardwareId()
    {
        lock (m_gate)
        {
            if (m_cached != null) return m_cached;

            string? stored = m_store.Read()?.HardwareId;
            if (!string.IsNullOrWhiteSpace(stored))
                return m_cached = stored;

            m_cached = m_inner.GetHardwareId();
            m_store.Write(new HardwareIdRecord { HardwareId = m_cached, CapturedAtUtc = DateTimeOffset.UtcNow });
            return m_cached;
        }
    }
}
