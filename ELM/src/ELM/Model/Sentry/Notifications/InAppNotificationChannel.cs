/*
 * Forwards sentry alerts to the application's event handler, choosing its error, warning or info
 * call by the alert's severity.
 */
using System.Threading;
using System.Threading.Tasks;
using ELM.Model.EventHandling;

namespace ELM.Model.Sentry.Notifications;

/// <summary>
/// Shows alerts in the program itself through its event handler; always configured.
/// </summary>
public sealed class InAppNotificationChannel : INotificationChannel
{
    private readonly ApplicationEventHandler m_handler;

    public InAppNotificationChannel(ApplicationEventHandler handler)
    {
        m_handler = handler;
    }

    public string Name => "In-app";
    public SentryChannelKind Kind => SentryChannelKind.InApp;
    public bool IsConfigured => true;

    public Task<bool> SendAsync(SentryAlert alert, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A null alert or missing handler yields false instead of throwing; cancellation is
        // checked once, before anything is shown.
        if (alert == null || m_handler == null)
            return Task.FromResult(false);
        // Recovery alerts always go out as info whatever their severity, as do severities other
        // than Error and Warning.
        if (alert.Severity == SentrySeverity.Error && !alert.IsRecovery)
            m_handler.onError(alert.Title, alert.Message);
        else if (alert.Severity == SentrySeverity.Warning && !alert.IsRecovery)
            m_handler.onWarning(alert.Title, alert.Message);
        else
            m_handler.onInfo(alert.Title, alert.Message);
        return Task.FromResult(true);
    }
}
