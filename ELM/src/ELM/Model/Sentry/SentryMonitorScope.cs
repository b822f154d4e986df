using System;
using System.Collections.Generic;

namespace ELM.Model.Sentry
{
    /// <summary>
    /// The set of device UIDs the sentry monitors outside the operator's current selection:
    /// the target device of every enabled device rule and the concrete members of every group
    /// that enabled group rules reference.
    ///
    /// Without this, a group rule can only ever see sensors INSIDE the selected device, and
    /// would stay green while a member on a different device is out of range.
    /// </summary>
    public static class SentryMonitorScope
    {
        public static HashSet<string> PinnedUids(IReadOnlyList<SentryRule> rules, IReadOnlyList<SentryDeviceGroup> groups)
        {
            // Case-insensitive, so two UIDs that differ only in case pin once.
            var pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (rules == null)
                return pinned;

            // The group lookup is built lazily, only when the first enabled group rule appears,
            // and then reused for the rest of the rules.
            Dictionary<string, SentryDeviceGroup> byId = null;
            for (var i = 0; i < rules.Count; ++i)
            {
                SentryRule rule = rules[i];
                if (rule == null || !rule.Enabled)
                    continue;

                if (rule.ScopeKind == SentryScopeKind.Device)
                {
                    if (!string.IsNullOrEmpty(rule.TargetUid))
                        pinned.Add(rule.TargetUid);
                    continue;
                }

                if (rule.ScopeKind != SentryScopeKind.Group)
                    continue;

                if (byId == null)
                {
                    byId = new Dictionary<string, SentryDeviceGroup>(StringComparer.Ordinal);
                    if (groups != null)
                    {
                        for (var j = 0; j < groups.Count; ++j)
                        {
                            if (groups[j]?.Id != null)
                                byId[groups[j].Id] = groups[j];
                        }
                    }
                }

                // An unknown or null GroupId pins nothing and is not an error.
                if (rule.GroupId != null && byId.TryGetValue(rule.GroupId, out SentryDeviceGroup group) && group.Members != null)
                {
                    // Reads the Members snapshot, never MemberUids, so this can run on the poll
                    // task while the UI edits groups.
                    foreach (string uid in group.Members)
                    {
                        if (!string.IsNullOrEmpty(uid))
                            pinned.Add(uid);
                    }
                }
            }

            return pinned;
        }
    }
}
