using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ELM.Licensing.Tokens;

namespace ELM.Licensing.Verification;

/// <summary>
/// A fixed set of RSA public keys, looked up by key ID.
/// </summary>
public sealed class EmbeddedPublicKeyStore : IPublicKeyStore
{
    /// <summary>
    /// Key IDs are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, RSA> m_keys = new(StringComparer.Ordinal);

    public EmbeddedPublicKeyStore Add(string keyId, RSA publicKey)
    {
        if (string.IsNullOrEmpty(keyId))
            throw new ArgumentException("Key ID must not be empty.", nameof(keyId));
        // Adding an existing key ID replaces its key.
        m_keys[keyId] = publicKey ?? throw new ArgumentNullException(nameof(publicKey));
        return this;
    }

    /// <summary>
    /// Adds a key given as a PEM-serialised public key.
    /// </summary>
    public EmbeddedPublicKeyStore FromPem(string keyId, string pem)
    {
        // Throws if the PEM cannot be imported. The key is only added after a successful import.
        RSA rsa = RSA.Create();
        rsa.ImportFromPem(pem.AsSpan());
        return Add(keyId, rsa);
    }

    /// <summary>
    /// A null key ID finds nothing instead of throwing.
    /// </summary>
    public RSA? GetByKeyId(string? keyId)
        => keyId != null && m_keys.TryGetValue(keyId, out var key) ? key : null;
}
