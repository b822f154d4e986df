using System.Collections.Generic;

namespace ELM.Model.Output
{
    /// <summary>
    /// Works out which universes need a new output address, so importers and controllers only
    /// rewrite (and record for undo) the universes whose address really changes.
    /// </summary>
    public static class UniverseIpPlanner
    {
        /// <summary>
        /// Keeps the wanted addresses whose index lies in currentRawIps and differs from the
        /// current one. An empty address and defaultToken both mean the server's default, so
        /// they count as equal.
        /// </summary>
        public static IReadOnlyDictionary<int, string> Plan(IReadOnlyList<string> currentRawIps, IReadOnlyDictionary<int, string> wanted, string defaultToken)
        {
            var plan = new Dictionary<int, string>();
            foreach (KeyValuePair<int, string> entry in wanted)
            {
                if (entry.Key < 0 || entry.Key >= currentRawIps.Count)
                    continue;
                if (normalize(currentRawIps[entry.Key], defaultToken) != normalize(entry.Value, defaultToken))
                    plan[entry.Key] = entry.Value;
            }
            return plan;
        }

        private static string normalize(string ip, string defaultToken)
        {
            return string.IsNullOrEmpty(ip) || ip == defaultToken ? "" : ip;
        }
    }
}
