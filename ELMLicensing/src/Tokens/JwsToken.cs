using System;
using System.Text;
using System.Text.Json;

namespace ELM.Licensing.Tokens;

/// <summary>
/// JWS protected header (RFC 7515).
/// </summary>
public sealed class JwsHeader
{
    [System.Text.Json.Serialization.JsonPropertyName("alg")]
    public string? Algorithm { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("typ")]
    public string? Type { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("kid")]
    public string? KeyId { get; set; }
}

/// <summary>
/// A parsed, compact-serialised JWS (header.payload.signature) - parsing
/// only, no verification. Keeps the exact signing-input bytes for
/// signature verification.
/// </summary>
public sealed class JwsToken
{
    private JwsToken(JwsHeader header, LicenseClaims claims, byte[] signingInput, byte[] signature)
    {
        Header = header;
        Claims = claims;
        SigningInput = signingInput;
        Signature = signature;
    }

    public JwsHeader       Header       { get; }
    public LicenseClaims   Claims       { get; }
    /// <summary>The exact ASCII bytes that were signed: "&lt;b64url(header)&gt;.&lt;b64url(payload)&gt;".</summary>
    public byte[] SigningInput   { get; }
    public byte[] Signature      { get; }

    /// <summary>
    /// Returns false (rather than throwing) on anything that is not a
    /// well-formed compact JWS with valid Base64Url segments and parseable
    /// header/claims JSON.
    /// </summary>
    public static bool TryParse(string? raw, out JwsToken? token)
    {
        token = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Exactly three non-empty parts are required, so an unsigned token with an empty signature
        // part is rejected.
        var segments = raw.Split('.');
        if (segments.Length != 3) return false;
        if (segments[0].Length == 0 || segments[1].Length == 0 || segments[2].Length == 0) return false;

        try
        {
            var opts = s_json;

            // Option property-name matching ignores case here, so "ALG" and "alg" both bind.
            var header = JsonSerializer.Deserialize<JwsHeader>(Base64UrlDecode(segments[0]), opts);
            var claims = JsonSerializer.Deserialize<LicenseClaims>(Base64UrlDecode(segments[1]), opts);
            if (header == null || claims == null) return false;

            // The signing input is rebuilt from the original encoded text rather than re-encoded,
            // because the signature covers those exact characters.
            var signingInput = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]);
            var signature    = Base64UrlDecode(segments[2]);

            token = new JwsToken(header, claims, signingInput, signature);
            return true;
        }
        catch
        {
            // Bad Base64Url or invalid JSON: not a token.
            return false;
        }
    }

    /// <summary>
    /// Decodes RFC 7515 base64url, padded or unpadded.
    /// </summary>
    public static byte[] Base64UrlDecode(string value)
    {
        // Maps the URL-safe alphabet back to standard base64.
        string padded = value.Replace('-', '+').Replace('_', '/');
        // Padding follows the length mod 4: remainder 2 adds "==", remainder 3 adds "=", remainder
        // 0 is already whole. Remainder 1 cannot come from any byte sequence.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
            case 1: throw new FormatException("Invalid base64url length.");
        }
        return Convert.FromBase64String(padded);
    }

    private static readonly JsonSerializerOptions s_json = new() { PropertyNameCaseInsensitive = true };
}
