/*
 * Describes a dashboard account: its name, the PBKDF2 salt, hash and iteration count that
 * PasswordHasher checks, a role, the services it may see and whether it is disabled.
 */
namespace ELM.Model.RemoteAccess.Identity
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A dashboard login.
    /// </summary>
    public sealed class ServiceUser
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public string PasswordSalt { get; set; }
        public string PasswordHash { get; set; }
        /// <summary>
        /// Verify reads this as the work factor for the stored hash, so it must change together
        /// with PasswordSalt and PasswordHash.
        /// </summary>
        public int Iterations { get; set; }

        public string Algorithm { get; set; }

        public ServiceRole Role { get; set; }

        /// <summary>
        /// Service IDs this user may see.
        /// </summary>
        public List<string> Services { get; set; }

        public bool IsDisabled { get; set; }

        public DateTime CreatedUtc { get; set; }
        public DateTime? LastLoginUtc { get; set; }

        public bool HasService(string serviceId)
        {
            // Null or empty ids and a null list give false; ids match ignoring case.
            if (string.IsNullOrEmpty(serviceId) || Services == null) return false;
            for (int i = 0; i < Services.Count; i++)
            {
                if (string.Equals(Services[i], serviceId, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Services is copied into a new list, with null becoming empty, so edits to the copy leave
        /// the original alone.
        /// </summary>
        public ServiceUser Clone()
        {
            return new ServiceUser
            {
                Id = Id,
                Name = Name,
                PasswordSalt = PasswordSalt,
                PasswordHash = PasswordHash,
                Iterations = Iterations,
                Algorithm = Algorithm,
                Role = Role,
                Services = new List<string>(Services ?? new List<string>()),
                IsDisabled = IsDisabled,
                CreatedUtc = CreatedUtc,
                LastLoginUtc = LastLoginUtc
            };
        }
    }
}
