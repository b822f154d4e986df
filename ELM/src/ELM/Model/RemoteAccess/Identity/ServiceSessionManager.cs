/*
 * Keeps live login sessions in memory and, separately, a per-key count of failed logins that turns
 * into growing lockouts. One lock guards both dictionaries, and every public method takes it and
 * reads the clock once. Sessions come from Create, are checked and kept alive by Validate, and
 * expire by idle or absolute timeout. Expired sessions are removed lazily: by Validate for the id
 * asked about, and by SweepLocked during Create and Snapshot. IsThrottled, RecordFailure and
 * RecordSuccess share a key but never call each other, so the caller sets their order.
 */
namespace ELM.Model.RemoteAccess.Identity
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    /// <summary>
    /// Login sessions and the per-address lockout schedule for failed logins. Thread safe.
    /// </summary>
    public sealed class ServiceSessionManager
    {
        // 0 disables a component.
        public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Measured from CreatedUtc, so Validate calls do not extend it, whereas the idle timeout
        /// counts from LastSeenUtc.
        /// </summary>
        public TimeSpan AbsoluteTimeout { get; set; } = TimeSpan.FromHours(12);

        /// <summary>
        /// Every timeout and lockout decision reads the time here, once per call, so replacing it
        /// shifts all of them together.
        /// </summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        private readonly object m_lock = new object();

        /// <summary>
        /// The first attempts from an address are free, after which the wait doubles from one second
        /// and is capped at this value.
        /// </summary>
        public static readonly TimeSpan MaxLockout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// How long an address's failure count survives without a new attempt.
        /// </summary>
        public static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Failures allowed before any lockout; RecordFailure uses it as the default, and callers
        /// may pass another count.
        /// </summary>
        public const int FreeAttempts = 4;

        /// <summary>
        /// The doubling stops after this many doublings.
        /// </summary>
        public const int FreeAddressAttempts = 20;

        /// <summary>
        /// Session ids are compared exactly, while throttle keys ignore case, so "Host" and "host"
        /// share one failure count.
        /// </summary>
        private readonly Dictionary<string, ServiceSession> m_sessions = new Dictionary<string, ServiceSession>(StringComparer.Ordinal);
        private readonly Dictionary<string, FailureState> m_failures = new Dictionary<string, FailureState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// True while the key is locked out; <paramref name="retryAfter"/> is the remaining wait.
        /// </summary>
        public bool IsThrottled(string key, out TimeSpan retryAfter)
        {
            retryAfter = TimeSpan.Zero;
            if (string.IsNullOrEmpty(key)) return false;

            DateTime now = UtcNow();
            lock (m_lock)
            {
                FailureState state;
                if (!m_failures.TryGetValue(key, out state)) return false;

                // A key untouched for longer than FailureWindow is forgotten here, which also
                // restores its free attempts.
                if (now - state.LastAttemptUtc > FailureWindow)
                {
                    m_failures.Remove(key);
                    return false;
                }

                // LockedUntilUtc stays at its default until the free attempts are spent, so keys
                // still within them are not throttled.
                if (state.LockedUntilUtc <= now) return false;

                retryAfter = state.LockedUntilUtc - now;
                return true;
            }
        }

        /// <summary>
        /// Record a failed attempt and, if it pushes the address past
        /// <see cref="FreeAttempts"/>, lock it out.
        /// </summary>
        public void RecordFailure(string key, int freeAttempts = FreeAttempts)
        {
            if (string.IsNullOrEmpty(key)) return;

            if (freeAttempts < 0) freeAttempts = 0;

            DateTime now = UtcNow();
            lock (m_lock)
            {
                FailureState state;
                // A stale entry is replaced rather than continued, so a failure after a quiet half
                // hour counts as the first again.
                if (!m_failures.TryGetValue(key, out state) || now - state.LastAttemptUtc > FailureWindow)
                {
                    state = new FailureState();
                    m_failures[key] = state;
                }

                // Failures made while locked still count and push LockedUntilUtc further out from
                // now.
                state.Count++;
                state.LastAttemptUtc = now;

                if (state.Count > freeAttempts)
                {
                    // With 4 free attempts, failures 1 to 4 set no lock. The 5th gives 2^0 = 1 s,
                    // the 6th 2 s, the 7th 4 s and the 13th 256 s. From the 14th on (512 s), the
                    // wait is held at MaxLockout, 5 minutes.
                    int doubling = Math.Min(state.Count - freeAttempts - 1, FreeAddressAttempts);
                    TimeSpan wait = TimeSpan.FromSeconds(Math.Pow(2, doubling));
                    if (wait > MaxLockout) wait = MaxLockout;

                    state.LockedUntilUtc = now + wait;
                }
            }
        }

        /// <summary>
        /// A successful login forgives the address.
        /// </summary>
        public void RecordSuccess(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (m_lock)
            {
                // Same effect as ClearThrottle: the whole entry goes, not just the lock.
                m_failures.Remove(key);
            }
        }

        /// <summary>
        /// Administrative unlock. Returns to a cold state, so the free retries are back too.
        /// </summary>
        public void ClearThrottle(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (m_lock)
            {
                m_failures.Remove(key);
            }
        }

        public void ClearAllThrottles()
        {
            lock (m_lock)
            {
                m_failures.Clear();
            }
        }

        /// <summary>
        /// Failures currently held against the key.
        /// </summary>
        public int FailureCount(string key)
        {
            // FailureWindow is not applied here, so an old entry not yet dropped by IsThrottled or
            // replaced by RecordFailure still reports its count.
            if (string.IsNullOrEmpty(key)) return 0;
            lock (m_lock)
            {
                FailureState state;
                return m_failures.TryGetValue(key, out state) ? state.Count : 0;
            }
        }

        public ServiceSession Create(ServiceUser user, string remoteAddress)
        {
            if (user == null) throw new ArgumentNullException("user");

            DateTime now = UtcNow();
            ServiceSession session = new ServiceSession
            {
                Id = NewSessionId(),
                UserId = user.Id,
                UserName = user.Name,
                Role = user.Role,
                Services = new List<string>(user.Services ?? new List<string>()),
                CreatedUtc = now,
                LastSeenUtc = now,
                RemoteAddress = remoteAddress ?? ""
            };

            lock (m_lock)
            {
                // Creating a session also purges expired ones, so abandoned logins do not pile up
                // in the dictionary.
                SweepLocked(now);
                m_sessions[session.Id] = session;
            }

            return session.Clone();
        }

        public ServiceSession Validate(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return null;

            DateTime now = UtcNow();
            lock (m_lock)
            {
                ServiceSession stored;
                if (!m_sessions.TryGetValue(sessionId, out stored)) return null;

                // An expired session is removed at once, so a later Validate with the same id also
                // returns null.
                if (IsExpiredLocked(stored, now))
                {
                    m_sessions.Remove(sessionId);
                    return null;
                }

                stored.LastSeenUtc = now;
                return stored.Clone();
            }
        }

        public bool Remove(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return false;
            lock (m_lock)
            {
                return m_sessions.Remove(sessionId);
            }
        }

        /// <summary>
        /// Ends every session of the user. Returns how many were removed.
        /// </summary>
        public int RemoveAllForUser(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return 0;

            lock (m_lock)
            {
                List<string> doomed = new List<string>();
                foreach (KeyValuePair<string, ServiceSession> kv in m_sessions)
                {
                    // User ids match exactly, case included, and expired sessions of the user are
                    // counted in the return value too.
                    if (string.Equals(kv.Value.UserId, userId, StringComparison.Ordinal))
                        doomed.Add(kv.Key);
                }

                for (int i = 0; i < doomed.Count; i++)
                    m_sessions.Remove(doomed[i]);

                return doomed.Count;
            }
        }

        public void Clear()
        {
            lock (m_lock)
            {
                m_sessions.Clear();
            }
        }

        public IReadOnlyList<ServiceSession> Snapshot()
        {
            DateTime now = UtcNow();
            lock (m_lock)
            {
                SweepLocked(now);
                var result = new List<ServiceSession>(m_sessions.Count);
                foreach (KeyValuePair<string, ServiceSession> kv in m_sessions)
                    result.Add(kv.Value.Clone());
                return result;
            }
        }

        private bool IsExpiredLocked(ServiceSession s, DateTime now)
        {
            // A zero or negative timeout skips its check. The comparisons use >=, so with a
            // 30-minute idle timeout a session last seen exactly 30 minutes ago has already
            // expired.
            if (IdleTimeout > TimeSpan.Zero)
            {
                if (now - s.LastSeenUtc >= IdleTimeout) return true;
            }

            if (AbsoluteTimeout > TimeSpan.Zero)
            {
                if (now - s.CreatedUtc >= AbsoluteTimeout) return true;
            }

            return false;
        }

        private void SweepLocked(DateTime now)
        {
            // Collected before removal: a Dictionary cannot be mutated while it is enumerated.
            List<string> expired = null;
            foreach (KeyValuePair<string, ServiceSession> kv in m_sessions)
            {
                if (IsExpiredLocked(kv.Value, now))
                {
                    if (expired == null) expired = new List<string>();
                    expired.Add(kv.Key);
                }
            }

            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++)
                m_sessions.Remove(expired[i]);
        }

        private static string NewSessionId()
        {
            // 32 random bytes give 44 Base64 characters with one '=' of padding. Swapping '+' and
            // '/' and dropping the padding leaves a 43-character id that can sit in a URL or
            // cookie unescaped.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        private sealed class FailureState
        {
            public int Count;
            public DateTime LastAttemptUtc;
            public DateTime LockedUntilUtc;
        }
    }
}
