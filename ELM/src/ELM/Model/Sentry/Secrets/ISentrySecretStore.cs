/*
 * Reads and writes the notification credentials; Write reports success as a bool.
 */
namespace ELM.Model.Sentry.Secrets
{
    public interface ISentrySecretStore
    {
        SentryNotificationSecrets Read();

        bool Write(SentryNotificationSecrets secrets);
    }
}
