using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ELM.Model.Telemetry
{
    public static class TelemetryConstants
    {
        public const int SchemaVersion = 1;

        public const string BaseUrl = "https://elm.dormerel.com";
        public const string EventsPath = "/telemetry/api/v1/analytics/events";
        public const string ConfigPath = "/telemetry/api/v1/analytics/config";

        public static readonly Uri EventsEndpoint = new(BaseUrl + EventsPath);
        public static readonly Uri ConfigEndpoint = new(BaseUrl + ConfigPath);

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

        public static readonly string Dsn = TelemetrySecrets.Dsn;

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
        public static readonly string Dsn = "YOUR_CRASH_REPORTING_DSN";
    }
}
