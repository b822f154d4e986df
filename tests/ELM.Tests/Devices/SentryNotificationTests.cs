using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.Sentry;
using ELM.Model.Sentry.Notifications;
using ELM.Model.Sentry.Secrets;
using NotificationServices;
using Xunit;

namespace ELM.Tests.Devices
{
    public class SentryNotificationTests
    {
        /// <summary>
        /// Keeps secrets in memory; Write always succeeds and Read returns what was last written.
        /// </summary>
        private sealed class MemorySecrets : ISentrySecretStore
        {
            public SentryNotificationSecrets Value;
            public SentryNotificationSecrets Read() => Value;
            public bool Write(SentryNotificationSecrets secrets) { Value = secrets; return true; }
        }

        /// <summary>
        /// Made-up credentials; the tests check the API key in the e-mail header and the account id
        /// in the SMS path.
        /// </summary>
        private static readonly SentryNotificationSecrets s_secrets = new SentryNotificationSecrets
        {
            SendGridApiKey = "key", SendGridFromEmail = "rig@example.org",
            TwilioAccountSid = "AC1", TwilioAuthToken = "token", TwilioFromNumber = "+15550000",
        };

        /// <summary>
        /// A warning alert; its title is what the e-mail test looks for in the request body.
        /// </summary>
        private static SentryAlert Alert() => new SentryAlert("r1", "Hot", SentrySeverity.Warning, "Hot fixture", "Temperature above 60",
            "7ff0:00000001", "gw", "Temp", 61, System.DateTime.UtcNow, false);

        [Fact]
        public async Task EmailGoesToEveryRecipientAndOneAcceptanceIsSuccess()
        {
            using var service = new NotificationServiceStandIn();
            // One of the two recipients is refused; the list is split on a semicolon and space.
            service.RejectedRecipients.Add("bad@example.org");
            var config = new SentryNotificationConfig { EmailRecipients = "ops@example.org; bad@example.org", EmailServiceUrl = service.BaseUrl + "v3/mail/send" };
            using var http = new HttpClient();
            var channel = new SendGridChannel(http, new MemorySecrets { Value = s_secrets },
                () => SentryNotificationConfig.SplitRecipients(config.EmailRecipients), () => config.EmailServiceUrl);

            // True with one of two accepted, and still one request per recipient.
            Assert.True(await channel.SendAsync(Alert(), CancellationToken.None));
            Assert.Equal(2, service.Requests.Count);
            // Every request carries the API key as a bearer token.
            Assert.All(service.Requests, r => Assert.Equal("Bearer key", r.Authorization));
            Assert.Contains(service.Requests, r => r.Body.Contains("ops@example.org") && r.Body.Contains("Hot fixture"));
        }

        [Fact]
        public async Task SmsBatchFailsWhenOneNumberIsRefusedButTriesThemAll()
        {
            using var service = new NotificationServiceStandIn();
            // The first number is refused; the channel still sends to the second but reports
            // false.
            service.RejectedRecipients.Add("+15551111");
            var config = new SentryNotificationConfig { SmsRecipients = "+15551111,+15552222", SmsServiceUrl = service.BaseUrl + "Accounts/" };
            using var http = new HttpClient();
            var channel = new TwilioChannel(http, new MemorySecrets { Value = s_secrets },
                () => SentryNotificationConfig.SplitRecipients(config.SmsRecipients), () => config.SmsServiceUrl);

            Assert.False(await channel.SendAsync(Alert(), CancellationToken.None));
            Assert.Equal(2, service.Requests.Count);
            // The Twilio path is the service URL plus the account id and Messages.json.
            Assert.All(service.Requests, r => Assert.Equal("/Accounts/AC1/Messages.json", r.Path));
        }

