/*
 * Keeps a list of service descriptors behind one lock, so registration, lookup and snapshots can
 * be called from several threads. Register replaces an entry whose id matches ignoring case, so
 * ids stay unique without regard to case and each service keeps the position of its first
 * registration. All hands out a copy that callers iterate outside the lock. ActiveFor walks that
 * copy and keeps the descriptors the config enables and whose entitlement gate returns true, with
 * SafeIsEntitled turning a throwing gate into false.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ELM.Model.RemoteAccess
{
    /// <summary>
    /// Registry of RemoteServiceDescriptor instances. Thread-safe.
    /// </summary>
    public sealed class RemoteServiceRegistry
    {
        /// <summary>Built-in service ids.</summary>
        public const string SentryId = "sentry";

        public const string DeviceManagerId = "devicemanager";

        /// <summary>
        /// Add a descriptor, or replace the one with the same id.
        /// </summary>
        public void Register(RemoteServiceDescriptor descriptor)
        {
            if (descriptor == null) throw new ArgumentNullException(nameof(descriptor));
            lock (m_lock)
            {
                for (int i = 0; i < m_services.Count; i++)
                {
                    if (string.Equals(m_services[i].Id, descriptor.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        // Replacing in place rather than removing and appending keeps the order
                        // that All and ActiveFor return.
                        m_services[i] = descriptor;
                        return;
                    }
                }
                m_services.Add(descriptor);
            }
        }

        /// <summary>Snapshot of all registered descriptors.</summary>
        public IReadOnlyList<RemoteServiceDescriptor> All
        {
            get
            {
                // The copy is taken under the lock, so a later Register does not change a list
                // already handed out.
                lock (m_lock) return new List<RemoteServiceDescriptor>(m_services);
            }
        }

        /// <summary>Case-insensitive lookup by id; null when not found.</summary>
        public RemoteServiceDescriptor Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (m_lock)
            {
                for (int i = 0; i < m_services.Count; i++)
                {
                    if (string.Equals(m_services[i].Id, id, StringComparison.OrdinalIgnoreCase)) return m_services[i];
                }
                return null;
            }
        }

        /// <summary>Descriptors enabled and entitled for a config.</summary>
        public IReadOnlyList<RemoteServiceDescriptor> ActiveFor(RemoteAccessConfig config)
        {
            var pActive = new List<RemoteServiceDescriptor>();
            if (config == null) return pActive;
            // Iterating the snapshot means the entitlement gates run without holding the lock, so
            // a slow gate does not block Register or Find.
            foreach (RemoteServiceDescriptor pService in All)
            {
                if (config.IsServiceEnabled(pService.Id) && SafeIsEntitled(pService)) pActive.Add(pService);
            }
            return pActive;
        }

        /// <summary>Exception-safe entitlement probe; treats faults as false.</summary>
        public static bool SafeIsEntitled(RemoteServiceDescriptor svc)
        {
            if (svc == null) return false;
            try
            {
                return svc.IsEntitled();
            }
            catch (Exception)
            {
                // Any exception from a gate counts as not entitled, so one faulty service is left
                // out of ActiveFor instead of aborting the whole listing.
                return false;
            }
        }

        private readonly object m_lock = new object();
        private readonly List<RemoteServiceDescriptor> m_services = new List<RemoteServiceDescriptor>();
    }
}
