namespace ELM.Model.Devices;

/// <summary>
/// Workspace-owned, in-memory holder for a project's RdmPollConfig. A configuration loaded
/// from disk can be held as an opaque compressed blob and is only materialized on first
/// read or edit, so a project that never opens its RDM settings never decodes them.
/// 
/// The deferred blob has no dirty tracking. When the materialized configuration is modified,
/// the dirty bit signals the serializer that a fresh blob must be written.
/// </summary>
public sealed class RdmPollConfigStore
{
    /// <summary>
    /// Replaced, not mutated, by the setters. The Config getter hands out this live instance, so
    /// in-place edits need MarkDirtyFromEdit.
    /// </summary>
    RdmPollConfig m_config = new();
    bool m_isDirty;

    public RdmPollConfigStore()
    {
    }

    /// <summary>
    /// The materialized configuration. Access materializes the deferred blob on first read;
    /// set replaces the current materialized configuration and marks the store dirty.
    /// </summary>
    public RdmPollConfig Config
    {
        get
        {
            EnsureMaterialized();
            // Returns the live object. Use Snapshot for a copy that later edits cannot change.
            lock (m_lock) { return m_config; }
        }
        set
        {
            // Materializes first, so a pending blob cannot later decode over the value being set.
            EnsureMaterialized();
            lock (m_lock) { m_config = value ?? new RdmPollConfig(); m_isDirty = true; }
        }
    }

    public RdmPollConfig Snapshot()
    {
        EnsureMaterialized();
        lock (m_lock) { return m_config.Clone(); }
    }

    /// <summary>
    /// True if an edit has occurred since the last call to MarkClean. A deferred blob with no
    /// materialized edits is always clean: it was already durable when it was last saved.
    /// </summary>
    public bool IsDirty { get { lock (m_lock) { return m_isDirty; } } }

    public void MarkClean() { lock (m_lock) { m_isDirty = false; } }

    /// <summary>
    /// Marks the store dirty from a GUI edit that mutates the materialized configuration
    /// without going through <see cref="Config"/> setter (for example, in-place control edits).
    /// </summary>
    public void MarkDirtyFromEdit() { EnsureMaterialized(); lock (m_lock) { m_isDirty = true; } }

    public bool IsMaterialized { get { lock (m_lock) { return m_isMaterialized; } } }

    private readonly object m_lock = new();
    private string? m_deferredBlob;
    private int m_deferredVersion;
    private int m_deferredCount;
    private bool m_isMaterialized = true; // empty store starts materialized

    public void EnsureMaterialized()
    {
        lock (m_lock)
        {
            if (m_isMaterialized) return;
            string? src = m_deferredBlob;
            // The flag is set and the blob dropped before decoding, so a blob that fails is
            // discarded once rather than retried on every access.
            m_isMaterialized = true;
            m_deferredBlob = null;

            if (!string.IsNullOrEmpty(src))
            {
                // Runs under m_lock. SetMaterializedConfig takes the same lock again on this
                // thread, which Monitor allows.
                try { RdmPollConfigSerializer.Deserialize(src!, this); }
                catch { m_config = new RdmPollConfig(); }
            }
            // Decoding the loaded blob is not an edit.
            m_isDirty = false;
        }
    }

    /// <summary>Sets a deferred compressed blob (from disk load) without materializing.</summary>
    public void SetDeferredBlob(string compressed, int version, int count)
    {
        lock (m_lock)
        {
            // The config reads as defaults until the blob is materialized.
            m_config = new RdmPollConfig();
            m_deferredBlob = compressed;
            m_deferredVersion = version;
            m_deferredCount = count;
            m_isMaterialized = false;
            m_isDirty = false;
        }
    }

    public void ResetToEmpty()
    {
        lock (m_lock)
        {
            m_config = new RdmPollConfig();
            m_deferredBlob = null;
            m_deferredVersion = 0;
            m_deferredCount = 0;
            m_isMaterialized = true;
            m_isDirty = false;
        }
    }

    public bool TryGetDeferredBlob(out string? compressed, out int version, out int count)
    {
        lock (m_lock)
        {
            compressed = m_deferredBlob;
            version = m_deferredVersion;
            count = m_deferredCount;
            // True only for a non-empty blob that has not been materialized. After materializing,
            // the serializer must rebuild the blob.
            return !m_isMaterialized && !string.IsNullOrEmpty(m_deferredBlob);
        }
    }

    internal void SetMaterializedConfig(RdmPollConfig config)
    {
        // Does not change the dirty or materialized flags. Callers set those themselves.
        lock (m_lock) { m_config = config ?? new RdmPollConfig(); }
    }
}
