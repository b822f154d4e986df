using System;
using System.Collections.Generic;

namespace ELM.Model.Sentry
{
    // Per-channel delivery settings. A channel's recipient list is a
    // comma/semicolon separated string of addresses; SplitRecipients parses that on demand.
    public sealed class SentryNotificationConfig
    {
        public bool EmailEnabled { get; set; }

        public string EmailRecipients { get; set; } = "";

        public bool SmsEnabled { get; set; }

        public string SmsRecipients { get; set; } = "";

        /// <summary>
        /// Where the e-mail service is reached; empty means the service's own address.
        /// </summary>
        public string EmailServiceUrl { get; set; } = "";

        /// <summary>
        /// Root of the SMS service's account URLs; empty means the service's own address.
        /// </summary>
        public string SmsServiceUrl { get; set; } = "";

        /// <summary>
        /// True only when both channels are off and both recipient strings are null or empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return !EmailEnabled && !SmsEnabled && string.IsNullOrEmpty(EmailRecipients) && string.IsNullOrEmpty(SmsRecipients); }
        }

        public static IReadOnlyList<string> SplitRecipients(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
                return Array.Empty<string>();

            // A mix of separators is accepted. Example: "a@x; b@y,,c@z" gives three entries.
            string[] parts = csv.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new List<string>(parts.Length);
            for (var i = 0; i < parts.Length; ++i)
            {
                string trimmed = parts[i].Trim();
                // Entries made only of whitespace are dropped once trimmed.
                if (trimmed.Length > 0)
                    result.Add(trimmed);
            }

            return result;
        }

        /// <summary>
        /// Every member is a bool or a string, so this field copy leaves the clone fully
        /// independent.
        /// </summary>
        public SentryNotificationConfig Clone()
        {
            return new SentryNotificationConfig
            {
                EmailEnabled = EmailEnabled,
                EmailRecipients = EmailRecipients,
                SmsEnabled = SmsEnabled,
                SmsRecipients = SmsRecipients,
                EmailServiceUrl = EmailServiceUrl,
                SmsServiceUrl = SmsServiceUrl,
            };
        }
    }
}
