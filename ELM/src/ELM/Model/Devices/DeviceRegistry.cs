/*
 * Keeps an in-memory registry of devices keyed by RdmUid and gateways keyed by a case-insensitive
 * string, with a per-gateway grouping of devices, all guarded by m_lock. Engine code reads and
 * mutates only these indexes; the observable UI mirror collections are changed afterwards through
 * UiDispatch.CheckBeginInvokeOnUI under m_collectionMutationLock. Updating an entry that already
 * exists copies fields into the stored object, so bound instances keep their identity. Persisted
 * state can be parked as a compressed blob by SetDeferredBlob and is deserialized by
 * EnsureMaterialized, which almost every public accessor calls first. Each mutation sets a dirty
 * flag that MarkClean resets, and raises change events on the caller's thread after m_lock is
 * released. Per-device updates made off the UI thread are queued and flushed in batches by a
 * dispatcher timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ELM.Model.Threading;
using ELM.ViewModel;

namespace ELM.Model.Devices
{
    /// <summary>Duplicate identifiers: by UID or by gateway key — the fields are copied into the existing object.
    ///          Observable collections are UI mirrors materialized on first access;
    ///          engine code uses registry APIs so dirty/persist ignore the UI thread.</summary>
    public sealed class DeviceRegistry
    {
        /// <summary>
        /// Guards the three index dictionaries, the dirty flag, the materialization flags and the
        /// deferred blob fields. It is taken inside m_materializeLock, never the other way round.
        /// </summary>
        private readonly object m_lock = new object();

        /// <summary>Serializes registry-to-UI collection mutations. m_collectionMutationLock is a separate gate
        /// and must never be acquired while holding m_lock (avoids lock-order inversion).</summary>
        private readonly object m_collectionMutationLock = new object();

        // UID indexing for O(1) lookups and updates
        private readonly Dictionary<RdmUid, Device> m_deviceIndex = new();
        /// <summary>
        /// Gateway keys compare case-insensitively, so keys that differ only in letter case address
        /// one gateway.
        /// </summary>
        private readonly Dictionary<string, Gateway> m_gatewayIndex = new(StringComparer.OrdinalIgnoreCase);

        // Grouping of devices by gateway for efficient gateway-specific queries
        private readonly Dictionary<string, List<Device>> m_devicesByGateway = new(StringComparer.OrdinalIgnoreCase);

        // UI mirrors created empty; filled on first access via EnsureMaterialized.
        private readonly FastObservableCollection<Device> m_devices = new();
        private readonly FastObservableCollection<Gateway> m_gateways = new();
        /// <summary>
        /// Starts true, so a new registry that never receives a deferred blob needs no hydration.
        /// </summary>
        private bool m_isMaterialized = true;
        // Held for the whole hydration; other threads wait on it while m_isMaterializing is set.
        private readonly object m_materializeLock = new object();
        /// <summary>
        /// True while the blob is deserializing. It makes the fast path in EnsureMaterialized fall
        /// through, so other threads block on m_materializeLock until hydration ends.
        /// </summary>
        private bool m_isMaterializing;

        // Deferred compressed blob from persistence until the first access.
        private string m_deferredBlob;
        /// <summary>
        /// Version and count are only stored and handed back by TryGetDeferredBlob; nothing here
        /// interprets them.
        /// </summary>
        private int m_deferredVersion;
        private int m_deferredCount;

        /// <summary>Collection binding to the device dictionary.</summary>
        public FastObservableCollection<Device> Devices
        {
            get
            {
                // Hydrates first, so the collection handed out receives the deserialized items
                // once their dispatched adds run.
                EnsureMaterialized();
                return m_devices;
            }
        }

        /// <summary>Collection binding to the gateway dictionary.</summary>
        public FastObservableCollection<Gateway> Gateways
        {
            get
            {
                EnsureMaterialized();
                return m_gateways;
            }
        }

        /// <summary>
        /// Counts the index, not the UI mirror, so the count already includes adds whose UI
        /// dispatch has not run yet.
        /// </summary>
        public int DeviceCount
        {
            get
            {
                EnsureMaterialized();
                lock (m_lock) { return m_deviceIndex.Count; }
            }
        }

        public int GatewayCount
        {
            get
            {
                EnsureMaterialized();
                lock (m_lock) { return m_gatewayIndex.Count; }
            }
        }

        // ---- Thread-safe access (non-UI) ----

        public bool TryGetDevice(RdmUid uid, out Device device)
        {
            EnsureMaterialized();
            lock (m_lock) { return m_deviceIndex.TryGetValue(uid, out device); }
        }

        /// <summary>
        /// Dictionary lookups throw on a null key, so null is answered with false before locking.
        /// </summary>
        public bool TryGetGateway(string gatewayKey, out Gateway gateway)
        {
            if (gatewayKey == null) { gateway = null; return false; }
            EnsureMaterialized();
            lock (m_lock) { return m_gatewayIndex.TryGetValue(gatewayKey, out gateway); }
        }

        /// <summary>
        /// Copy of the device list for a concrete gateway — safe for iteration (UI / auto-configure threads).
        /// </summary>
        public IReadOnlyList<Device> DevicesForGateway(string gatewayKey)
        {
            // Returns an array copy, so callers can iterate while other threads regroup devices.
            EnsureMaterialized();
            lock (m_lock)
            {
                if (gatewayKey != null && m_devicesByGateway.TryGetValue(gatewayKey, out var list))
                {
                    return list.ToArray();
                }
                return Array.Empty<Device>();
            }
        }

        /// <summary>Textual filter over the main identifier fields.</summary>
        public static bool MatchesFilter(Device device, string filter)
        {
            // Null device never matches. An empty or whitespace-only filter matches every device.
            if (device == null) return false;
            if (string.IsNullOrWhiteSpace(filter)) return true;

            // The filter is trimmed and then tested as a case-insensitive substring of four
            // fields. For example, " abc " matches a Label of "xABCy".
            string a = filter.Trim();
            return matchContains(device.Uid.ToString(), a)
                || matchContains(device.ModelDisplay, a)
                || matchContains(device.Label, a)
                || matchContains(device.ManufacturerLabel, a);
        }

        /// <summary>Paged snapshot under m_lock; the screen only dispatches the page on the UI thread.</summary>
        public IReadOnlyList<Device> QueryDevices(string filter, int offset, int limit, out int total)
        {
            // Negative offset and limit are clamped to zero. A limit of zero collects nothing and
            // only counts matches, which CountDevices relies on.
            EnsureMaterialized();
            if (offset < 0) offset = 0;
            if (limit < 0) limit = 0;
            total = 0;
            // Initial capacity is capped at 256, so a huge limit does not preallocate a huge list.
            List<Device> list = new List<Device>(limit > 0 ? Math.Min(limit, 256) : 0);
            lock (m_lock)
            {
                // A blank filter skips MatchesFilter entirely and counts every device.
                bool any = string.IsNullOrWhiteSpace(filter);
                foreach (Device d in m_deviceIndex.Values)
                {
                    if (any || MatchesFilter(d, filter))
                    {
                        // total counts matches seen so far, so the page holds the matches at
                        // positions offset to offset+limit-1. For example, with offset 10, limit 5
                        // and 30 matches, matches 10 to 14 are returned and total ends at 30.
                        if (limit > 0 && total >= offset && list.Count < limit) list.Add(d);
                        total++;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Passing limit 0 makes QueryDevices count only, with no page built.
        /// </summary>
        public int CountDevices(string filter)
        {
            int total;
            QueryDevices(filter, 0, 0, out total);
            return total;
        }

        private static bool matchContains(string source, string a)
        {
            // Null or empty fields never match.
            return !string.IsNullOrEmpty(source) && source.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---- Mutations ----

        public Device AddOrUpdateDevice(Device device)
        {
            // Returns the instance the registry keeps: the existing one on update (the argument is
            // not stored), or the argument itself on insert.
            if (device == null) throw new ArgumentNullException("device");
            EnsureMaterialized();
            Device stored;
            RegistryChange change;
            bool added = false;
            Device copyTarget = null;
            lock (m_lock)
            {
                Device existing;
                if (m_deviceIndex.TryGetValue(device.Uid, out existing))
                {
                    // Update existing device - preserve identity for UI binding
                    string oldGateway = existing.GatewayKey;
                    string newGateway = device.GatewayKey;
                    // If the gateway key changed, the stored object is moved between gateway
                    // groups at once, even though its GatewayKey field is only rewritten later
                    // when the dispatched copy runs.
                    if (!string.Equals(oldGateway, newGateway, StringComparison.OrdinalIgnoreCase))
                    {
                        removeFromGatewayIndex(oldGateway, existing);
                        addToGatewayIndex(newGateway, existing);
                    }
                    // Field copying is deferred to the UI thread because bound objects raise
                    // change notifications. Until it runs, readers of the index see the old field
                    // values.
                    copyTarget = existing;
                    stored = existing;
                    change = RegistryChange.Updated;
                }
                else
                {
                    m_deviceIndex[device.Uid] = device;
                    addToGatewayIndex(device.GatewayKey, device);
                    stored = device;
                    change = RegistryChange.Added;
                    added = true;
                }

                // Set under m_lock for both branches, so IsDirty never lags the index.
                m_isDirty = true;
            }

            if (copyTarget != null)
            {
                Device src = device;
                Device tgt = copyTarget;
                // src and tgt are captured as locals so the lambda copies exactly this pair.
                UiDispatch.CheckBeginInvokeOnUI(() =>
                {
                    copyDeviceFields(src, tgt);
                });
            }
            if (added)
            {
                Device toAdd = stored;
                UiDispatch.CheckBeginInvokeOnUI(() =>
                {
                    // UI-side adds share m_collectionMutationLock with every other mirror
                    // mutation, so clears and removes cannot interleave with them.
                    lock (m_collectionMutationLock)
                    {
                        m_devices.Add(toAdd);
                    }
                });
            }

            // Raised outside m_lock, so handlers may call back into the registry from any thread.
            raiseDeviceChanged(change, stored);
            return stored;
        }

        // ---- Update coalescing ----
        // During update bursts do not marshal per packet to the UI thread; queue pending
        // updates and flush them at most ~15 Hz from a background dispatcher timer.
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Device, Action<Device>>> m_pendingApplies;
        /// <summary>
        /// Upper bound on queued updates. When it is exceeded, the oldest entries are dropped.
        /// </summary>
        private const int MaxPendingApplies = 12000;
        private DispatcherTimer m_flushTimer;
        private bool m_flushActive;
        private readonly object m_coalesceLock = new object();

        /// <summary>Applies an update to an existing device UI instance (patch into the same objects
        /// bound to the rows). Off the UI thread updates are queued and applied in batches.</summary>
        public bool ApplyDeviceUpdateOnUI(RdmUid uid, Action<Device> apply)
        {
            // A null action is rejected; an unknown UID returns false, and nothing is queued.
            if (apply == null) return false;
            EnsureMaterialized();
            Device target;
            lock (m_lock)
            {
                if (!m_deviceIndex.TryGetValue(uid, out target)) return false;
                m_isDirty = true;
            }
            // With no application dispatcher, or when already on the UI thread, the update runs
            // inline and raises its event immediately.
            Dispatcher disp = Application.Current?.Dispatcher;
            if (disp == null || disp.CheckAccess())
            {
                apply(target);
                raiseDeviceChanged(RegistryChange.Updated, target);
                return true;
            }
            lock (m_coalesceLock)
            {
                var list = m_pendingApplies ?? (m_pendingApplies = new List<KeyValuePair<Device, Action<Device>>>());
                list.Add(new KeyValuePair<Device, Action<Device>>(target, apply));
                // Trims from the front, so the newest updates survive. With 12001 queued entries,
                // the single oldest one is discarded. The call still returns true.
                if (list.Count > MaxPendingApplies) list.RemoveRange(0, list.Count - MaxPendingApplies);
                // When a flush cycle is already running, the timer will pick up this entry, so no
                // new scheduling is needed.
                if (m_flushActive) return true;
            }
            ensureFlushScheduled(disp);
            return true;
        }

        private void ensureFlushScheduled(Dispatcher disp)
        {
            // Timer creation and start happen on the UI thread at Background priority, so
            // m_flushTimer is only touched there.
            disp.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (m_flushTimer == null)
                {
                    // A 66 ms interval gives roughly 15 flushes per second.
                    m_flushTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(66.0) };
                    m_flushTimer.Tick += (_, __) => flushCoalescedApplies();
                }
                // Marking the cycle active under the queue lock lets later enqueuers skip
                // scheduling until a flush finds the queue empty.
                lock (m_coalesceLock) { m_flushActive = true; }
                if (!m_flushTimer.IsEnabled) m_flushTimer.Start();
                flushCoalescedApplies();
            }));
        }

        private void flushCoalescedApplies()
        {
            List<KeyValuePair<Device, Action<Device>>> work;
            lock (m_coalesceLock)
            {
                // The queue is swapped out under the lock, so producers keep enqueuing into a
                // fresh list while this batch is applied without the lock.
                work = m_pendingApplies;
                m_pendingApplies = null;
                if (work == null || work.Count == 0)
                {
                    // An empty tick stops the timer and clears the active flag, so the next
                    // enqueue schedules a new cycle.
                    m_flushTimer?.Stop();
                    m_flushActive = false;
                    return;
                }
            }
            // Apply the queued updates in order; one change event for the batch.
            Device lastApplied = null;
            for (int i = 0; i < work.Count; i++)
            {
                try
                {
                    // Entries run in queue order, so later updates to one device win. An action
                    // that throws is skipped, and the rest of the batch continues.
                    work[i].Value(work[i].Key);
                    lastApplied = work[i].Key;
                }
                catch { /* UI binding race — next tick continues */ }
            }
            // One Updated event per batch, carrying only the last device that applied without
            // throwing.
            if (lastApplied != null) raiseDeviceChanged(RegistryChange.Updated, lastApplied);
        }

        /// <summary>Applies an update to an existing gateway UI instance on the UI thread.</summary>
        public bool ApplyGatewayUpdateOnUI(string gatewayKey, Action<Gateway> apply)
        {
            // Unlike the device variant, gateway updates are not coalesced; each one is dispatched
            // on its own.
            if (apply == null || gatewayKey == null) return false;
            EnsureMaterialized();
            Gateway target;
            lock (m_lock)
            {
                if (!m_gatewayIndex.TryGetValue(gatewayKey, out target)) return false;
            }
            Action<Gateway> a = apply;
            Gateway t = target;
            UiDispatch.CheckBeginInvokeOnUI(delegate() { a(t); });
            return true;
        }

        /// <summary>Inserts a gateway, or copies its fields into the existing one with the same key.</summary>
        public Gateway AddOrUpdateGateway(Gateway gateway)
        {
            if (gateway == null) throw new ArgumentNullException("gateway");
            EnsureMaterialized();
            Gateway stored;
            RegistryChange change;
            bool added = false;
            Gateway copyTarget = null;
            lock (m_lock)
            {
                Gateway existing;
                // The lookup uses gateway.Key against the case-insensitive index. The device
                // grouping is keyed separately, by each device's GatewayKey.
                if (m_gatewayIndex.TryGetValue(gateway.Key, out existing))
                {
                    copyTarget = existing;
                    stored = existing;
                    change = RegistryChange.Updated;
                }
                else
                {
                    m_gatewayIndex[gateway.Key] = gateway;
                    stored = gateway;
                    change = RegistryChange.Added;
                    added = true;
                }

                m_isDirty = true;
            }

            if (copyTarget != null)
            {
                // The incoming object is only a field source; it is never stored when the key
                // already exists.
                Gateway toCopy = gateway;
                Gateway existing = copyTarget;
                UiDispatch.CheckBeginInvokeOnUI(() =>
                {
                    copyGatewayFields(toCopy, existing);
                });
            }
            if (added)
            {
                Gateway toAdd = stored;
                UiDispatch.CheckBeginInvokeOnUI(() =>
                {
                    lock (m_collectionMutationLock)
                    {
                        m_gateways.Add(toAdd);
                    }
                });
            }

            // Raised on the caller's thread after the lock is released, as with devices.
            raiseGatewayChanged(change, stored);
            return stored;
        }

        /// <summary>Removes a single device by UID (when it is no longer reachable / the scan list changes).</summary>
        public bool RemoveDevice(RdmUid uid)
        {
            EnsureMaterialized();
            Device existing;
            lock (m_lock)
            {
                if (!m_deviceIndex.TryGetValue(uid, out existing)) return false;
                m_deviceIndex.Remove(uid);
                // Removes the device from its group under the key the stored object currently
                // carries.
                removeFromGatewayIndex(existing.GatewayKey, existing);

                m_isDirty = true;
            }
            Device toRemove = existing;
            // The UI removal is dispatched after the index change, so registry lookups miss the
            // device before the row disappears.
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                lock (m_collectionMutationLock)
                {
                    m_devices.Remove(toRemove);
                }
            });

            raiseDeviceChanged(RegistryChange.Removed, existing);
            return true;
        }

        /// <summary>Removes a gateway and all of its devices.</summary>
        public bool RemoveGateway(string gatewayKey)
        {
            // Null is rejected before the dictionary lookup.
            if (gatewayKey == null) return false;
            EnsureMaterialized();
            Gateway existing;
            List<Device> affected;
            lock (m_lock)
            {
                if (!m_gatewayIndex.TryGetValue(gatewayKey, out existing)) return false;
                m_gatewayIndex.Remove(gatewayKey);
                affected = new List<Device>();
                // Only devices grouped under this key are affected. The lookup is
                // case-insensitive, so differently cased device keys are included.
                if (m_devicesByGateway.TryGetValue(gatewayKey, out var list))
                {
                    affected.AddRange(list);
                    m_devicesByGateway.Remove(gatewayKey);
                }
                foreach (var d in affected)
                {
                    m_deviceIndex.Remove(d.Uid);
                }

                m_isDirty = true;
            }
            if (affected.Count > 0)
            {
                // Single RemoveItems dispatch rather than repeated Remove on the main thread
                List<Device> toRemove = affected;
                UiDispatch.CheckBeginInvokeOnUI(() =>
                {
                    lock (m_collectionMutationLock)
                    {
                        // One bulk removal for all affected devices instead of one Remove per
                        // device.
                        m_devices.RemoveItems(toRemove, toRemove.Count);
                    }
                });
            }
            Gateway gw = existing;
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                lock (m_collectionMutationLock)
                {
                    m_gateways.Remove(gw);
                }
            });

            // One Removed event per device, then one for the gateway.
            foreach (var d in affected) raiseDeviceChanged(RegistryChange.Removed, d);
            raiseGatewayChanged(RegistryChange.Removed, existing);
            return true;
        }

        /// <summary>Clears everything.</summary>
        public void Clear()
        {
            EnsureMaterialized();
            List<Device> devs;
            List<Gateway> gws;
            lock (m_lock)
            {
                // Both value sets are copied before clearing so each removed item can still be
                // reported.
                devs = m_deviceIndex.Values.ToList();
                gws = m_gatewayIndex.Values.ToList();
                clearCore_NoLock();

                m_isDirty = true;
            }
            // A single dispatch clears both mirrors.
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                lock (m_collectionMutationLock)
                {
                    m_devices.Clear();
                    m_gateways.Clear();
                }
            });

            foreach (var d in devs) raiseDeviceChanged(RegistryChange.Removed, d);
            foreach (var g in gws) raiseGatewayChanged(RegistryChange.Removed, g);
        }

        /// <summary>Bulk import from a scan — raises a single bulk event per device set.</summary>
        public void AddOrUpdateRange(IEnumerable<Device> devices)
        {
            // Convenience overload that discards the added and updated counts.
            int discardAdded, discardUpdated;
            AddOrUpdateRange(devices, out discardAdded, out discardUpdated);
        }

        public void AddOrUpdateRange(IEnumerable<Device> devices, out int added, out int updated)
        {
            added = 0;
            updated = 0;
            if (devices == null) return;
            EnsureMaterialized();
            List<Device> toAdd = new List<Device>();
            List<KeyValuePair<Device, Device>> existingPairs = new List<KeyValuePair<Device, Device>>();
            lock (m_lock)
            {
                // Nulls are skipped. A UID appearing twice in one input is inserted once and then
                // counted as an update. For example, two entries with the same new UID give added
                // 1 and updated 1, and the second entry's fields are copied into the first.
                foreach (var d in devices)
                {
                    if (d == null) continue;
                    Device existing;
                    if (m_deviceIndex.TryGetValue(d.Uid, out existing))
                    {
                        string oldGw = existing.GatewayKey;
                        string newGw = d.GatewayKey;
                        if (!string.Equals(oldGw, newGw, StringComparison.OrdinalIgnoreCase))
                        {
                            removeFromGatewayIndex(oldGw, existing);
                            addToGatewayIndex(newGw, existing);
                        }
                        existingPairs.Add(new KeyValuePair<Device, Device>(d, existing));
                    }
                    else
                    {
                        m_deviceIndex[d.Uid] = d;
                        addToGatewayIndex(d.GatewayKey, d);
                        toAdd.Add(d);
                    }
                }

                // An input that is empty or all null leaves the dirty flag untouched and raises no
                // event.
                if (toAdd.Count > 0 || existingPairs.Count > 0)
                {
                    m_isDirty = true;
                }
            }
            // UI collection update once per pass: a single bulk operation gives the
            // dispatcher one message per cycle instead of one per device.
            if (existingPairs.Count > 0)
            {
                var pairs = existingPairs;
                UiDispatch.CheckBeginInvokeOnUI(() =>
                {
                    // All field copies for the pass run in one UI dispatch, in input order.
                    for (int i = 0; i < pairs.Count; i++) copyDeviceFields(pairs[i].Key, pairs[i].Value);
                });
            }
            if (toAdd.Count > 0)
            {
                UiDispatch.CheckBeginInvokeOnUI(() =>
                {
                    lock (m_collectionMutationLock)
                    {
                        // New devices reach the mirror in a single AddItems call.
                        m_devices.AddItems(toAdd, toAdd.Count);
                    }
                });
            }
            if (toAdd.Count > 0 || existingPairs.Count > 0)
            {
                // Bulk imports raise only BulkChanged, not a per-device DeviceChanged.
                raiseBulkChanged();
            }
            added = toAdd.Count;
            updated = existingPairs.Count;
        }

        // ---- Dirty flag for persistence ----

        private bool m_isDirty;

        /// <summary>Set to true after any mutation — reset through MarkClean after a successful save.</summary>
        public bool IsDirty
        {
            // Read under m_lock so the flag is consistent with the index mutations that set it.
            get { lock (m_lock) { return m_isDirty; } }
        }

        public void MarkClean()
        {
            lock (m_lock) { m_isDirty = false; }
        }

        // ---- Lazy hydration ----

        public bool IsMaterialized
        {
            get { lock (m_lock) { return m_isMaterialized; } }
        }

        /// <summary>
        /// Fast path returns without taking m_materializeLock once hydration has finished.
        /// </summary>
        public void EnsureMaterialized()
        {
            string blob;
            lock (m_lock)
            {
                if (m_isMaterialized && !m_isMaterializing) return;
            }
            // Threads that fall through serialize here. The recheck under m_lock lets only the
            // first one hydrate.
            lock (m_materializeLock)
            {
                lock (m_lock)
                {
                    if (m_isMaterialized) return;
                    blob = m_deferredBlob;
                    // m_isMaterialized is set before deserializing. If the deserializer calls back
                    // into the registry on the same thread, the reentrant monitors let
                    // EnsureMaterialized return at the recheck instead of hydrating again.
                    m_isMaterialized = true;
                    m_isMaterializing = true;
                    // The blob is consumed here, so a failed hydration is not retried.
                    m_deferredBlob = null;
                }
                try
                {
                    if (!String.IsNullOrEmpty(blob))
                    {
                        try
                        {
                            DeviceRegistrySerializer.Deserialize(blob, this);
                        }
                        catch
                        {
                            // A blob that fails to deserialize leaves an empty registry rather
                            // than a partial one.
                            clearSilently();
                        }
                    }
                    // Hydrated data matches what was persisted, so the mutations made while
                    // deserializing do not count as dirty.
                    MarkClean();
                }
                finally
                {
                    // Cleared in finally so waiting threads are released even if the rest of
                    // hydration throws.
                    lock (m_lock) { m_isMaterializing = false; }
                }
            }
        }

        /// <summary>
        /// Discards current contents and parks the blob. The next accessor hydrates from it.
        /// </summary>
        public void SetDeferredBlob(string compressed, int version, int count)
        {
            lock (m_lock)
            {
                clearCore_NoLock();
                m_deferredBlob = compressed;
                m_deferredVersion = version;
                m_deferredCount = count;
                // Marks the registry unhydrated and clean, so nothing is saved before the blob is
                // loaded.
                m_isMaterialized = false;
                m_isDirty = false;
            }
            // The UI mirrors are emptied in a dispatch so they match the cleared indexes.
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                lock (m_collectionMutationLock)
                {
                    m_devices.Clear();
                    m_gateways.Clear();
                }
            });
        }

        /// <summary>
        /// Like SetDeferredBlob, but with no blob and already materialized, so no later hydration
        /// happens.
        /// </summary>
        public void ResetToEmpty()
        {
            lock (m_lock)
            {
                clearCore_NoLock();
                m_deferredBlob = null;
                m_deferredVersion = 0;
                m_deferredCount = 0;
                m_isMaterialized = true;
                m_isDirty = false;
            }
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                lock (m_collectionMutationLock)
                {
                    m_devices.Clear();
                    m_gateways.Clear();
                }
            });
        }

        /// <summary>
        /// The out values are always filled. The result is true only while a non-empty blob is
        /// still unhydrated.
        /// </summary>
        public bool TryGetDeferredBlob(out string compressed, out int version, out int count)
        {
            lock (m_lock)
            {
                compressed = m_deferredBlob;
                version = m_deferredVersion;
                count = m_deferredCount;
                return !m_isMaterialized && !String.IsNullOrEmpty(m_deferredBlob);
            }
        }

        // ---- Serializer access ----

        /// <summary>Snapshot for serialization — copies under a lock, so the serializer works on a stable copy.</summary>
        public void SnapshotForSerialization(out List<Gateway> gateways, out List<Device> devices)
        {
            // Serialization writes real values; materialize first.
            EnsureMaterialized();
            // Copies are taken under the lock, so the serializer iterates a stable set.
            lock (m_lock)
            {
                gateways = new List<Gateway>(m_gatewayIndex.Values);
                devices = new List<Device>(m_deviceIndex.Values);
            }
        }

        /// <summary>
        /// Hydrates first, then returns a copy that callers may iterate freely.
        /// </summary>
        public IReadOnlyList<Gateway> GatewaySnapshot()
        {
            EnsureMaterialized();
            lock (m_lock) { return new List<Gateway>(m_gatewayIndex.Values); }
        }


        // ---- Events (thread agnostic — UI subscribers must marshal themselves) ----

        public event EventHandler<DeviceChangedEventArgs> DeviceChanged;
        public event EventHandler<GatewayChangedEventArgs> GatewayChanged;
        public event EventHandler BulkChanged;

        /// <summary>
        /// The handler delegate is read once, so a concurrent unsubscribe cannot null it between
        /// check and call.
        /// </summary>
        void raiseDeviceChanged(RegistryChange change, Device device)
        {
            DeviceChanged?.Invoke(this, new DeviceChangedEventArgs(change, device));
        }

        void raiseGatewayChanged(RegistryChange change, Gateway gateway)
        {
            GatewayChanged?.Invoke(this, new GatewayChangedEventArgs(change, gateway));
        }

        void raiseBulkChanged()
        {
            BulkChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---- Private methods ----

        private void clearSilently()
        {
            // Unlike Clear, raises no events and leaves the dirty flag as it is.
            lock (m_lock) { clearCore_NoLock(); }
            UiDispatch.CheckBeginInvokeOnUI(() =>
            {
                lock (m_collectionMutationLock)
                {
                    m_devices.Clear();
                    m_gateways.Clear();
                }
            });
        }

        /// <summary>
        /// Caller must hold m_lock. The UI mirrors are not touched here.
        /// </summary>
        void clearCore_NoLock()
        {
            m_deviceIndex.Clear();
            m_gatewayIndex.Clear();
            m_devicesByGateway.Clear();
        }

        void addToGatewayIndex(string gatewayKey, Device device)
        {
            // A null key is folded into the empty-string key, so null and empty keys share one
            // group.
            string key = gatewayKey ?? "";
            if (!m_devicesByGateway.TryGetValue(key, out var list))
            {
                list = new List<Device>();
                m_devicesByGateway[key] = list;
            }
            list.Add(device);
        }

        void removeFromGatewayIndex(string gatewayKey, Device device)
        {
            string key = gatewayKey ?? "";
            if (m_devicesByGateway.TryGetValue(key, out var list))
            {
                list.Remove(device);
                // Groups emptied by a removal are dropped, so stale gateway keys do not
                // accumulate.
                if (list.Count == 0) m_devicesByGateway.Remove(key);
            }
        }

        static void copyDeviceFields(Device source, Device target)
        {
            // Simply copy all the values - the target object keeps its identity
            // This preserves UI binding while updating all the data
            target.GatewayKey = source.GatewayKey;
            // Every listed field is overwritten from the source, including empty values.
            target.ManufacturerLabel = source.ManufacturerLabel;
            target.ModelName = source.ModelName;
            target.ModelId = source.ModelId;
            target.Label = source.Label;
            target.Personality = source.Personality;
            target.PersonalityCount = source.PersonalityCount;
            target.DmxAddress = source.DmxAddress;
            target.DmxFootprint = source.DmxFootprint;
            target.Universe = source.Universe;
            target.Port = source.Port;
            target.Presence = source.Presence;
            target.LastSeenUtc = source.LastSeenUtc;
            target.SensorCount = source.SensorCount;
            target.SoftwareVersionId = source.SoftwareVersionId;
            target.SoftwareVersion = source.SoftwareVersion;
            target.Sensors = source.Sensors;
            target.UnsupportedPids = source.UnsupportedPids;
            target.SupportedPids = source.SupportedPids;
            target.SupportedPidsQueried = source.SupportedPidsQueried;
        }

        static void copyGatewayFields(Gateway source, Gateway target)
        {
            // Simply copy all the values - the target object keeps its identity
            // This preserves UI binding while updating all the data
            target.Ip = source.Ip;
            target.MacAddress = source.MacAddress;
            target.ShortName = source.ShortName;
            target.LongName = source.LongName;
            target.EstaCode = source.EstaCode;
            target.Oem = source.Oem;
            target.FirmwareVersion = source.FirmwareVersion;
            target.RdmCapable = source.RdmCapable;
            // SourceNicMac is overwritten only when the source carries one, so an update without
            // it keeps the known value.
            if (!string.IsNullOrEmpty(source.SourceNicMac))
                target.SourceNicMac = source.SourceNicMac;
            target.Presence = source.Presence;
            target.RespondsToPing = source.RespondsToPing;
            target.LastSeenUtc = source.LastSeenUtc;
            // Merge port lists (union)
            var ports = new SortedSet<int>();
            // Port lists are unioned and sorted, so ports are never lost by an update. For
            // example, target [1,3] and source [2,3] merge to [1,2,3].
            if (target.PortAddresses != null) foreach (int p in target.PortAddresses) ports.Add(p);
            if (source.PortAddresses != null) foreach (int p in source.PortAddresses) ports.Add(p);
            target.PortAddresses = ports.Count > 0 ? (IReadOnlyList<int>)new List<int>(ports) : Array.Empty<int>();
            // With no ports on either side, PortCount falls back to the source's own count.
            target.PortCount = ports.Count > 0 ? ports.Count : source.PortCount;

            // Disabled ports are unioned from both sides in the same way.
            var disabledPorts = new SortedSet<int>();
            if (target.RdmDisabledPortAddresses != null)
                foreach (int p in target.RdmDisabledPortAddresses) disabledPorts.Add(p);
            if (source.RdmDisabledPortAddresses != null)
                foreach (int p in source.RdmDisabledPortAddresses) disabledPorts.Add(p);

            // Ports in the merged port list are no longer counted as disabled.
            foreach (int p in ports)
                disabledPorts.Remove(p);

            // Continuing the example, disabled [4] and [2,5] with ports [1,2,3] leave [4,5],
            // giving a count of 2.
            target.RdmDisabledPortAddresses = disabledPorts.Count > 0 ? (IReadOnlyList<int>)new List<int>(disabledPorts) : Array.Empty<int>();
            target.RdmDisabledPortCount = disabledPorts.Count;
        }
    }
}
