using System;
using ELM.Model.RemoteAccess.Storage;

namespace ELM.Model.RemoteAccess.Audit
{
    /// <summary>
    /// One line of the service audit trail: who (user, role, address) did what (action, target) with which result.
    /// </summary>
    public sealed class ServiceAuditRecord : ITimestampedRecord
    {
        public DateTime TimestampUtc { get; set; }
        public string User { get; set; } = "";
        public string UserId { get; set; } = "";
        public string Role { get; set; } = "";
        public string Action { get; set; } = "";
        public string Target { get; set; } = "";
        public string Detail { get; set; }
        public string Result { get; set; } = "";
        public string Ip { get; set; } = "";
    }
}
