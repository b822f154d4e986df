/*
 * Stores the rule store in the show file as one element whose text is compressed XML, with
 * encoding, version and rule count as attributes. ReadDeferred only hands that text and its
 * attributes to the store, and Deserialize later decompresses it and merges rules, groups and
 * notification settings into the store. Write rebuilds the blob when the store is dirty or holds
 * no deferred blob, and otherwise writes the loaded blob back. buildInnerXml and the read helpers
 * must agree on element and attribute names.
 */
using System;
using System.Xml;
using ELM.Model.Devices;

namespace ELM.Model.Sentry
{
    /// <summary>
    /// Saves the Sentry rules, device groups and notification settings into the show file as one
    /// compressed element, read back lazily like the device registry and the RDM poll settings.
    /// </summary>
    public static class SentryRuleSetSerializer
    {
        /// <summary>
        /// Written with freshly built blobs; a reused deferred blob keeps the version it was loaded
        /// with.
        /// </summary>
        public const int FormatVersion = 1;
        public const string ElementName = "sentryRules";
        /// <summary>
        /// Written as an attribute; Deserialize receives only the text and does not check it.
        /// </summary>
        public const string EncodingName = "gzip+base64";

        public static string Serialize(RuleStore store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            // Returns the compressed inner XML alone; the rule count from buildInnerXml is
            // discarded.
            return RdmPollConfigSerializer.Compress(buildInnerXml(store, out _));
        }

        public static void Deserialize(string compressed, RuleStore store)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            XmlDocument doc = new XmlDocument();
            // Decompression and parsing finish before any rule is added, so input that fails here
            // throws without changing the store.
            doc.LoadXml(RdmPollConfigSerializer.Decompress(compressed));
            XmlNode root = XmlHelpers.getOptionalChild(doc, ElementName);
            // Without a sentryRules root, the store is left as it is.
            if (root == null) return;
            foreach (XmlNode n in root.ChildNodes)
            {
                // Rules and groups are merged through AddOrUpdate, so the store is not cleared
                // first; child elements with other names are ignored.
                if (n.Name == "rule") store.AddOrUpdateRule(readRule(n));
                else if (n.Name == "group") store.AddOrUpdateGroup(readGroup(n));
                else if (n.Name == "notifications")
                {
                    // A notifications element replaces the whole config; missing attributes fall
                    // back to off and empty.
                    store.NotificationConfig = new SentryNotificationConfig
                    {
                        EmailEnabled = XmlHelpers.getOptionalAttributeAsBool(n, "emailEnabled", false),
                        EmailRecipients = XmlHelpers.getOptionalAttributeAsString(n, "emailRecipients", ""),
                        SmsEnabled = XmlHelpers.getOptionalAttributeAsBool(n, "smsEnabled", false),
                        SmsRecipients = XmlHelpers.getOptionalAttributeAsString(n, "smsRecipients", ""),
                        EmailServiceUrl = XmlHelpers.getOptionalAttributeAsString(n, "emailServiceUrl", ""),
                        SmsServiceUrl = XmlHelpers.getOptionalAttributeAsString(n, "smsServiceUrl", ""),
                    };
                }
            }
        }

        public static void Write(XmlNode modelNode, RuleStore store)
        {
            if (modelNode == null) throw new ArgumentNullException(nameof(modelNode));
            if (store == null) throw new ArgumentNullException(nameof(store));

            // The earlier element is removed before the new one is added, so saving the same model
            // node twice does not add a second element.
            XmlNode existing = XmlHelpers.getOptionalChild(modelNode, ElementName);
            if (existing != null)
                modelNode.RemoveChild(existing);

            string blob;
            int version, count;
            // A store loaded but never opened writes its loaded bytes back unchanged.
            if (!store.IsDirty && store.TryGetDeferredBlob(out string cachedBlob, out int cachedVersion, out int cachedCount))
            {
                blob = cachedBlob;
                version = cachedVersion;
                count = cachedCount;
            }
            else
            {
                // count is set by buildInnerXml to the number of rules in its snapshot.
                blob = RdmPollConfigSerializer.Compress(buildInnerXml(store, out count));
                version = FormatVersion;
            }

            // The attributes let ReadDeferred record version and count without decompressing the
            // text.
            XmlNode n = XmlHelpers.createChild(modelNode, ElementName);
            XmlHelpers.setAttribute(n, "encoding", EncodingName);
            XmlHelpers.setAttribute(n, "version", version);
            XmlHelpers.setAttribute(n, "count", count);
            n.InnerText = blob;
        }

