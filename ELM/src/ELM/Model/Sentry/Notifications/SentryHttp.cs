using System;
using System.Net.Http;

namespace ELM.Model.Sentry.Notifications;

/// <summary>
/// Shared <see cref="HttpClient"/> for alert delivery channels, with a 10 second timeout.
/// </summary>
internal static class SentryHttp
{
    /// <summary>
    /// One shared instance avoids a new connection pool per channel; the 10 second timeout applies
    /// to every channel using it.
    /// </summary>
    public static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };
}
