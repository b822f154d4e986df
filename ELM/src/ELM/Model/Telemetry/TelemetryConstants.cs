using System;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ELM.Model.Telemetry
{
    public static class TelemetryConstants
    {
        public const int SchemaVersion = 1;

        /// <summary>
        /// The analytics service, from the settings (a run can point it at this machine).
        /// </summary>
        public static string BaseUrl => ELM.Properties.Settings.Default.telemetryBaseUrl;
        public const string EventsPath = "/telemetry/api/v1/analytics/events";
        public const string ConfigPath = "/telemetry/api/v1/analytics/config";

        public static Uri EventsEndpoint => new(BaseUrl + EventsPath);
        public static Uri ConfigEndpoint => new(BaseUrl + ConfigPath);

        public const string ContentType = "application/json";
        public const string ContentEncodingGzip = "gzip";

        /// <summary>
        /// The running build's version, as releases are named.
        /// </summary>
        public static string ProductVersion =>
            typeof(TelemetryConstants).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(TelemetryConstants).Assembly.GetName().Version?.ToString() ?? "0.0.0";

        public static readonly string DefaultApiKey = TelemetrySecrets.ApiKey;

        public const string ChannelProduction = "production";
        public const string ChannelPreview = "preview";
        public const string ChannelDevelopment = "development";

        public const string HeaderApiKey = "X-ELM-Api-Key";
        public const string HeaderTimestamp = "X-ELM-Timestamp";
        public const string HeaderInstance = "X-ELM-Instance";
        public const string HeaderSignature = "X-ELM-Signature";

        public const string DefaultKeyId = "dev";
        public static readonly string DevPlaceholderSecret = TelemetrySecrets.HmacKey;

        public static string Dsn => TelemetrySecrets.Dsn;

        public const int GzipThresholdBytes = 512;

        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 32
        };

        public static string BuildStringToSign(string bodyHashHex, long timestampUnixMs, string instanceId)
        {
            return (bodyHashHex ?? string.Empty)
                + "\n"
                + timestampUnixMs.ToString(CultureInfo.InvariantCulture)
                + "\n"
                + (instanceId ?? string.Empty);
        }

        public static string Sha256Hex(ReadOnlySpan<byte> data)
        {
            Span<byte> h = stackalloc byte[32];
            SHA256.HashData(data, h);
            return Convert.ToHexStringLower(h);
        }

        public static string ResolveChannel()
        {
#if ELM_PREVIEW
            return ChannelPreview;
#else
            return ChannelProduction;
#endif
        }
    }

    internal static class TelemetrySecrets
    {
        public static readonly string ApiKey = "YOUR_API_KEY";
        public static readonly string HmacKey = "YOUR_HMAC_KEY";
        /// <summary>
        /// The crash-report service, from the settings; empty leaves crash reporting off.
        /// </summary>
        public static string Dsn => ELM.Properties.Settings.Default.crashReportingDsn;
    }
}
