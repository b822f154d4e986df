/*
 * Maps global binding ids to bindable targets, ignoring case, and forwards incoming values to
 * them. Every dictionary access runs under one lock. The route and pulse methods hold that lock
 * only for the lookup and call the target after releasing it. Media slots are registered as a
 * group under a per-slot id prefix, so registering a slot again replaces its whole set of targets.
 */
using System;
using System.Collections.Generic;

namespace ELM.Model.Binding
{
    public sealed class BindingRegistry
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<string, IBindableTarget> m_byId =
            new Dictionary<string, IBindableTarget>(StringComparer.OrdinalIgnoreCase);
        public int Count { get { lock (m_lock) { return m_byId.Count; } } }

        public void registerMediaSource(int slotId, ELM.Model.Media.RemotelyControllable rc)
        {
            lock (m_lock)
            {
                // The slot's old ids are cleared before anything else, so a slot whose source
                // changed keeps no stale targets, and passing null simply empties the slot.
                removeMediaSourceLocked(slotId);
                if (rc == null)
                    return;
                foreach (IBindableTarget t in rc.Targets)
                {
                    string id = BindingIds.Media(slotId, t.StableId);
                    // A warning is logged only when a different object already holds the id;
                    // re-adding the same instance is silent. In both cases the later target wins.
                    if (m_byId.TryGetValue(id, out IBindableTarget clash) && !ReferenceEquals(clash, t))
                        Model.Diagnostics.Log.Warn($"binding.conflict: media slot {slotId} id {id} collides between '{clash.DisplayName?.Default}' and '{t.DisplayName?.Default}'");
                    m_byId[id] = t;
                }
            }
        }

        public void unregisterMediaSource(int slotId) { lock (m_lock) { removeMediaSourceLocked(slotId); } }

        /// <summary>
        /// Overwrites any existing entry, including one added by registerMediaSource, without a
        /// warning.
        /// </summary>
        public void register(string globalId, IBindableTarget target) { lock (m_lock) { m_byId[globalId] = target; } }
        public void unregister(string globalId) { lock (m_lock) { m_byId.Remove(globalId); } }

        public IBindableTarget resolve(string globalId) { lock (m_lock) { return m_byId.TryGetValue(globalId, out var t) ? t : null; } }

        public bool routeNormalized(string globalId, double v01)
        {
            // resolve releases the lock before returning, so SetNormalized runs unlocked, and a
            // target unregistered meanwhile can still receive this value.
            IBindableTarget t = resolve(globalId);
            if (t == null)
                return false;
            t.SetNormalized(v01);
            return true;
        }

        public bool routeRaw(string globalId, double native) { IBindableTarget t = resolve(globalId); if (t == null) return false; t.SetRaw(native); return true; }
        public bool pulse(string globalId) { IBindableTarget t = resolve(globalId); if (t == null) return false; t.Pulse(); return true; }

        private void removeMediaSourceLocked(int slotId)
        {
            string prefix = BindingIds.MediaPrefix(slotId);
            List<string> doomed = null;
            // Matching keys are collected first because removing entries from a Dictionary while
            // enumerating its Keys throws.
            foreach (string k in m_byId.Keys)
                if (k.StartsWith(prefix, StringComparison.Ordinal))
                    (doomed ??= new List<string>()).Add(k);
            if (doomed != null)
                foreach (string k in doomed)
                    m_byId.Remove(k);
        }
    }
}
