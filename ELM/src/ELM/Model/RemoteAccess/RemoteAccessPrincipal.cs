using System.Collections.Generic;
using ELM.Model.RemoteAccess.Identity;

namespace ELM.Model.RemoteAccess
{
    /// <summary>
    /// An authenticated remote caller, together with the ids of the services
    /// this caller is entitled to.
    /// </summary>
    public sealed class RemoteAccessPrincipal
    {
        /// <summary>
        /// Null arguments are normalized here so every property is non-null afterwards; a missing
        /// user yields empty id and name and the least privileged Viewer role.
        /// </summary>
        public RemoteAccessPrincipal(string sessionId, ServiceUser user, System.Collections.Generic.IReadOnlyList<string> services, string remoteAddress)
        {
            SessionId = sessionId ?? "";
            UserId = user?.Id ?? "";
            UserName = user?.Name ?? "";
            Role = user?.Role ?? ServiceRole.Viewer;
            Services = services ?? new List<string>();
            RemoteAddress = remoteAddress ?? "";
        }

        public string SessionId { get; }
        public string UserId { get; }
        public string UserName { get; }

        /// <summary>Role of the caller's user; Viewer when there is no user.</summary>
        public ServiceRole Role { get; }

        /// <summary>Service ids this caller is entitled to.</summary>
        public IReadOnlyList<string> Services { get; }

        public string RemoteAddress { get; }

        /// <summary>
        /// True when this caller is entitled to the named service (case-insensitive).
        /// </summary>
        public bool HasService(string serviceId)
        {
            // A null or empty id never matches, even if the list holds an empty entry.
            if (string.IsNullOrEmpty(serviceId)) return false;
            for (int i = 0; i < Services.Count; i++)
            {
                // Linear scan; entitlement lists are compared case-insensitively, matching the
                // registry's id lookup.
                if (string.Equals(Services[i], serviceId, System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
