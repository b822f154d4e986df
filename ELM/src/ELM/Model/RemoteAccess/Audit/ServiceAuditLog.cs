/*
 * Stores audit records through the DailyJsonlStore base under the name "audit", and reads them
 * back by time range. Every Write overload ends in the base Append. The principal overload
 * flattens its principal into strings and hands them to the string overload, which stamps the time
 * from the base UtcNow() and builds the record.
 */
using System;
using System.Collections.Generic;
using ELM.Model.RemoteAccess.Storage;

namespace ELM.Model.RemoteAccess.Audit
{
    /// <summary>
    /// Who-did-what log for the service's server interface: records remote actions with the authenticated user,
    /// action, target and result.
    /// </summary>
    public sealed class ServiceAuditLog : DailyJsonlStore<ServiceAuditRecord>
    {
        /// <summary>
        /// A null directory falls back to RemoteAccessPaths.AuditDirectory.
        /// </summary>
        public ServiceAuditLog(string directory = null)
            : base(directory ?? RemoteAccessPaths.AuditDirectory, "audit")
        {
        }

        public void Write(ServiceAuditRecord record)
        {
            Append(record);
        }

        /// <summary>
        /// Every field except Detail is coalesced to an empty string, so Detail is the only field
        /// that can be stored as null.
        /// </summary>
        public void Write(string user, string userId, string role, string action, string target, string detail, string result, string ip)
        {
            Append(new ServiceAuditRecord
            {
                TimestampUtc = UtcNow(),
                User = user ?? "",
                UserId = userId ?? "",
                Role = role ?? "",
                Action = action ?? "",
                Target = target ?? "",
                Detail = detail,
                Result = result ?? "",
                Ip = ip ?? ""
            });
        }

        /// <summary>
        /// A null principal gives null user, id, role and address, which the string overload then
        /// turns into empty strings. The role is stored through its ToString().
        /// </summary>
        public void Write(RemoteAccessPrincipal principal, string action, string target, string detail, string result)
        {
            Write(principal?.UserName, principal?.UserId, principal?.Role.ToString(), action, target, detail, result,
                principal?.RemoteAddress);
        }

        /// <summary>
        /// Audit slice: the unfiltered <see cref="DailyJsonlStore{T}.Query(DateTime,DateTime,int,Func{ServiceAuditRecord,bool})"/>.
        /// </summary>
        public IReadOnlyList<ServiceAuditRecord> Query(DateTime fromUtc, DateTime toUtc, int limit = 500)
        {
            // The explicit null predicate binds this call to the four-argument base Query, so it
            // does not recurse into this overload.
            return Query(fromUtc, toUtc, limit, null);
        }
    }
}
