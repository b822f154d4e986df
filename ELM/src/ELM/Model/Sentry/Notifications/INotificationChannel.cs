/*
 * Alert delivery channel contract: SendAsync reports success as a bool, and the enum names in-app,
 * email and SMS kinds.
 */
namespace ELM.Model.Sentry.Notifications
{
    public interface INotificationChannel
    {
        string Name { get; }
        SentryChannelKind Kind { get; }
        bool IsConfigured { get; }
        System.Threading.Tasks.Task<bool> SendAsync(SentryAlert alert, System.Threading.CancellationToken ct);
    }

    public enum SentryChannelKind { InApp, Email, Sms }
}
