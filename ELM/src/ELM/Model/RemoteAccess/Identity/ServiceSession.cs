/*
 * Holds the state of one login session; ServiceSessionManager keeps the live instances and hands
 * out Clone copies.
 */
namespace ELM.Model.RemoteAccess.Identity
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One logged-in operator, as the service host sees it.
    /// </summary>
    public sealed class ServiceSession
    {
        public string Id { get; set; } = "";
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";

        public ServiceRole Role { get; set; }
        public List<string> Services { get; set; } = new List<string>();

        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Moved forward on each successful Validate, and this is what the idle timeout measures.
        /// </summary>
        public DateTime LastSeenUtc { get; set; }

        /// <summary>
        /// The address the login came from.
        /// </summary>
        public string RemoteAddress { get; set; } = "";

        /// <summary>
        /// Gives the copy its own Services list, with null becoming empty, so editing the copy
        /// never changes the session the manager keeps.
        /// </summary>
        public ServiceSession Clone()
        {
            return new ServiceSession
            {
                Id = Id,
                UserId = UserId,
                UserName = UserName,
                Role = Role,
                Services = new List<string>(Services ?? new List<string>()),
                CreatedUtc = CreatedUtc,
                LastSeenUtc = LastSeenUtc,
                RemoteAddress = RemoteAddress
            };
        }
    }
}
