using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using ELM.Model.Diagnostics;
using ELM.Model.Sentry.Secrets;

namespace ELM.Model.Sentry.Notifications;

/// <summary>
/// Delivers alerts via Twilio SMS. Sends to every recipient supplied by the recipients
/// callback, one POST per number against the same Account SID + auth token. A non-2xx
/// response from any recipient makes the batch report failure; an exception aborts the
/// remaining sends.
/// </summary>
public sealed class TwilioChannel : INotificationChannel
{
    private const string ApiRoot = "https://api.twilio.com/2010-04-01/Accounts/";

    private readonly HttpClient m_http;
    private readonly ISentrySecretStore m_secrets;
    private readonly Func<IReadOnlyList<string>>? m_recipients;
    private readonly Func<string>? m_serviceUrl;

    public TwilioChannel(
        HttpClient http,
        ISentrySecretStore secrets,
        Func<IReadOnlyList<string>>? recipients = null,
        Func<string>? serviceUrl = null)
    {
        m_http = http ?? throw new ArgumentNullException(nameof(http));
        m_secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        m_recipients = recipients;
        // The notification settings may point the channel elsewhere, such as a stand-in.
        m_serviceUrl = serviceUrl;
    }

    public string Name => "Twilio (SMS)";
    public SentryChannelKind Kind => SentryChannelKind.Sms;

    /// <summary>
    /// True only when all three credentials are present and non-empty. A Twilio call with
    /// any missing piece would 401/400 immediately, so we let the UI grey-out "Send test".
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            SentryNotificationSecrets? s = m_secrets.Read();
            return s is not null
                && !string.IsNullOrEmpty(s.TwilioAccountSid)
                && !string.IsNullOrEmpty(s.TwilioAuthToken)
                && !string.IsNullOrEmpty(s.TwilioFromNumber);
        }
    }

    /// <summary>
    /// Posts a single SMS per configured recipient. Twilio returns 201 Created on success
    /// with the Message resource body; we treat any 2xx as success and ignore the resource.
    /// Non-2xx responses are logged with Twilio's error JSON for diagnosis. Returns true
    /// only if no recipient got a non-2xx response.
    /// </summary>
    public async Task<bool> SendAsync(SentryAlert alert, CancellationToken ct)
    {
        if (alert is null)
            return false;

        try
        {
            // Read per send, so updated credentials take effect without rebuilding the channel.
            SentryNotificationSecrets? secrets = m_secrets.Read();
            if (secrets is null
                || string.IsNullOrEmpty(secrets.TwilioAccountSid)
                || string.IsNullOrEmpty(secrets.TwilioAuthToken)
                || string.IsNullOrEmpty(secrets.TwilioFromNumber))
            {
                return false;
            }

            // Null callback or list means no recipients; blank numbers are dropped and the rest
            // trimmed. Duplicates are sent twice.
            string[] recipients = (m_recipients?.Invoke() ?? [])
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .ToArray();

            // No usable number means nothing is sent and false is returned.
            if (recipients.Length == 0)
                return false;

            // The SID is escaped because it becomes a path segment of the Messages URL.
            string url = ServiceUrl() + Uri.EscapeDataString(secrets.TwilioAccountSid) + "/Messages.json";
            // Basic auth is Base64 of "sid:token" in UTF-8, built once and reused for every
            // recipient.
            string basicAuth = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(secrets.TwilioAccountSid + ":" + secrets.TwilioAuthToken));

            // Compose Title + Message once for all recipients; GSM-7 vs UCS-2 encoding and
            // segmenting are handled by Twilio internally.
            string body = ComposeBody(alert);

            bool allSucceeded = true;
            foreach (string to in recipients)
            {
                // Form content is created per request because the request that owns it is disposed
                // after each send.
                var form = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("To", to),
                    new KeyValuePair<string, string>("From", secrets.TwilioFromNumber),
                    new KeyValuePair<string, string>("Body", body),
                });

                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = form;
                req.Headers.TryAddWithoutValidation("Authorization", "Basic " + basicAuth);

                using HttpResponseMessage resp = await m_http.SendAsync(req, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                    continue;

                string respBody = await ReadBodySafelyAsync(resp, ct).ConfigureAwait(false);
                Log.Error(
                    $"Twilio SMS returned {(int)resp.StatusCode} {resp.StatusCode}: "
                    + Truncate(respBody));
                // One rejected number marks the whole batch failed but the loop continues, so
                // later numbers are still tried.
                allSucceeded = false;
            }

            return allSucceeded;
        }
        catch (Exception ex)
        {
            Log.Error("Twilio SMS send failed", ex);
            return false;
        }
    }

    // Title — Message, or just the title when there is no message.
    private static string ComposeBody(SentryAlert alert)
    {
        // Uses the same fallback title as the email subject when the alert has none.
        string head = string.IsNullOrEmpty(alert.Title) ? "ELM Sentry alert" : alert.Title;
        string tail = alert.Message;
        if (string.IsNullOrEmpty(tail))
            return head;
        // An em dash separates title and message; a non-GSM character like this may change how the
        // SMS is encoded.
        return head + " — " + tail;
    }

    private static async Task<string> ReadBodySafelyAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Reading the error body must not throw, so a read failure logs an empty body.
        try { return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch { return ""; }
    }

    private string ServiceUrl()
    {
        string url = m_serviceUrl?.Invoke();
        return string.IsNullOrEmpty(url) ? ApiRoot : url;
    }

    private static string Truncate(string s)
        => s.Length > 500 ? s[..500] + "..." : s;
}
