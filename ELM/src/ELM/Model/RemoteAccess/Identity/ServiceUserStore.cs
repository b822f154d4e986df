/*
 * Keeps the dashboard accounts in one file holding the user list as JSON, sealed by an
 * IServiceSecretProtector that defaults to DPAPI in machine scope. EnsureLoaded reads the list on
 * the first call and caches it. Every change edits the cache and rewrites the whole file through
 * SaveLocked. One lock guards the cache, the load flags and the file, and callers only receive
 * clones. Authenticate uses PasswordHasher, and on success it also upgrades weak hashes and stamps
 * the last login time.
 */
namespace ELM.Model.RemoteAccess.Identity
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    /// <summary>
    /// Loads and saves <see cref="ServiceUser"/> records through an
    /// <see cref="IServiceSecretProtector"/>.
    /// </summary>
    public sealed class ServiceUserStore
    {
        /// <summary>
        /// This string becomes the DPAPI entropy in the default protector, so a file sealed under
        /// one value will not unseal under another. EnsureLoaded then logs a warning and starts
        /// with no users.
        /// </summary>
        public const string ProtectorPurpose = "ELM.RemoteAccess.Users.v1";

        /// <summary>
        /// Null properties, such as a never-set LastLoginUtc or Algorithm, are left out of the file
        /// and come back null when read.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// A hash checked against a nonexistent user, so an unknown name costs the same as a known one.
        /// </summary>
        private static readonly string s_dummySalt = Convert.ToBase64String(new byte[16]);
        /// <summary>
        /// Same byte lengths as a real salt and hash, so Verify passes its length checks and runs
        /// the full derivation.
        /// </summary>
        private static readonly string s_dummyHash = Convert.ToBase64String(new byte[32]);

        private readonly string m_filePath;
        private readonly IServiceSecretProtector m_protector;
        private readonly object m_lock = new object();
        private readonly List<ServiceUser> m_users = new List<ServiceUser>();
        /// <summary>
        /// Set before the file is read, so a failed or missing load is not retried until Reload
        /// clears it.
        /// </summary>
        private bool m_loaded;
        /// <summary>
        /// Set only when loading threw. While it is true, SaveLocked writes nothing, so an
        /// unreadable file is not replaced by an empty list.
        /// </summary>
        private bool m_loadFailed;

        public ServiceUserStore(string filePath = null, IServiceSecretProtector protector = null)
        {
            m_filePath = filePath
                ?? Path.Combine(RemoteAccessPaths.ServiceDirectory, RemoteAccessPaths.UserStoreFileName);

            // The default protector is the machine-scope DPAPI one, which is Windows-only.
            m_protector = protector ?? new DpapiServiceSecretProtector(ProtectorPurpose);
        }

        public string FilePath { get { return m_filePath; } }

        /// <summary>
        /// True until an operator has been created.
        /// </summary>
        public bool IsEmpty
        {
            // Also true when the file is missing, could not be unsealed or failed to load, since
            // each of those leaves the cache empty.
            get
            {
                lock (m_lock)
                {
                    EnsureLoaded();
                    return m_users.Count == 0;
                }
            }
        }

        public IReadOnlyList<ServiceUser> Snapshot()
        {
            lock (m_lock)
            {
                EnsureLoaded();
                var result = new List<ServiceUser>(m_users.Count);
                for (int i = 0; i < m_users.Count; i++)
                    result.Add(m_users[i].Clone());
                return result;
            }
        }

        public ServiceUser FindById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (m_lock)
            {
                EnsureLoaded();
                var user = FindByIdLocked(id);
                return user == null ? null : user.Clone();
            }
        }

        public ServiceUser FindByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (m_lock)
            {
                EnsureLoaded();
                var user = FindByNameLocked(name);
                return user == null ? null : user.Clone();
            }
        }

        public ServiceUser Add(string name, string password, ServiceRole role, IEnumerable<string> services, out string error)
        {
            error = null;

            // Names are trimmed before the checks, so " admin " is stored as "admin" and collides
            // with an existing "Admin", because lookups ignore case.
            name = (name ?? "").Trim();
            if (name.Length == 0)
            {
                error = "User name is required.";
                return null;
            }

            // Length is counted in UTF-16 characters; null is rejected the same way as a short
            // password.
            if (password == null || password.Length < PasswordHasher.MinimumPasswordLength)
            {
                error = "Password must be at least " + PasswordHasher.MinimumPasswordLength + " characters.";
                return null;
            }

            lock (m_lock)
            {
                EnsureLoaded();

                if (FindByNameLocked(name) != null)
                {
                    error = "That user already exists.";
                    return null;
                }

                string salt, hash;
                int iterations;
                // Hashing at the default work factor runs inside the lock, so other calls on this
                // store wait for it.
                PasswordHasher.CreateHash(password, out salt, out hash, out iterations);

                var user = new ServiceUser
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = name,
                    PasswordSalt = salt,
                    PasswordHash = hash,
                    Iterations = iterations,
                    Role = role,
                    Services = services == null ? new List<string>() : new List<string>(services)
                };

                m_users.Add(user);
                SaveLocked();
                return user.Clone();
            }
        }

        public bool SetPassword(string id, string password, out string error)
        {
            error = null;
            if (password == null || password.Length < PasswordHasher.MinimumPasswordLength)
            {
                error = "Password must be at least " + PasswordHasher.MinimumPasswordLength + " characters.";
                return false;
            }

            lock (m_lock)
            {
                EnsureLoaded();
                // A null or empty id finds no user and yields "User not found."
                var user = FindByIdLocked(id);
                if (user == null)
                {
                    error = "User not found.";
                    return false;
                }

                string salt, hash;
                int iterations;
                PasswordHasher.CreateHash(password, out salt, out hash, out iterations);

                user.PasswordSalt = salt;
                user.PasswordHash = hash;
                user.Iterations = iterations;
                user.Algorithm = PasswordHasher.AlgorithmId;

                SaveLocked();
                return true;
            }
        }

        public bool SetRole(string id, ServiceRole role)
        {
            lock (m_lock)
            {
                EnsureLoaded();
                var user = FindByIdLocked(id);
                if (user == null) return false;

                user.Role = role;
                SaveLocked();
                return true;
            }
        }

        public bool SetServices(string id, IEnumerable<string> services)
        {
            lock (m_lock)
            {
                EnsureLoaded();
                var user = FindByIdLocked(id);
                if (user == null) return false;

                // The services are copied, so the caller's sequence can change afterwards without
                // touching the stored user.
                user.Services = services == null ? new List<string>() : new List<string>(services);
                SaveLocked();
                return true;
            }
        }

        public bool SetDisabled(string id, bool disabled)
        {
            lock (m_lock)
            {
                EnsureLoaded();
                var user = FindByIdLocked(id);
                if (user == null) return false;

                // Stored as is; Authenticate checks it only after the password matches.
                user.IsDisabled = disabled;
                SaveLocked();
                return true;
            }
        }

        public bool Remove(string id)
        {
            lock (m_lock)
            {
                EnsureLoaded();
                var user = FindByIdLocked(id);
                if (user == null) return false;

                m_users.Remove(user);
                SaveLocked();
                return true;
            }
        }

        /// <summary>
        /// Check a login. The result is returned rather than thrown so the caller can act on it.
        /// </summary>
        public AuthResult Authenticate(string name, string password, out ServiceUser user)
        {
            user = null;

            lock (m_lock)
            {
                EnsureLoaded();

                var candidate = FindByNameLocked(name);
                if (candidate == null)
                {
                    // Timing parity with a known user.
                    PasswordHasher.Verify(password ?? "", s_dummySalt, s_dummyHash, PasswordHasher.DefaultIterations);
                    return AuthResult.UnknownUser;
                }

                // Verify rejects a null or empty password and any stored count under
                // MinimumIterations, so such accounts report WrongPassword.
                if (!PasswordHasher.Verify(password, candidate.PasswordSalt, candidate.PasswordHash, candidate.Iterations))
                    return AuthResult.WrongPassword;

                // Reached only with the correct password.
                if (candidate.IsDisabled)
                    return AuthResult.Disabled;

                // Lazy migration of stored credentials below the default work factor, while the
                // plaintext is at hand.
                if (PasswordHasher.NeedsRehash(candidate.Iterations))
                {
                    string salt, hash;
                    int iterations;
                    // A new salt is made as well as a new count, so the old hash is replaced
                    // entirely; a stored 100,000-iteration hash becomes a 210,000 one here.
                    PasswordHasher.CreateHash(password, out salt, out hash, out iterations);
                    candidate.PasswordSalt = salt;
                    candidate.PasswordHash = hash;
                    candidate.Iterations = iterations;
                }

                // Stamped on every success and saved in the same write as any rehash. This time
                // comes from DateTime.UtcNow, not from a replaceable clock.
                candidate.LastLoginUtc = System.DateTime.UtcNow;
                SaveLocked();

                // The clone carries the salt and hash as well as the profile fields.
                user = candidate.Clone();
                return AuthResult.Success;
            }
        }

        /// <summary>
        /// Discards the cached users and re-reads the file.
        /// </summary>
        public void Reload()
        {
            lock (m_lock)
            {
                // Clearing the flag lets EnsureLoaded run again, which also resets m_loadFailed,
                // so a successful reload re-enables saving.
                m_loaded = false;
                EnsureLoaded();
            }
        }

        private ServiceUser FindByIdLocked(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < m_users.Count; i++)
            {
                if (string.Equals(m_users[i].Id, id, StringComparison.Ordinal))
                    return m_users[i];
            }
            return null;
        }

        private ServiceUser FindByNameLocked(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < m_users.Count; i++)
            {
                // Names match ignoring case, the same rule Add uses to refuse duplicates.
                if (string.Equals(m_users[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return m_users[i];
            }
            return null;
        }

        private void EnsureLoaded()
        {
            if (m_loaded) return;
            m_loaded = true;
            m_users.Clear();
            m_loadFailed = false;

            try
            {
                // A missing file is an empty store, not a failure, so the first save creates it.
                if (!File.Exists(m_filePath)) return;

                byte[] protectedBytes = File.ReadAllBytes(m_filePath);
                byte[] plain = m_protector.Unprotect(protectedBytes);

                // A store that cannot be opened is treated as empty rather than as an error.
                if (plain == null || plain.Length == 0)
                {
                    ELM.Model.Diagnostics.Log.Warn("RemoteAccess: user store could not be opened with the current protector.");
                    return;
                }

                var loaded = JsonSerializer.Deserialize<List<ServiceUser>>(plain, s_json);
                if (loaded == null) return;

                for (int i = 0; i < loaded.Count; i++)
                {
                    var u = loaded[i];
                    // Entries without a name are dropped. A missing service list becomes empty,
                    // and a missing id gets a fresh one, which is written out at the next save.
                    if (u == null || string.IsNullOrEmpty(u.Name)) continue;
                    if (u.Services == null) u.Services = new List<string>();

                    if (string.IsNullOrEmpty(u.Id)) u.Id = System.Guid.NewGuid().ToString("N");

                    m_users.Add(u);
                }
            }
            catch (Exception e)
            {
                // Partial results are discarded so the cache is never half loaded.
                m_users.Clear();
                m_loadFailed = true;
                ELM.Model.Diagnostics.Log.Error("RemoteAccess: user store load failed — starting with no users.", e);
            }
        }

        private void SaveLocked()
        {
            if (m_loadFailed)
            {
                ELM.Model.Diagnostics.Log.Warn("RemoteAccess: user store not saved because it could not be loaded.");
                return;
            }

            try
            {
                // Creates the folder on the first save. The whole list is serialized and sealed
                // each time, so the file always holds every user.
                Directory.CreateDirectory(Path.GetDirectoryName(m_filePath));

                byte[] plain = JsonSerializer.SerializeToUtf8Bytes(m_users, s_json);
                byte[] protectedBytes = m_protector.Protect(plain);

                // Write-then-move rather than write-in-place, so a power loss cannot leave a half
                // written store.
                string tempPath = m_filePath + ".tmp";
                File.WriteAllBytes(tempPath, protectedBytes);
                File.Move(tempPath, m_filePath, true);
            }
            catch (Exception e)
            {
                // Errors are logged, not thrown, so the in-memory change stands and the calling
                // method still reports success.
                ELM.Model.Diagnostics.Log.Error("RemoteAccess: user store save failed.", e);
            }
        }
    }
}
