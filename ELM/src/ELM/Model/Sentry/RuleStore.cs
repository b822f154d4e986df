/*
 * Keeps the session's rule list, device groups and notification config behind one lock. It can
 * instead hold a serialized blob that is only deserialized on first access. Most public reads and
 * mutations call EnsureMaterialized before taking the lock. Mutations set the dirty flag and raise
 * RulesChanged once the lock is released. SetDeferredBlob swaps in a blob without parsing it.
 * EnsureMaterialized then hands the blob and this store to SentryRuleSetSerializer.Deserialize
 * while change events are suppressed. Readers get array copies, or cloned objects through
 * SnapshotForSerialization.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ELM.Model.Sentry
{
    // Thread-safe in-memory store holding the active rule set. RulesChanged is
    // raised whenever the set is mutated.
    public sealed class RuleStore
    {
        public RuleStore() { }

        private readonly object m_lock = new object();
        private readonly List<SentryRule> m_rules = new List<SentryRule>();
        private readonly List<SentryDeviceGroup> m_groups = new List<SentryDeviceGroup>();
        /// <summary>
        /// Never null: every path that replaces it substitutes a fresh config, including a null
        /// assigned through NotificationConfig.
        /// </summary>
        private SentryNotificationConfig m_config = new SentryNotificationConfig();
        private bool m_isDirty = false;

        // Session deferral (separate from m_isDirty so materialization can't launder the flag):
        // m_isMaterialized=false means the store holds an uncompressed deferred blob and
        // m_rules/m_groups/m_config are empty until the first UI/engine/mutation/read access.
        private bool m_isMaterialized = true;
        private string m_deferredBlob;
        /// <summary>
        /// Version and count are stored only to be handed back by TryGetDeferredBlob; nothing here
        /// interprets them.
        /// </summary>
        private int m_deferredVersion;
        private int m_deferredCount;
        private int m_suppressChangeEvents;  // >0 while materializing: token deserialization isn't a user mutation

        /// <summary>
        /// Returns an array copy so callers can enumerate while other threads mutate the list; the
        /// rule objects themselves are shared, not copied.
        /// </summary>
        public IReadOnlyList<SentryRule> Rules
        {
            get
            {
                EnsureMaterialized();
                lock (m_lock) { return m_rules.ToArray(); }
            }
        }

        // Notification config lives alongside the rule list under the same lock.
        // Setter marks dirty + raises RulesChanged.
        public SentryNotificationConfig NotificationConfig
        {
            get { EnsureMaterialized(); lock (m_lock) { return m_config; } }
            set
            {
                EnsureMaterialized();
                lock (m_lock)
                {
                    m_config = value ?? new SentryNotificationConfig();
                    m_isDirty = true;
                }
                // Raised after the lock is released, so handlers run without m_lock held by this
                // call.
                RaiseRulesChanged();
            }
        }

        public int RuleCount
        {
            get
            {
                EnsureMaterialized();
                lock (m_lock) { return m_rules.Count; }
            }
        }

        public IReadOnlyList<SentryDeviceGroup> Groups
        {
            get
            {
                EnsureMaterialized();
                lock (m_lock) { return m_groups.ToArray(); }
            }
        }

        public void AddOrUpdateRule(SentryRule rule)
        {
            if (rule == null) { throw new ArgumentNullException(nameof(rule)); }
            EnsureMaterialized();
            lock (m_lock)
            {
                // Ids match ordinally; an existing id is replaced in place, so the rule keeps its
                // position in the list.
                int i = indexOf_NoLock(rule.Id);
                if (i >= 0) { m_rules[i] = rule; } else { m_rules.Add(rule); }
                m_isDirty = true;
            }
            RaiseRulesChanged();
        }

        public bool RemoveRule(string id)
        {
            if (id == null) { return false; }
            EnsureMaterialized();
            bool removed;
            lock (m_lock)
            {
                int i = indexOf_NoLock(id);
                // A missing id returns inside the lock without marking dirty or raising the event.
                if (i < 0) { return false; }
                m_rules.RemoveAt(i);
                m_isDirty = true;
                removed = true;
            }
            if (removed) { RaiseRulesChanged(); }
            return removed;
        }

        public void AddOrUpdateGroup(SentryDeviceGroup group)
        {
            if (group == null) { throw new ArgumentNullException(nameof(group)); }
            EnsureMaterialized();
            lock (m_lock)
            {
                int i = groupIndexOf_NoLock(group.Id);
                if (i >= 0) { m_groups[i] = group; } else { m_groups.Add(group); }
                m_isDirty = true;
            }
            RaiseRulesChanged();
        }

        public bool RemoveGroup(string id)
        {
            if (id == null) { return false; }
            EnsureMaterialized();
            bool removed;
            lock (m_lock)
            {
                int i = groupIndexOf_NoLock(id);
                if (i < 0) { return false; }
                m_groups.RemoveAt(i);
                m_isDirty = true;
                removed = true;
            }
            if (removed) { RaiseRulesChanged(); }
            return removed;
        }

        public void Clear()
        {
            EnsureMaterialized();
            lock (m_lock)
            {
                m_rules.Clear();
                m_groups.Clear();
                // Clear also resets the notification config, not just the two lists.
                m_config = new SentryNotificationConfig();
                m_isDirty = true;
            }
            RaiseRulesChanged();
        }

        // ---- Dirty-state tracking ---------------------------------------
        // Surface so the Settings window can prompt unsaved-rules on close.
        public bool IsDirty { get { lock (m_lock) { return m_isDirty; } } }
        /// <summary>
        /// Does not materialize, so calling it while a blob is still deferred only clears the flag.
        /// </summary>
        public void MarkClean() { lock (m_lock) { m_isDirty = false; } }

        // Marks dirty without a mutation or event (the Rules UI mutates rule
        // objects in place). Materializes first so a save right after a fast
        // session launch still writes the loaded (deferred, possibly never
        // materialized) rules and devices instead of an empty config.
        public void MarkDirtyFromEdit()
        {
            EnsureMaterialized();
            lock (m_lock) { m_isDirty = true; }
        }

        // ---- Session deferral -------------------------------------------

        public bool IsMaterialized { get { lock (m_lock) { return m_isMaterialized; } } }

        /// <summary>
        /// The whole deserialization runs while m_lock is held. Monitor locks are reentrant, so the
        /// store's own methods called from this thread get through while other threads wait until
        /// loading finishes.
        /// </summary>
        public void EnsureMaterialized()
        {
            lock (m_lock)
            {
                if (m_isMaterialized) { return; }
                // Flip before deserializing: Deserialize calls AddOrUpdateRule on this same
                // instance and the guard re-enters otherwise. Events are suppressed because
                // deserialization is not a user mutation.
                string blob = m_deferredBlob;
                m_isMaterialized = true;
                m_deferredBlob = null;
                if (!string.IsNullOrEmpty(blob))
                {
                    m_suppressChangeEvents++;
                    // Any exception, not only parse errors, lands in the catch and leaves the
                    // store empty with a default config.
                    try { SentryRuleSetSerializer.Deserialize(blob, this); }
                    catch
                    {
                        // Corrupt blob: drop the partial state the parser left behind.
                        m_rules.Clear();
                        m_groups.Clear();
                        m_config = new SentryNotificationConfig();
                    }
                    finally { m_suppressChangeEvents--; }
                }
                // Reset after parsing so the loaded content counts as unchanged, whatever the
                // mutation methods did to the flag during deserialization.
                m_isDirty = false;
            }
        }

        /// <summary>
        /// Discards current contents and dirty state without materializing them. A null or empty
        /// blob later materializes as an empty store. The event lets listeners re-read, which
        /// triggers materialization.
        /// </summary>
        public void SetDeferredBlob(string compressed, int version, int count)
        {
            lock (m_lock)
            {
                m_rules.Clear();
                m_groups.Clear();
                m_config = new SentryNotificationConfig();
                m_deferredBlob = compressed;
                m_deferredVersion = version;
                m_deferredCount = count;
                m_isMaterialized = false;
                m_isDirty = false;
            }
            RaiseRulesChanged();
        }

        /// <summary>
        /// Unlike Clear, this also drops any deferred blob and leaves the store clean and
        /// materialized.
        /// </summary>
        public void ResetToEmpty()
        {
            lock (m_lock)
            {
                m_rules.Clear();
                m_groups.Clear();
                m_config = new SentryNotificationConfig();
                m_deferredBlob = null;
                m_deferredVersion = 0;
                m_deferredCount = 0;
                m_isMaterialized = true;
                m_isDirty = false;
            }
            RaiseRulesChanged();
        }

        /// <summary>
        /// The out values are filled even when the result is false. It returns true only while a
        /// non-empty blob is still unparsed, so a saver can write it back without deserializing.
        /// </summary>
        public bool TryGetDeferredBlob(out string compressed, out int version, out int count)
        {
            lock (m_lock)
            {
                compressed = m_deferredBlob;
                version = m_deferredVersion;
                count = m_deferredCount;
                return !m_isMaterialized && !string.IsNullOrEmpty(m_deferredBlob);
            }
        }

        /// <summary>
        /// Works on Clone() results so the caller can serialize after the lock is released without
        /// seeing later edits to the stored objects.
        /// </summary>
        public void SnapshotForSerialization(out List<SentryRule> rules, out List<SentryDeviceGroup> groups, out SentryNotificationConfig config)
        {
            EnsureMaterialized();
            lock (m_lock)
            {
                rules = new List<SentryRule>(m_rules.Count);
                for (int i = 0; i < m_rules.Count; i++) { rules.Add(m_rules[i].Clone()); }
                groups = new List<SentryDeviceGroup>(m_groups.Count);
                for (int i = 0; i < m_groups.Count; i++) { groups.Add(m_groups[i].Clone()); }
                config = m_config.Clone();
            }
        }

        public event EventHandler RulesChanged;

        private void RaiseRulesChanged()
        {
            // While the counter is above zero, changes made by deserialization raise nothing; the
            // event runs on the mutating caller's thread.
            lock (m_lock) { if (m_suppressChangeEvents > 0) { return; } }
            var h = RulesChanged;
            if (h != null) { h(this, EventArgs.Empty); }
        }

        /// <summary>
        /// The _NoLock suffix means the caller must already hold m_lock; groupIndexOf_NoLock
        /// follows the same rule.
        /// </summary>
        private int indexOf_NoLock(string id)
        {
            for (int i = 0; i < m_rules.Count; i++)
            {
                if (string.Equals(m_rules[i].Id, id, StringComparison.Ordinal)) { return i; }
            }
            return -1;
        }

        private int groupIndexOf_NoLock(string id)
        {
            for (int i = 0; i < m_groups.Count; i++)
            {
                if (string.Equals(m_groups[i].Id, id, StringComparison.Ordinal)) { return i; }
            }
            return -1;
        }
    }
}