        /// <summary>
        /// Keeps the element undecoded until the rules are first needed.
        /// </summary>
        public static void ReadDeferred(XmlNode modelNode, RuleStore store)
        {
            // Null arguments return quietly here, unlike Write, which throws.
            if (modelNode == null || store == null) return;
            XmlNode n = XmlHelpers.getOptionalChild(modelNode, ElementName);
            if (n == null)
            {
                // A show without the element empties the store, so rules from the previous show do
                // not carry over.
                store.ResetToEmpty();
                return;
            }
            // Missing attributes default to the current format version and a count of 0.
            store.SetDeferredBlob(n.InnerText,
                XmlHelpers.getOptionalAttributeAsInt(n, "version", FormatVersion),
                XmlHelpers.getOptionalAttributeAsInt(n, "count", 0));
        }

        private static string buildInnerXml(RuleStore store, out int count)
        {
            // Rules, groups and config come from one snapshot call, and the count written is that
            // snapshot's rule count.
            store.SnapshotForSerialization(out var rules, out var groups, out var config);
            count = rules.Count;
            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.CreateElement(ElementName);
            doc.AppendChild(root);
            foreach (SentryRule r in rules)
            {
                XmlNode n = XmlHelpers.createChild(root, "rule");
                XmlHelpers.setAttribute(n, "id", r.Id);
                XmlHelpers.setAttribute(n, "name", r.Name);
                XmlHelpers.setAttribute(n, "enabled", r.Enabled);
                // Enums are written by member name and read back by readEnum, so renaming a member
                // makes older files fall back to the default.
                XmlHelpers.setAttribute(n, "kind", r.Kind.ToString());
                XmlHelpers.setAttribute(n, "subject", r.Subject.ToString());
                XmlHelpers.setAttribute(n, "sensorClass", r.SensorClass.ToString());
                XmlHelpers.setAttribute(n, "comparison", r.Comparison.ToString());
                XmlHelpers.setAttribute(n, "threshold", r.Threshold);
                XmlHelpers.setAttribute(n, "thresholdUnits", r.ThresholdUnits.ToString());
                XmlHelpers.setAttribute(n, "offlineDetection", r.OfflineDetection.ToString());
                XmlHelpers.setAttribute(n, "stalenessTimeoutSeconds", r.StalenessTimeoutSeconds);
                XmlHelpers.setAttribute(n, "scopeKind", r.ScopeKind.ToString());
                XmlHelpers.setAttribute(n, "gatewayKey", r.GatewayKey);
                XmlHelpers.setAttribute(n, "universe", r.Universe);
                XmlHelpers.setAttribute(n, "targetUid", r.TargetUid);
                XmlHelpers.setAttribute(n, "groupId", r.GroupId);
                XmlHelpers.setAttribute(n, "debounceSeconds", r.DebounceSeconds);
                XmlHelpers.setAttribute(n, "cooldownSeconds", r.CooldownSeconds);
                XmlHelpers.setAttribute(n, "severity", r.Severity.ToString());
                XmlHelpers.setAttribute(n, "notifyEmail", r.NotifyEmail);
                XmlHelpers.setAttribute(n, "notifySms", r.NotifySms);
                XmlHelpers.setAttribute(n, "notifyOnRecovery", r.NotifyOnRecovery);
            }
            foreach (SentryDeviceGroup g in groups)
            {
                XmlNode n = XmlHelpers.createChild(root, "group");
                XmlHelpers.setAttribute(n, "id", g.Id);
                XmlHelpers.setAttribute(n, "name", g.Name);
                // Members are joined with commas and readGroup splits on commas, dropping empty
                // entries, so a UID must not contain a comma to survive the round trip.
                XmlHelpers.setAttribute(n, "members", string.Join(",", g.Members));
            }
            XmlNode c = XmlHelpers.createChild(root, "notifications");
            XmlHelpers.setAttribute(c, "emailEnabled", config.EmailEnabled);
            XmlHelpers.setAttribute(c, "emailRecipients", config.EmailRecipients);
            XmlHelpers.setAttribute(c, "smsEnabled", config.SmsEnabled);
            XmlHelpers.setAttribute(c, "smsRecipients", config.SmsRecipients);
            XmlHelpers.setAttribute(c, "emailServiceUrl", config.EmailServiceUrl);
            XmlHelpers.setAttribute(c, "smsServiceUrl", config.SmsServiceUrl);
            // Only the root element's OuterXml is returned, with no XML declaration.
            return root.OuterXml;
        }

