using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using ELM.Model.Diagnostics;
using ELM.Model.Sentry.Secrets;

namespace ELM.Model.Sentry.Notifications;

/// <summary>
/// Delivers alerts over email via SendGrid's v3 API. Sends to every recipient supplied by
/// the recipients callback, as a separate Mail Send call per address so one bad recipient
/// can't block the rest. From address comes from <c>SendGridFromEmail</c>; the operator must
/// already have that sender address verified in SendGrid (single sender verification or
/// domain authentication).
/// </summary>
public sealed class SendGridChannel : INotificationChannel
{
    private const string Endpoint = "https://api.sendgrid.com/v3/mail/send";

    private readonly HttpClient m_http;
    private readonly ISentrySecretStore m_secrets;
    private readonly Func<IReadOnlyList<string>>? m_recipients;
    private readonly Func<string>? m_serviceUrl;

    public SendGridChannel(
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

    public string Name => "SendGrid (Email)";
    public SentryChannelKind Kind => SentryChannelKind.Email;

    /// <summary>
    /// True only with both an API key and a sender email — a placeholder key with no from
    /// address would 400, and a from without a key can't authenticate.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            SentryNotificationSecrets? s = m_secrets.Read();
            return s is not null
                && !string.IsNullOrEmpty(s.SendGridApiKey)
                && !string.IsNullOrEmpty(s.SendGridFromEmail);
        }
    }

    /// <summary>
    /// Posts one Mail Send call per configured recipient. SendGrid returns 202 Accepted
    /// on success with an empty body. We treat any 2xx as success; non-2xx populated with
    /// SendGrid's error JSON is logged with the truncated response body for diagnosis.
    /// </summary>
    public async Task<bool> SendAsync(SentryAlert alert, CancellationToken ct)
    {
        if (alert is null)
            return false;

        try
        {
            // Secrets are read on every send rather than at construction, so credential changes
            // apply on the next alert.
            SentryNotificationSecrets? secrets = m_secrets.Read();
            if (secrets is null
                || string.IsNullOrEmpty(secrets.SendGridApiKey)
                || string.IsNullOrEmpty(secrets.SendGridFromEmail))
            {
                return false;
            }

            string[] recipients = (m_recipients?.Invoke() ?? [])
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .ToArray();

            // With no usable recipient nothing is posted and the call reports failure rather than
            // a vacuous success.
            if (recipients.Length == 0)
                return false;

            // An empty title falls back to a fixed subject so the message never goes out with a
            // blank one.
            string subject = string.IsNullOrEmpty(alert.Title) ? "ELM Sentry alert" : alert.Title;
            int okCount = 0;
            foreach (string to in recipients)
            {
                object payload = new
                {
                    personalizations = new[]
                    {
                        new
                        {
                            to = new[] { new { email = to } }
                        }
                    },
                    from = new { email = secrets.SendGridFromEmail },
                    subject,
                    content = new[]
                    {
                        new
                        {
                            type = "text/plain",
                            value = alert.Message
                        }
                    }
                };

                // A fresh request per recipient is required because an HttpRequestMessage cannot
                // be sent twice.
                using var req = new HttpRequestMessage(HttpMethod.Post, ServiceUrl());
                req.Content = JsonContent.Create(payload);
                // TryAddWithoutValidation keeps the header from being parsed, so an unusual key
                // value does not throw here.
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + secrets.SendGridApiKey);

                // The per-recipient catch keeps one failed send, including a timeout from the
                // shared client, from stopping the remaining recipients.
                try
                {
                    using HttpResponseMessage resp = await m_http.SendAsync(req, ct).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        okCount++;
                        continue;
                    }

                    string body = await ReadBodySafelyAsync(resp, ct).ConfigureAwait(false);
                    Log.Error(
                        $"SendGrid email to {to} returned {(int)resp.StatusCode} {resp.StatusCode}: "
                        + Truncate(body));
                }
                catch (Exception ex)
                {
                    Log.Error($"SendGrid email send to {to} failed", ex);
                }
            }

            // Succeeds if at least one recipient was accepted: three recipients with one 202 and
            // two 400s still returns true.
            return okCount > 0;
        }
        catch (Exception ex)
        {
            // Covers failures outside the loop, such as the secret store or the recipients
            // callback throwing.
            Log.Error("SendGrid email send failed", ex);
            return false;
        }
    }

    private static async Task<string> ReadBodySafelyAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // A body that cannot be read must not hide the status code, so the log line still goes out
        // with an empty body.
        try { return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false); }
        catch { return ""; }
    }

    private string ServiceUrl()
    {
        string url = m_serviceUrl?.Invoke();
        return string.IsNullOrEmpty(url) ? Endpoint : url;
    }

    private static string Truncate(string s)
        => s.Length > 500 ? s[..500] + "..." : s;
}
