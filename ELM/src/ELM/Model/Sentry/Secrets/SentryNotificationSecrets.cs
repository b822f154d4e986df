namespace ELM.Model.Sentry.Secrets
{
    /// <summary>
    /// The credentials the e-mail and SMS channels send with; kept apart from the rules so they
    /// are stored encrypted and never written into a show file.
    /// </summary>
    public sealed class SentryNotificationSecrets
    {
        public string SendGridApiKey { get; set; } = "";
        public string SendGridFromEmail { get; set; } = "";
        public string TwilioAccountSid { get; set; } = "";
        public string TwilioAuthToken { get; set; } = "";
        public string TwilioFromNumber { get; set; } = "";
    }
}