        private static SentryRule readRule(XmlNode n)
        {
            // Each missing attribute takes its own default: enabled, threshold 0, Above, Displayed
            // units, MissingOrStale with a 30 s timeout, all devices, universe -1, no debounce, 60
            // s cooldown, Warning, and no e-mail, SMS or recovery notices.
            return new SentryRule
            {
                Id = XmlHelpers.getOptionalAttributeAsString(n, "id", Guid.NewGuid().ToString()),
                Name = XmlHelpers.getOptionalAttributeAsString(n, "name", ""),
                Enabled = XmlHelpers.getOptionalAttributeAsBool(n, "enabled", true),
                Kind = readEnum(n, "kind", SentryRuleKind.SensorThreshold),
                Subject = readEnum(n, "subject", SentrySubject.Fixture),
                SensorClass = readEnum(n, "sensorClass", SentrySensorClass.Any),
                Comparison = readEnum(n, "comparison", ThresholdComparison.Above),
                Threshold = XmlHelpers.getOptionalAttributeAsDouble(n, "threshold", 0),
                ThresholdUnits = readEnum(n, "thresholdUnits", SentryThresholdUnits.Displayed),
                OfflineDetection = readEnum(n, "offlineDetection", SentryOfflineDetection.MissingOrStale),
                StalenessTimeoutSeconds = XmlHelpers.getOptionalAttributeAsInt(n, "stalenessTimeoutSeconds", 30),
                ScopeKind = readEnum(n, "scopeKind", SentryScopeKind.AllDevices),
                GatewayKey = XmlHelpers.getOptionalAttributeAsString(n, "gatewayKey", ""),
                Universe = XmlHelpers.getOptionalAttributeAsInt(n, "universe", -1),
                TargetUid = XmlHelpers.getOptionalAttributeAsString(n, "targetUid", ""),
                GroupId = XmlHelpers.getOptionalAttributeAsString(n, "groupId", ""),
                DebounceSeconds = XmlHelpers.getOptionalAttributeAsInt(n, "debounceSeconds", 0),
                CooldownSeconds = XmlHelpers.getOptionalAttributeAsInt(n, "cooldownSeconds", 60),
                Severity = readEnum(n, "severity", SentrySeverity.Warning),
                NotifyEmail = XmlHelpers.getOptionalAttributeAsBool(n, "notifyEmail", false),
                NotifySms = XmlHelpers.getOptionalAttributeAsBool(n, "notifySms", false),
                NotifyOnRecovery = XmlHelpers.getOptionalAttributeAsBool(n, "notifyOnRecovery", false),
            };
        }

        private static SentryDeviceGroup readGroup(XmlNode n)
        {
            var g = new SentryDeviceGroup
            {
                Id = XmlHelpers.getOptionalAttributeAsString(n, "id", Guid.NewGuid().ToString("N")),
                Name = XmlHelpers.getOptionalAttributeAsString(n, "name", ""),
            };
            // An empty or missing members attribute yields no members.
            foreach (string uid in XmlHelpers.getOptionalAttributeAsString(n, "members", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                g.MemberUids.Add(uid);
            return g;
        }

        private static T readEnum<T>(XmlNode n, string name, T fallback) where T : struct
        {
            // The string overload of Enum.TryParse is case-sensitive; a numeric string also
            // parses, even to a value the enum does not define, while an unknown name gives the
            // fallback.
            return Enum.TryParse(XmlHelpers.getOptionalAttributeAsString(n, name, ""), out T v) ? v : fallback;
        }
    }
}