        [Fact]
        public async Task ASwitchedOffChannelSendsNothingWhileTheOtherStillDoes()
        {
            using var service = new NotificationServiceStandIn();
            var store = new RuleStore();
            store.NotificationConfig = new SentryNotificationConfig
            {
                EmailEnabled = false, EmailRecipients = "ops@example.org", EmailServiceUrl = service.BaseUrl + "v3/mail/send",
                SmsEnabled = true, SmsRecipients = "+15552222", SmsServiceUrl = service.BaseUrl + "Accounts/",
            };
            using var http = new HttpClient();
            var secrets = new MemorySecrets { Value = s_secrets };
            // The channels read the store's settings as the Console hands them over.
            using var engine = new SentryRuleEngine(new ELM.Model.Devices.DeviceRegistry(), store, new INotificationChannel[]
            {
                new SendGridChannel(http, secrets, () => SentryNotificationConfig.SplitRecipients(store.NotificationConfig.EmailRecipients), () => store.NotificationConfig.EmailServiceUrl),
                new TwilioChannel(http, secrets, () => SentryNotificationConfig.SplitRecipients(store.NotificationConfig.SmsRecipients), () => store.NotificationConfig.SmsServiceUrl),
            }, null);

            // The engine reads the settings through the store's current NotificationConfig, so the
            // switched-off e-mail channel should post nothing.
            engine.SendTestAlert(SentrySeverity.Info);

            // Sends run off the caller; the SMS arriving shows the e-mail had its chance too.
            for (int i = 0; i < 100 && service.Requests.Count == 0; i++) await Task.Delay(50);
            await Task.Delay(300);
            // Only the SMS request arrived.
            Assert.Equal("/Accounts/AC1/Messages.json", Assert.Single(service.Requests).Path);
        }

        [Fact]
        public void SavingTheSettingsKeepsTheServiceAddresses()
        {
            var store = new RuleStore();
            store.NotificationConfig = new SentryNotificationConfig { EmailServiceUrl = "http://127.0.0.1:1/v3/mail/send", SmsServiceUrl = "http://127.0.0.1:1/Accounts/" };
            var vm = new ELM.ViewModel.Sentry.SentryViewModel(store, null, new MemorySecrets { Value = s_secrets });

            vm.EmailRecipients = "ops@example.org";
            // The assertion shows that saving keeps both service addresses set on the store before
            // the view model was made.
            vm.SaveSettings("", "");

            Assert.Equal(("ops@example.org", "http://127.0.0.1:1/v3/mail/send", "http://127.0.0.1:1/Accounts/"),
                (store.NotificationConfig.EmailRecipients, store.NotificationConfig.EmailServiceUrl, store.NotificationConfig.SmsServiceUrl));
        }

        [Fact]
        public void RulesAndNotificationSettingsSurviveSaveAndLoad()
        {
            var saved = new RuleStore();
            // A group-scoped temperature rule with SMS on, naming the group saved next.
            saved.AddOrUpdateRule(new SentryRule { Name = "Hot", Threshold = 60, Comparison = ThresholdComparison.Above, SensorClass = SentrySensorClass.Temperature, ScopeKind = SentryScopeKind.Group, GroupId = "g1", NotifySms = true });
            var group = new SentryDeviceGroup { Id = "g1", Name = "Truss" };
            group.MemberUids.Add("7ff0:00000001");
            saved.AddOrUpdateGroup(group);
            saved.NotificationConfig = new SentryNotificationConfig { SmsEnabled = true, SmsRecipients = "+15552222", SmsServiceUrl = "http://127.0.0.1:1/" };

            var doc = new System.Xml.XmlDocument();
            var model = doc.CreateElement("model");
            doc.AppendChild(model);
            SentryRuleSetSerializer.Write(model, saved);
            var loaded = new RuleStore();
            // Reads into a fresh store.
            SentryRuleSetSerializer.ReadDeferred(model, loaded);

            SentryRule rule = Assert.Single(loaded.Rules);
            Assert.Equal(("Hot", 60.0, SentrySensorClass.Temperature, SentryScopeKind.Group, "g1", true),
                (rule.Name, rule.Threshold, rule.SensorClass, rule.ScopeKind, rule.GroupId, rule.NotifySms));
            // The group's single member comes back through Members.
            Assert.Equal(new[] { "7ff0:00000001" }, Assert.Single(loaded.Groups).Members.ToArray());
            Assert.Equal("+15552222", loaded.NotificationConfig.SmsRecipients);
            Assert.Equal("http://127.0.0.1:1/", loaded.NotificationConfig.SmsServiceUrl);
            // Loading leaves the store unmodified.
            Assert.False(loaded.IsDirty);
        }
    }
}
